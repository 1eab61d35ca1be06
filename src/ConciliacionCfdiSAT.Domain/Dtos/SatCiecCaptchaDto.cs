/*
 * Sealed type with no members, so instances carry no data.
 */
namespace ConciliacionCfdiSAT.Domain.Dtos;

public sealed class SatCiecCaptchaDto
{
}
