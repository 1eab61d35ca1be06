/*
 * Declares two system contracts. License handling returns a LicenseStatusDto from every operation
 * except trial activation, which has its own request and result types. A process log records one
 * run per module and lists the latest results.
 */
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Contracts.Services;

public interface ILicenseManagementService
{
    Task<LicenseStatusDto> EvaluateAsync(CancellationToken cancellationToken = default);
    Task<LicenseStatusDto> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default);
    Task<TrialActivationResultDto> ActivateTrialAsync(TrialActivationRequestDto request, CancellationToken cancellationToken = default);
    Task<LicenseStatusDto> ValidateNowAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Its signature matches EvaluateAsync and ValidateNowAsync, so only the name tells the three
    /// apart.
    /// </summary>
    Task<LicenseStatusDto> GetCachedStatusAsync(CancellationToken cancellationToken = default);
}

public interface IProcessLogService
{
    /// <summary>
    /// Returns a long. proceso is the only nullable argument, and start and end times are passed as
    /// separate DateTime values.
    /// </summary>
    Task<long> RegisterAsync(
        SystemModuleType modulo,
        string? proceso,
        ProcessResultType resultado,
        string mensaje,
        DateTime fechaInicio,
        DateTime fechaFin,
        string usuarioLocal,
        CancellationToken cancellationToken = default);
    Task<IReadOnlyCollection<ProcessExecutionResultDto>> GetLatestAsync(int top, CancellationToken cancellationToken = default);
}
