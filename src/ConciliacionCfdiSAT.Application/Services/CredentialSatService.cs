/*
 * Reads and stores a company's SAT access credential. Saving updates the company's active
 * credential in place, or creates one when none is active. The password arrives already encrypted
 * from the caller and is stored exactly as given. The RFC is normalized to trimmed upper case, and
 * file paths are trimmed.
 */
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Entities;

namespace ConciliacionCfdiSAT.Application.Services;

public sealed class CredentialSatService : ICredentialSatService
{
    private readonly ICredencialSatRepository _credencialSatRepository;

    public CredentialSatService(ICredencialSatRepository credencialSatRepository)
    {
        _credencialSatRepository = credencialSatRepository;
    }

    public async Task<CredencialSatDto> GetActiveAsync(long empresaFiscalId, CancellationToken cancellationToken = default)
    {
        var entity = await _credencialSatRepository.GetActiveByEmpresaFiscalIdAsync(empresaFiscalId, cancellationToken).ConfigureAwait(false);
        // Returns null when the company has no active credential.
        return entity is null ? null! : Map(entity);
    }

    public async Task<CredencialSatDto> SaveAsync(CredencialSatDto credencial, string encryptedPassword, string usuario, CancellationToken cancellationToken = default)
    {
        // The lookup is by company, not by credencial.Id, so a save always targets the currently
        // active credential.
        var entity = await _credencialSatRepository.GetActiveByEmpresaFiscalIdAsync(credencial.EmpresaFiscalId, cancellationToken).ConfigureAwait(false)
            ?? new CredencialSat { EmpresaFiscalId = credencial.EmpresaFiscalId, CreatedAt = DateTime.Now, CreatedBy = usuario };
        entity.TipoAcceso = credencial.TipoAcceso;
        entity.RfcAcceso = credencial.RfcAcceso.Trim().ToUpperInvariant();
        entity.RutaCer = credencial.RutaCer.Trim();
        entity.RutaKey = credencial.RutaKey.Trim();
        entity.PasswordKey = encryptedPassword;
        entity.VigenciaDesde = credencial.VigenciaDesde;
        entity.VigenciaHasta = credencial.VigenciaHasta;
        entity.ValidadoLocalmente = credencial.ValidadoLocalmente;
        // The timestamp changes only when the credential is marked as locally validated. Otherwise
        // the previous validation time is kept.
        entity.UltimaValidacion = credencial.ValidadoLocalmente ? DateTime.Now : entity.UltimaValidacion;
        entity.Activa = true;
        // Id 0 means the entity was built above, so it is inserted and takes the generated id.
        if (entity.Id == 0)
        {
            entity.Id = await _credencialSatRepository.CreateAsync(entity, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            entity.UpdatedAt = DateTime.Now;
            entity.UpdatedBy = usuario;
            await _credencialSatRepository.UpdateAsync(entity, cancellationToken).ConfigureAwait(false);
        }

        return Map(entity);
    }

    /// <summary>
    /// PasswordKey is not copied, so the encrypted value never reaches the returned DTO.
    /// </summary>
    private static CredencialSatDto Map(CredencialSat entity) => new()
    {
        Id = entity.Id,
        EmpresaFiscalId = entity.EmpresaFiscalId,
        TipoAcceso = entity.TipoAcceso,
        RfcAcceso = entity.RfcAcceso,
        RutaCer = entity.RutaCer,
        RutaKey = entity.RutaKey,
        VigenciaDesde = entity.VigenciaDesde,
        VigenciaHasta = entity.VigenciaHasta,
        ValidadoLocalmente = entity.ValidadoLocalmente,
        Activa = entity.Activa
    };
}
