using GalriNex.Domain.Entities;

namespace GalriNex.Application.Interfaces;

/// <summary>
/// Core payroll calculation engine for statutory deductions:
/// PAYE (Income Tax), SHIF, NSSF, Housing Levy, reliefs, and net pay.
/// </summary>
public interface IPayrollCalculationService
{
    /// <summary>Loads all applicable statutory rates from the database for the specified effective date.</summary>
    Task LoadRatesForDateAsync(DateTime effectiveDate);

    /// <summary>Calculates PAYE (Pay As You Earn) income tax from the taxable income.</summary>
    decimal CalculatePAYE(decimal taxableIncome, bool isResident, bool hasDisabilityExemption);

    /// <summary>Calculates SHIF (Social Health Insurance Fund) contribution.</summary>
    decimal CalculateSHIF(decimal grossPay);

    /// <summary>Calculates NSSF employee contribution.</summary>
    decimal CalculateNSSFEmployee(decimal grossPay);

    /// <summary>Calculates NSSF employer contribution.</summary>
    decimal CalculateNSSFEmployer(decimal grossPay);

    /// <summary>Calculates the employee's Housing Levy.</summary>
    decimal CalculateHousingLevy(decimal grossPay);

    /// <summary>Calculates the employer's Housing Levy contribution.</summary>
    decimal CalculateHousingLevyEmployer(decimal grossPay);

    /// <summary>Calculates Affordable Housing Relief from the Housing Levy amount.</summary>
    decimal CalculateAHLRelief(decimal housingLevyAmount);

    /// <summary>Calculates Personal Relief.</summary>
    decimal CalculatePersonalRelief();

    /// <summary>Calculates Insurance Relief from the SHIF contribution.</summary>
    decimal CalculateInsuranceRelief(decimal shifAmount);

    /// <summary>Calculates net pay for a payroll entry.</summary>
    decimal CalculateNetPay(PayrollEntry entry);

    /// <summary>
    /// Performs full payroll calculation for an employee in a given period.
    /// </summary>
    PayrollEntry CalculatePayrollForEmployee(Employee employee, PayrollPeriod period);

    /// <summary>
    /// Variant that accepts overrides for days and hours worked.
    /// </summary>
    PayrollEntry CalculatePayrollForEmployee(Employee employee, PayrollPeriod period, decimal? overrideDaysWorked, decimal? overrideHoursWorked);

    /// <summary>
    /// Variant that also supplies the public holidays for the period.
    /// </summary>
    PayrollEntry CalculatePayrollForEmployee(Employee employee, PayrollPeriod period, IEnumerable<DateTime> publicHolidays);

    /// <summary>
    /// Variant with day/hour overrides, public holidays and the company's
    /// work-days-per-week (<paramref name="companyWorkDaysPerWeek"/>).
    /// </summary>
    PayrollEntry CalculatePayrollForEmployee(Employee employee, PayrollPeriod period, decimal? overrideDaysWorked, decimal? overrideHoursWorked, IEnumerable<DateTime>? publicHolidays, decimal companyWorkDaysPerWeek = 5m);
}
