/*
 * Stores system configuration per company: create, update, and fetch by EmpresaFiscal id, where
 * the nullable result can signal that none exists.
 */
using ConciliacionCfdiSAT.Domain.Entities;

namespace ConciliacionCfdiSAT.Application.Contracts.Repositories;

public interface IConfiguracionSistemaRepository
{
    Task<long> CreateAsync(ConfiguracionSistema entity, CancellationToken cancellationToken = default);

    Task UpdateAsync(ConfiguracionSistema entity, CancellationToken cancellationToken = default);

    Task<ConfiguracionSistema?> GetByEmpresaFiscalIdAsync(long empresaFiscalId, CancellationToken cancellationToken = default);
}
