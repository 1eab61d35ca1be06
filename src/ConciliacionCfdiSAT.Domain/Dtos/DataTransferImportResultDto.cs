/*
 * Counts what an import did: companies added or merged, metadata and XML rows inserted or updated,
 * files copied, credentials needing review, plus a message.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class DataTransferImportResultDto
{
    public int EmpresasAgregadas { get; set; }
    public int EmpresasFusionadas { get; set; }
    public int MetadataInsertada { get; set; }
    public int MetadataActualizada { get; set; }
    public int XmlInsertados { get; set; }
    public int XmlActualizados { get; set; }
    public int ArchivosCopiados { get; set; }
    public int CredencialesRequierenRevision { get; set; }
    public string Message { get; set; } = string.Empty;
}
