/*
 * Exports data to a package at a given path and imports from one; each call records a user name
 * and returns its own result DTO.
 */
using ConciliacionCfdiSAT.Domain.Dtos;

namespace ConciliacionCfdiSAT.Application.Contracts.Services;

public interface IDataTransferService
{
    Task<DataTransferExportResultDto> ExportAsync(
        string packagePath,
        string usuario,
        CancellationToken cancellationToken = default);

    Task<DataTransferImportResultDto> ImportAsync(
        string packagePath,
        string usuario,
        CancellationToken cancellationToken = default);
}
