/*
 * A year's tax and levy figures: personal relief, insurance relief rate and cap, disability
 * exemption limit, and housing levy rates for each side. It also holds pension and mortgage
 * interest limits and an effective range.
 */
namespace GalriNex.Domain.Entities;

public class StatutorySettings : BaseEntity
{
    public int Year { get; set; }
    public decimal PersonalRelief { get; set; }
    public decimal InsuranceReliefRate { get; set; }
    public decimal InsuranceReliefMax { get; set; }
    public decimal DisabilityExemptionLimit { get; set; }
    public decimal HousingLevyRate { get; set; }
    public decimal HousingLevyEmployerRate { get; set; }
    public decimal MaxPensionContribution { get; set; }
    public decimal MortgageInterestLimit { get; set; }
    public DateTime EffectiveFrom { get; set; }
    public DateTime? EffectiveTo { get; set; }
}
