/*
 * Process outcomes; only Error makes ProcessExecutionResultDto.IsSuccess false.
 */
namespace ConciliacionCfdiSAT.Domain.Enums;

public enum ProcessResultType
{
    Exitoso = 1,
    ConAdvertencias = 2,
    Error = 3
}
