/*
 * Generates PDFs for a company's CFDIs within a date range, filtered by source type and RFC, and
 * returns a result DTO; the user name and company RFC are passed in as strings.
 */
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Contracts.Services;

public interface ICfdiPdfGenerationService
{
    Task<PdfGenerationResultDto> GenerateAsync(
        long empresaFiscalId,
        string rfcEmpresa,
        DateTime fechaInicial,
        DateTime fechaFinal,
        CfdiSourceType tipoConsulta,
        string rfcFiltro,
        string usuario,
        CancellationToken cancellationToken = default);
}
