/*
 * Marital status options with fixed values; the zero default is Single.
 */
namespace GalriNex.Domain.Enums;

public enum MaritalStatus
{
    Single = 0,
    Married = 1,
    Divorced = 2,
    Widowed = 3,
    Separated = 4
}
