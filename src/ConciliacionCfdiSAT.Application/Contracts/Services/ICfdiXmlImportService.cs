/*
 * Imports CFDI XML files from a source directory for one company into a separate destination
 * directory, tagged with a source type and user name, and returns an import result.
 */
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Contracts.Services;

public interface ICfdiXmlImportService
{
    Task<XmlImportResultDto> ImportDirectoryAsync(
        long empresaFiscalId,
        string sourceDirectory,
        string destinationXmlDirectory,
        CfdiSourceType tipoConsulta,
        string usuario,
        CancellationToken cancellationToken = default);
}
