// Stand-in for the product's licence server (LicenseOptions.ApiBaseUrl and TrialActivationUrl, hosts outside this code).
// It listens on http://127.0.0.1:<port>/ and refuses every call: POST .../activate, POST .../validate and the trial
// registration (any other path), answering JSON with the fields of LicenseStatusDto / TrialActivationResultDto and the reason.
// Start: dotnet run --project stubs/LicenseServer -- 5081
using System.Net;
using System.Text;
using System.Text.Json;

public static class LicenseServer
{
    public static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 5081;
        using var server = Start(port);
        Console.WriteLine($"Servidor de licencias (stand-in) en http://127.0.0.1:{port}/ ; rechaza toda activacion, validacion y prueba.");
        Thread.Sleep(Timeout.Infinite);
    }

    public static IDisposable Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch { return; }
                var path = context.Request.Url!.AbsolutePath.TrimEnd('/');
                var reason = path.EndsWith("/activate") ? "Licencia rechazada: la clave no corresponde a una licencia vigente de este producto."
                    : path.EndsWith("/validate") ? "Licencia rechazada: este equipo no tiene una licencia vigente registrada."
                    : "Prueba rechazada: el servidor no autoriza pruebas gratuitas para este equipo.";
                var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
                {
                    status = "REJECTED",
                    licenseStatus = "REJECTED",
                    message = reason,
                    isSuccess = false,
                    isTrialActivationAvailable = false,
                    isActivated = false,
                    isOperationalAccessAllowed = false,
                    canTransferData = false
                }));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
        });
        return listener;
    }
}
