/*
 * Configuration service: reads the current configuration or a given company's, lists companies,
 * activates one, and saves a company together with its configuration in one call.
 */
using ConciliacionCfdiSAT.Domain.Dtos;

namespace ConciliacionCfdiSAT.Application.Contracts.Services;

public interface IConfigurationService
{
    /// <summary>
    /// Takes no company id, unlike GetByEmpresaFiscalIdAsync, and declares a non-nullable DTO
    /// result.
    /// </summary>
    Task<ConfiguracionSistemaDto> GetCurrentAsync(CancellationToken cancellationToken = default);

    Task<ConfiguracionSistemaDto> GetByEmpresaFiscalIdAsync(long empresaFiscalId, CancellationToken cancellationToken = default);

    Task<IReadOnlyCollection<EmpresaFiscalDto>> GetCompaniesAsync(CancellationToken cancellationToken = default);

    Task ActivateCompanyAsync(long empresaFiscalId, string usuario, CancellationToken cancellationToken = default);

    /// <summary>
    /// Both the company DTO and the configuration DTO go in together, and the saved configuration
    /// comes back.
    /// </summary>
    Task<ConfiguracionSistemaDto> SaveAsync(
        EmpresaFiscalDto empresaFiscal,
        ConfiguracionSistemaDto configuracion,
        string usuario,
        CancellationToken cancellationToken = default);
}
