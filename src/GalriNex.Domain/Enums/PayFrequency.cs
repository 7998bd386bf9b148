/*
 * Pay cycle lengths with fixed values; an unset value defaults to Monthly.
 */
namespace GalriNex.Domain.Enums;

public enum PayFrequency
{
    Monthly = 0,
    BiWeekly = 1,
    Weekly = 2
}
