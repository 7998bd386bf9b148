/*
 * Three gender options with fixed values; an unset Gender field defaults to Male, zero.
 */
namespace GalriNex.Domain.Enums;

public enum Gender
{
    Male = 0,
    Female = 1,
    Other = 2
}
