/*
 * Pay rate bases with fixed values; an unset value defaults to Monthly, zero.
 */
namespace GalriNex.Domain.Enums;

public enum PayRateType
{
    Monthly = 0,
    Daily = 1,
    Hourly = 2
}
