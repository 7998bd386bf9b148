/*
 * Two-valued tax residency setting; an unset field defaults to Resident, zero.
 */
namespace GalriNex.Domain.Enums;

public enum TaxResidency
{
    Resident = 0,
    NonResident = 1
}
