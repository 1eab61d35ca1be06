/*
 * Reads and saves fiscal companies and each company's system configuration: file paths, active
 * year and month, and SAT environment. Activating or saving a company first clears every active
 * flag and then marks that company, leaving it as the only active one. SaveAsync writes the
 * company first, so its id is available for the configuration row. Lookups return null when no row
 * exists, even though the return types are not nullable.
 */
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Entities;

namespace ConciliacionCfdiSAT.Application.Services;

public sealed class ConfigurationService : IConfigurationService
{
    private readonly IEmpresaFiscalRepository _empresaFiscalRepository;
    private readonly IConfiguracionSistemaRepository _configuracionSistemaRepository;

    public ConfigurationService(IEmpresaFiscalRepository empresaFiscalRepository, IConfiguracionSistemaRepository configuracionSistemaRepository)
    {
        _empresaFiscalRepository = empresaFiscalRepository;
        _configuracionSistemaRepository = configuracionSistemaRepository;
    }

    public async Task<ConfiguracionSistemaDto> GetCurrentAsync(CancellationToken cancellationToken = default)
    {
        var empresa = await _empresaFiscalRepository.GetActiveAsync(cancellationToken).ConfigureAwait(false);
        // With no active company the result is null, not an exception, so callers have to check
        // for it.
        return empresa is null ? null! : await GetByEmpresaFiscalIdAsync(empresa.Id, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ConfiguracionSistemaDto> GetByEmpresaFiscalIdAsync(long empresaFiscalId, CancellationToken cancellationToken = default)
    {
        var entity = await _configuracionSistemaRepository.GetByEmpresaFiscalIdAsync(empresaFiscalId, cancellationToken).ConfigureAwait(false);
        return entity is null ? null! : Map(entity);
    }

    public async Task<IReadOnlyCollection<EmpresaFiscalDto>> GetCompaniesAsync(CancellationToken cancellationToken = default)
    {
        return (await _empresaFiscalRepository.GetAllAsync(cancellationToken).ConfigureAwait(false)).Select(item => new EmpresaFiscalDto
        {
            Id = item.Id,
            Rfc = item.Rfc,
            RazonSocial = item.RazonSocial,
            NombreCorto = item.NombreCorto,
            Activa = item.Activa
        }).ToArray();
    }

    public async Task ActivateCompanyAsync(long empresaFiscalId, string usuario, CancellationToken cancellationToken = default)
    {
        // The existence check comes before DeactivateAllAsync, so an unknown id throws without
        // changing any active flag.
        var empresa = await _empresaFiscalRepository.GetByIdAsync(empresaFiscalId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("La empresa fiscal seleccionada no existe en la base local.");
        await _empresaFiscalRepository.DeactivateAllAsync(cancellationToken).ConfigureAwait(false);
        empresa.Activa = true;
        empresa.UpdatedAt = DateTime.Now;
        empresa.UpdatedBy = usuario;
        await _empresaFiscalRepository.UpdateAsync(empresa, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ConfiguracionSistemaDto> SaveAsync(EmpresaFiscalDto empresaFiscal, ConfiguracionSistemaDto configuracion, string usuario, CancellationToken cancellationToken = default)
    {
        // The RFC is trimmed and upper-cased before lookup, so " abc " and "ABC" find the same
        // company.
        var rfc = empresaFiscal.Rfc.Trim().ToUpperInvariant();
        // An Id above 0 selects by id; otherwise a company with the same RFC is reused. Only when
        // neither finds a row is a new entity built, with Id 0.
        var empresa = (empresaFiscal.Id > 0
                ? await _empresaFiscalRepository.GetByIdAsync(empresaFiscal.Id, cancellationToken).ConfigureAwait(false)
                : await _empresaFiscalRepository.GetByRfcAsync(rfc, cancellationToken).ConfigureAwait(false))
            ?? new EmpresaFiscal { CreatedAt = DateTime.Now, CreatedBy = usuario };
        empresa.Rfc = rfc;
        empresa.RazonSocial = empresaFiscal.RazonSocial.Trim();
        empresa.NombreCorto = empresaFiscal.NombreCorto.Trim();
        empresa.Activa = true;

        await _empresaFiscalRepository.DeactivateAllAsync(cancellationToken).ConfigureAwait(false);
        // Id 0 marks a new row. The id returned by CreateAsync is stored so the configuration
        // below links to it.
        if (empresa.Id == 0)
        {
            empresa.Id = await _empresaFiscalRepository.CreateAsync(empresa, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            empresa.UpdatedAt = DateTime.Now;
            empresa.UpdatedBy = usuario;
            await _empresaFiscalRepository.UpdateAsync(empresa, cancellationToken).ConfigureAwait(false);
        }

        // Each company has one configuration row: an existing one is updated in place, otherwise a
        // new one is built.
        var entity = await _configuracionSistemaRepository.GetByEmpresaFiscalIdAsync(empresa.Id, cancellationToken).ConfigureAwait(false)
            ?? new ConfiguracionSistema { EmpresaFiscalId = empresa.Id, CreatedAt = DateTime.Now, CreatedBy = usuario };
        // Every path and AmbienteSat in the DTO must be non-null, since each is trimmed.
        entity.RutaXml = configuracion.RutaXml.Trim();
        entity.RutaZip = configuracion.RutaZip.Trim();
        entity.RutaExcel = configuracion.RutaExcel.Trim();
        entity.RutaLogs = configuracion.RutaLogs.Trim();
        entity.EjercicioActivo = configuracion.EjercicioActivo;
        entity.MesActivo = configuracion.MesActivo;
        entity.AmbienteSat = configuracion.AmbienteSat.Trim();
        if (entity.Id == 0)
        {
            entity.Id = await _configuracionSistemaRepository.CreateAsync(entity, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            entity.UpdatedAt = DateTime.Now;
            entity.UpdatedBy = usuario;
            await _configuracionSistemaRepository.UpdateAsync(entity, cancellationToken).ConfigureAwait(false);
        }

        // The DTO is built from the saved entity, so it carries the trimmed values and any newly
        // generated id.
        return Map(entity);
    }

    private static ConfiguracionSistemaDto Map(ConfiguracionSistema entity) => new()
    {
        Id = entity.Id,
        EmpresaFiscalId = entity.EmpresaFiscalId,
        RutaXml = entity.RutaXml,
        RutaZip = entity.RutaZip,
        RutaExcel = entity.RutaExcel,
        RutaLogs = entity.RutaLogs,
        EjercicioActivo = entity.EjercicioActivo,
        MesActivo = entity.MesActivo,
        AmbienteSat = entity.AmbienteSat
    };
}
