/*
 * Holds license settings as mutable properties with defaults, so configuration binding or a caller
 * can override any of them; licensing stays on unless Enabled is set to false.
 */
namespace ConciliacionCfdiSAT.Application.Configuration;

public sealed class LicenseOptions
{
    public bool Enabled { get; set; } = true;

    public string ProductCode { get; set; } = "DRATAZA";

    public string ApiBaseUrl { get; set; } = "https://licencias.example/api/v1";

    public string TrialActivationUrl { get; set; } = "https://producto.example/api/activar-prueba.php";

    public string PurchaseUrl { get; set; } = "https://producto.example/comprar.php";

    public int OfflineGraceDaysFallback { get; set; } = 7;

    public int TimeoutSeconds { get; set; } = 20;
}
