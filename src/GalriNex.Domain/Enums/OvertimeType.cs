/*
 * Overtime categories with fixed values; an unset value reads as Normal, zero.
 */
namespace GalriNex.Domain.Enums;

public enum OvertimeType
{
    Normal = 0,
    Weekend = 1,
    Holiday = 2,
    NightShift = 3
}
