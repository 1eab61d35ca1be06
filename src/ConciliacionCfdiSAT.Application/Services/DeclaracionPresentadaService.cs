/*
 * Keeps each company's presented declarations in a single indented JSON file under the company's
 * working-papers directory, which is located through the configuration service. Every operation
 * reads the whole list, changes it in memory and rewrites the file. Saving assigns missing ids and
 * recomputes compensation totals, and both saves and deletes are logged.
 */
using System.Text.Json;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Application.Support;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Services;

public sealed class DeclaracionPresentadaService : IDeclaracionPresentadaService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly IConfigurationService _configurationService;
    private readonly IProcessLogService _processLogService;

    public DeclaracionPresentadaService(IConfigurationService configurationService, IProcessLogService processLogService)
    {
        _configurationService = configurationService;
        _processLogService = processLogService;
    }

    public async Task<IReadOnlyCollection<DeclaracionPresentadaDto>> GetByEmpresaFiscalIdAsync(long empresaFiscalId, CancellationToken cancellationToken = default)
    {
        // Newest presentation date first, with ties broken by higher Id.
        return (await ReadAsync(await GetFilePathAsync(empresaFiscalId, cancellationToken), cancellationToken))
            .OrderByDescending(item => item.FechaPresentacion)
            .ThenByDescending(item => item.Id)
            .ToArray();
    }

    public async Task<DeclaracionPresentadaDto> SaveAsync(DeclaracionPresentadaDto declaracion, string usuario, CancellationToken cancellationToken = default)
    {
        var startedAt = DateTime.Now;
        var filePath = await GetFilePathAsync(declaracion.EmpresaFiscalId, cancellationToken);
        var items = await ReadAsync(filePath, cancellationToken);
        // Removing by Id first makes saving an existing id a replacement rather than a duplicate.
        items.RemoveAll(item => item.Id == declaracion.Id);
        if (declaracion.Id == 0)
            declaracion.Id = items.Select(item => item.Id).DefaultIfEmpty().Max() + 1;

        // Compensation ids are numbered within this declaration only: with ids 3, 0 and 0, the new
        // ones become 4 and 5.
        var nextCompensationId = declaracion.Compensaciones.Select(item => item.Id).DefaultIfEmpty().Max();
        foreach (var compensacion in declaracion.Compensaciones.Where(item => item.Id == 0))
            compensacion.Id = ++nextCompensationId;

        // Totals are recomputed from ImporteAplicado and overwrite whatever was sent;
        // compensations of any other tax type count in neither total.
        declaracion.TotalCompensacionIsr = declaracion.Compensaciones.Where(item => item.Impuesto == DeclaracionImpuestoType.Isr).Sum(item => item.ImporteAplicado);
        declaracion.TotalCompensacionIva = declaracion.Compensaciones.Where(item => item.Impuesto == DeclaracionImpuestoType.Iva).Sum(item => item.ImporteAplicado);
        // The saved item is appended, so the file is not kept sorted; reads do the ordering.
        items.Add(declaracion);
        await WriteAsync(filePath, items, cancellationToken);

        await _processLogService.RegisterAsync(SystemModuleType.Declaraciones, "Guardar declaracion", ProcessResultType.Exitoso, $"Declaracion {declaracion.FolioDeclaracion} guardada. Compensaciones: {declaracion.Compensaciones.Count}.", startedAt, DateTime.Now, usuario, cancellationToken);
        return declaracion;
    }

    public async Task DeleteAsync(long empresaFiscalId, long id, string usuario, CancellationToken cancellationToken = default)
    {
        var startedAt = DateTime.Now;
        var filePath = await GetFilePathAsync(empresaFiscalId, cancellationToken);
        var items = await ReadAsync(filePath, cancellationToken);
        // Deleting an id that is not present still rewrites the file, or creates it if it was
        // missing, and logs 0 removed.
        var removed = items.RemoveAll(item => item.Id == id);
        await WriteAsync(filePath, items, cancellationToken);
        await _processLogService.RegisterAsync(SystemModuleType.Declaraciones, "Eliminar declaracion", ProcessResultType.Exitoso, $"Declaraciones eliminadas: {removed}.", startedAt, DateTime.Now, usuario, cancellationToken);
    }

    private async Task<string> GetFilePathAsync(long empresaFiscalId, CancellationToken cancellationToken)
    {
        var configuracion = await _configurationService.GetByEmpresaFiscalIdAsync(empresaFiscalId, cancellationToken);
        // A company id not found in the list gives an empty RFC to the layout.
        var rfc = (await _configurationService.GetCompaniesAsync(cancellationToken)).FirstOrDefault(item => item.Id == empresaFiscalId)?.Rfc ?? string.Empty;
        var layout = CompanyDirectoryLayout.CreateFromConfiguredPaths(rfc, configuracion?.RutaXml ?? string.Empty, configuracion?.RutaZip ?? string.Empty, configuracion?.RutaExcel ?? string.Empty, configuracion?.RutaLogs ?? string.Empty);
        // Fails instead of writing when no working-papers directory can be derived.
        if (string.IsNullOrWhiteSpace(layout.WorkingPapersDirectory))
            throw new InvalidOperationException("No fue posible determinar la carpeta de papeles de trabajo de la empresa.");

        return Path.Combine(layout.WorkingPapersDirectory, "Declaraciones", "Declaraciones.json");
    }

    private static async Task<List<DeclaracionPresentadaDto>> ReadAsync(string filePath, CancellationToken cancellationToken)
    {
        // A missing file reads as an empty list, so the first save creates the file.
        if (!File.Exists(filePath))
            return [];

        await using var stream = File.OpenRead(filePath);
        // A file holding JSON null also reads as empty.
        return await JsonSerializer.DeserializeAsync<List<DeclaracionPresentadaDto>>(stream, JsonOptions, cancellationToken) ?? [];
    }

    private static async Task WriteAsync(string filePath, List<DeclaracionPresentadaDto> items, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        // File.Create truncates, so the whole list replaces the previous contents.
        await using var stream = File.Create(filePath);
        await JsonSerializer.SerializeAsync(stream, items, JsonOptions, cancellationToken);
    }
}
