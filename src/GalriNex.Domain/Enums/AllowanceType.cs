/*
 * Lists allowance categories, each pinned to an explicit integer value from zero to ten.
 */
namespace GalriNex.Domain.Enums;

public enum AllowanceType
{
    Housing = 0,
    Transport = 1,
    Medical = 2,
    Airtime = 3,
    Lunch = 4,
    Hardship = 5,
    ActingAllowance = 6,
    Commuter = 7,
    Entertainment = 8,
    Leave = 9,
    Other = 10
}
