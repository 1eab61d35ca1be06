/*
 * Assembles the dashboard summary for a company over a set of months. Month by month, it counts
 * issued and received metadata, stored XML files and unattended reconciliation incidences. It adds
 * payroll figures read from the XML files of valid issued payroll CFDI. It finishes with period
 * tax totals, VAT payable and the latest process message. With no company selected, only the
 * status texts are filled.
 */
using System.Globalization;
using System.Xml.Linq;
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Services;

public sealed class DashboardService : IDashboardService
{
    private readonly ICfdiMetadataRepository _cfdiMetadataRepository;
    private readonly ICfdiXmlRepository _cfdiXmlRepository;
    private readonly ICfdiImpuestoRepository _cfdiImpuestoRepository;
    private readonly IConciliacionRepository _conciliacionRepository;
    private readonly IProcessLogService _processLogService;

    public DashboardService(
        ICfdiMetadataRepository cfdiMetadataRepository,
        ICfdiXmlRepository cfdiXmlRepository,
        ICfdiImpuestoRepository cfdiImpuestoRepository,
        IConciliacionRepository conciliacionRepository,
        IProcessLogService processLogService)
    {
        _cfdiMetadataRepository = cfdiMetadataRepository;
        _cfdiXmlRepository = cfdiXmlRepository;
        _cfdiImpuestoRepository = cfdiImpuestoRepository;
        _conciliacionRepository = conciliacionRepository;
        _processLogService = processLogService;
    }

    public async Task<DashboardSummaryDto> GetSummaryAsync(long empresaFiscalId, string empresaActiva, string rfc, int ejercicio, int[] meses, CancellationToken cancellationToken = default)
    {
        var summary = new DashboardSummaryDto { EmpresaActiva = empresaActiva ?? string.Empty, Rfc = rfc ?? string.Empty };
        if (empresaFiscalId <= 0)
        {
            summary.EstatusConfiguracion = "Sin empresa activa";
            summary.UltimoProceso = "Sin procesos registrados";
            return summary;
        }

        summary.EstatusConfiguracion = "Empresa configurada";
        // Invalid and repeated months are dropped, and a null or empty array means all twelve
        // months.
        var months = (meses ?? Array.Empty<int>()).Where(month => month is >= 1 and <= 12).Distinct().ToArray();
        if (months.Length == 0)
            months = Enumerable.Range(1, 12).ToArray();

        // Issued UUIDs gather in a case-insensitive set across months, so TotalEmitidos counts
        // distinct UUIDs while TotalRecibidos counts rows.
        var emitidos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var month in months)
        {
            foreach (var item in await _cfdiMetadataRepository.GetByPeriodAsync(empresaFiscalId, ejercicio, month, CfdiSourceType.Emitido, cancellationToken).ConfigureAwait(false))
                emitidos.Add(item.UUID);
            summary.TotalRecibidos += (await _cfdiMetadataRepository.GetByPeriodAsync(empresaFiscalId, ejercicio, month, CfdiSourceType.Recibido, cancellationToken).ConfigureAwait(false)).Count;

            var xmls = await _cfdiXmlRepository.GetByPeriodAsync(empresaFiscalId, ejercicio, month, cancellationToken).ConfigureAwait(false);
            summary.TotalXmlDescargados += xmls.Count;
            // Payroll counts only XML that is valid, of type N, not in a state starting with
            // Cancel, and whose UUID is already in the issued set. Because the set grows as months
            // are visited, an XML is matched against metadata of the current and earlier visited
            // months only.
            foreach (var xml in xmls.Where(item => item.XmlValido && item.TipoComprobante == "N" && emitidos.Contains(item.UUID) && !(item.EstadoCfdi ?? string.Empty).StartsWith("Cancel", StringComparison.OrdinalIgnoreCase)))
                AddPayroll(summary.Nomina, xml.RutaXml, xml.Subtotal, xml.Total);

            var conciliacion = await _conciliacionRepository.GetByPeriodAsync(empresaFiscalId, ejercicio, month, cancellationToken).ConfigureAwait(false);
            // Months without a reconciliation add nothing. Otherwise, details not yet attended are
            // added to the pending count.
            if (conciliacion is not null)
                summary.IncidenciasPendientes += (await _conciliacionRepository.GetDetailsAsync(conciliacion.Id, cancellationToken).ConfigureAwait(false)).Count(item => !item.Atendida);
        }

        summary.TotalEmitidos = emitidos.Count;
        summary.Ingresos = await _cfdiImpuestoRepository.GetDashboardTotalsAsync(empresaFiscalId, ejercicio, months, CfdiSourceType.Emitido, cancellationToken).ConfigureAwait(false);
        summary.Egresos = await _cfdiImpuestoRepository.GetDashboardTotalsAsync(empresaFiscalId, ejercicio, months, CfdiSourceType.Recibido, cancellationToken).ConfigureAwait(false);
        summary.IvaPorPagar = summary.Ingresos.IvaTrasladado - summary.Egresos.IvaTrasladado - summary.Ingresos.RetencionIva;
        // Only the single most recent log entry is fetched, and its message becomes UltimoProceso.
        var latest = await _processLogService.GetLatestAsync(1, cancellationToken).ConfigureAwait(false);
        summary.UltimoProceso = latest.FirstOrDefault()?.Mensaje ?? "Sin procesos registrados";
        return summary;
    }

    // Payroll figures come from the nomina12 complement of the XML file: ISR (deduccion 002), IMSS (deduccion 001), employment subsidy (otro pago 002).
    private static void AddPayroll(DashboardNominaTotalsDto nomina, string rutaXml, decimal subtotal, decimal total)
    {
        // Subtotal and total are added before the file check, so a missing file still adds its
        // amounts but no deductions.
        nomina.Subtotal += subtotal;
        nomina.Total += total;
        if (!File.Exists(rutaXml))
            return;

        // Every element in the file is scanned, so any Deduccion or OtroPago with a listed type
        // adds to the totals.
        foreach (var node in XDocument.Load(rutaXml).Descendants())
        {
            // A missing or unparsable Importe counts as 0. Nodes are matched by local name, so
            // namespace prefixes do not matter.
            var importe = decimal.TryParse(node.Attribute("Importe")?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : 0m;
            if (node.Name.LocalName == "Deduccion" && node.Attribute("TipoDeduccion")?.Value == "002")
                nomina.Isr += importe;
            else if (node.Name.LocalName == "Deduccion" && node.Attribute("TipoDeduccion")?.Value == "001")
                nomina.RetencionImss += importe;
            else if (node.Name.LocalName == "OtroPago" && node.Attribute("TipoOtroPago")?.Value == "002")
                nomina.SubsidioAlEmpleo += importe;
        }
    }
}
