/*
 * Persists a company's SAT access credential: method, RFC, certificate and key paths, validity
 * range, local validation with its last time, and an active flag.
 */
using ConciliacionCfdiSAT.Domain.Common;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Domain.Entities;

public sealed class CredencialSat : AuditableEntity
{
    public long EmpresaFiscalId { get; set; }
    public SatAccessMethod TipoAcceso { get; set; } = SatAccessMethod.EFirma;
    public string RfcAcceso { get; set; } = string.Empty;
    public string RutaCer { get; set; } = string.Empty;
    public string RutaKey { get; set; } = string.Empty;
    /// <summary>
    /// Only the entity holds PasswordKey; CredencialSatDto has no such field, so mapping to it
    /// drops the password.
    /// </summary>
    public string PasswordKey { get; set; } = string.Empty;
    public DateTime? VigenciaDesde { get; set; }
    public DateTime? VigenciaHasta { get; set; }
    public bool ValidadoLocalmente { get; set; }
    public DateTime? UltimaValidacion { get; set; }
    public bool Activa { get; set; }
}
