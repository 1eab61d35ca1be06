/*
 * Application modules with explicit numbers 1 to 11, so reordering the members does not change any
 * member's value.
 */
namespace ConciliacionCfdiSAT.Domain.Enums;

public enum SystemModuleType
{
    Dashboard = 1,
    Configuracion = 2,
    CredencialesSat = 3,
    DescargaMetadata = 4,
    DescargaXml = 5,
    ProcesamientoXml = 6,
    Conciliacion = 7,
    Reportes = 8,
    ExportacionExcel = 9,
    Bitacora = 10,
    Declaraciones = 11
}
