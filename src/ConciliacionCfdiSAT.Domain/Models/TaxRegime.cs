/*
 * Holds a tax regime code and description, read-only after construction.
 */
namespace ConciliacionCfdiSAT.Domain.Models;

public sealed class TaxRegime
{
    public string Clave { get; }
    public string Descripcion { get; }

    public TaxRegime(string clave, string descripcion)
    {
        Clave = clave;
        Descripcion = descripcion;
    }

    /// <summary>
    /// For clave "A" and descripcion "B" this returns "A - B".
    /// </summary>
    public override string ToString()
    {
        return $"{Clave} - {Descripcion}";
    }
}
