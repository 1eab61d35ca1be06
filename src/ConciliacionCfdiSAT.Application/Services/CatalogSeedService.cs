/*
 * Seeds the incidence-type catalog with a fixed set of six entries. For each entry in
 * DefaultIncidenceTypes, it asks the repository for that key and creates a row only when none
 * exists. Repeated calls therefore add only the missing keys and leave existing names and
 * descriptions as they are.
 */
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Entities;

namespace ConciliacionCfdiSAT.Application.Services;

public sealed class CatalogSeedService : ICatalogSeedService
{
    /// <summary>
    /// These keys are also the lookup value in EnsureDefaultIncidenceTypesAsync. Renaming one makes
    /// a later run create a new row instead of finding the stored one.
    /// </summary>
    public const string SinXml = "SIN_XML";
    public const string SinMetadata = "SIN_METADATA";
    public const string Duplicado = "DUPLICADO";
    public const string Cancelado = "CANCELADO";
    public const string DiferenciaImporte = "DIFERENCIA_IMPORTE";
    public const string XmlInvalido = "XML_INVALIDO";

    /// <summary>
    /// Rows are created in the order of this array, and each tuple supplies the Clave, Nombre and
    /// Descripcion of one TipoIncidencia.
    /// </summary>
    internal static readonly (string Clave, string Nombre, string Descripcion)[] DefaultIncidenceTypes =
    [
        (SinXml, "Metadata sin XML", "El CFDI aparece en la metadata del SAT pero no existe su XML en la base local."),
        (SinMetadata, "XML sin metadata", "El XML existe en la base local pero no aparece en la metadata del SAT."),
        (Duplicado, "UUID duplicado", "El mismo UUID aparece mas de una vez en el periodo."),
        (Cancelado, "CFDI cancelado", "El CFDI esta cancelado en el SAT."),
        (DiferenciaImporte, "Diferencia de importe", "El total del XML no coincide con el monto de la metadata del SAT."),
        (XmlInvalido, "XML invalido", "El XML no es valido o no pudo procesarse.")
    ];

    private readonly ITipoIncidenciaRepository _tipoIncidenciaRepository;

    public CatalogSeedService(ITipoIncidenciaRepository tipoIncidenciaRepository)
    {
        _tipoIncidenciaRepository = tipoIncidenciaRepository;
    }

    public async Task EnsureDefaultIncidenceTypesAsync(string usuario, CancellationToken cancellationToken = default)
    {
        foreach (var (clave, nombre, descripcion) in DefaultIncidenceTypes)
        {
            if (await _tipoIncidenciaRepository.GetByClaveAsync(clave, cancellationToken).ConfigureAwait(false) is not null)
                continue;

            // New rows are created active and stamped with local time and the caller's user name.
            // No Updated fields are set here.
            await _tipoIncidenciaRepository.CreateAsync(new TipoIncidencia
            {
                Clave = clave,
                Nombre = nombre,
                Descripcion = descripcion,
                Activo = true,
                CreatedAt = DateTime.Now,
                CreatedBy = usuario
            }, cancellationToken).ConfigureAwait(false);
        }
    }
}
