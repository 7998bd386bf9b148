/*
 * One employee's computed pay for one payroll period, kept as stored figures. These cover time
 * inputs, earnings by kind, tax with each relief, statutory and other deductions, net pay and
 * employer contributions, plus itemised Details rows. No total is computed here; each is a plain
 * field written by whatever runs the payroll.
 */
using GalriNex.Domain.Enums;

namespace GalriNex.Domain.Entities;

public class PayrollEntry : BaseEntity
{
    public int PayrollPeriodId { get; set; }
    /// <summary>
    /// null! only quiets the nullable warning. The navigation stays null until it is set or loaded,
    /// so code that reads it must load it first.
    /// </summary>
    public PayrollPeriod PayrollPeriod { get; set; } = null!;
    public int EmployeeId { get; set; }
    public Employee Employee { get; set; } = null!;
    /// <summary>
    /// Pay type, frequency and basic salary are columns of the entry, separate from the same fields
    /// on Employee. Editing the employee later leaves stored entries unchanged.
    /// </summary>
    public PayRateType PayRateType { get; set; }
    public PayFrequency PayFrequency { get; set; }
    public decimal DaysWorked { get; set; }
    public decimal HoursWorked { get; set; }
    public decimal UnpaidLeaveDays { get; set; }
    public decimal PublicHolidayDays { get; set; }
    public decimal AbsentDays { get; set; }
    public decimal AbsenceDeduction { get; set; }
    public decimal BasicSalary { get; set; }
    public decimal HousingAllowance { get; set; }
    public decimal TransportAllowance { get; set; }
    public decimal MedicalAllowance { get; set; }
    public decimal LeaveAllowance { get; set; }
    public decimal OtherAllowances { get; set; }
    public decimal TotalAllowances { get; set; }
    public decimal OvertimePay { get; set; }
    public decimal BonusPay { get; set; }
    public decimal CommissionPay { get; set; }
    public decimal GrossPay { get; set; }
    public decimal TaxableIncome { get; set; }
    public decimal TaxBeforeRelief { get; set; }
    public decimal PersonalRelief { get; set; }
    public decimal InsuranceRelief { get; set; }
    public decimal AHLRelief { get; set; }
    public decimal TotalRelief { get; set; }
    public decimal DisabilityExemption { get; set; }
    public decimal PAYE { get; set; }
    public decimal SHIF { get; set; }
    public decimal NSSFTierI { get; set; }
    public decimal NSSFTierII { get; set; }
    public decimal TotalNSSF { get; set; }
    public decimal HousingLevy { get; set; }
    public decimal HELBDeduction { get; set; }
    public decimal TotalStatutoryDeductions { get; set; }
    public decimal PensionContribution { get; set; }
    public decimal InsuranceContribution { get; set; }
    public decimal SaccoDeduction { get; set; }
    public decimal UnionDues { get; set; }
    public decimal LoanRepayment { get; set; }
    public decimal AdvanceRepayment { get; set; }
    public decimal OtherDeductions { get; set; }
    public decimal TotalOtherDeductions { get; set; }
    public decimal TotalDeductions { get; set; }
    public decimal NetPay { get; set; }
    public decimal EmployerNSSF { get; set; }
    public decimal EmployerSHIF { get; set; }
    public decimal EmployerHousingLevy { get; set; }
    public ICollection<PayrollEntryDetail> Details { get; set; } = new List<PayrollEntryDetail>();
}
