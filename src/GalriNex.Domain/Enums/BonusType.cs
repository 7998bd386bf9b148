/*
 * Classifies bonus kinds with explicit values zero to four, ending in Other.
 */
namespace GalriNex.Domain.Enums;

public enum BonusType
{
    Thirteenth = 0,
    Performance = 1,
    Annual = 2,
    Gratuity = 3,
    Other = 4
}
