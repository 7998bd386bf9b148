/*
 * Computes one pay period's payroll entry for an employee, from gross pay through statutory and
 * voluntary deductions to net pay and employer contributions. LoadRatesForDateAsync must run
 * first. It overwrites the instance's rate fields with the rows effective on a date, and every
 * calculation method reads those same fields, so all later calls on this instance use that date's
 * rates. CalculatePayrollForEmployee limits the period to the employment dates and derives days,
 * basic pay and allowances. It then converts gross to a monthly equivalent so that the monthly
 * limits, caps and tax bands apply, and scales each monthly result back to the period with the
 * pay-frequency factor. The smaller Calculate methods serve both as public helpers and as steps of
 * that main path.
 */
using Microsoft.EntityFrameworkCore;
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;
using GalriNex.Infrastructure.Data;

namespace GalriNex.Infrastructure.Services;

public class PayrollCalculationService : IPayrollCalculationService
{
    /// <summary>
    /// Used by the rate loader and, synchronously, by the leave-allowance path to sum the leave
    /// allowance already paid in other periods of the same year.
    /// </summary>
    private readonly PayrollDbContext _context;

    /// <summary>
    /// Fallback monthly PAYE bands, used until a tax table is loaded or when no effective table has
    /// bands. Rates here are percentages (10 means 10%), unlike the fraction-valued rate fields
    /// below, because CalculatePAYE divides by 100. Both limits of a band are inclusive. The first
    /// band starts at 0 and the last runs to decimal.MaxValue, so any income is covered.
    /// </summary>
    private static readonly (decimal Min, decimal Max, decimal Rate)[] DefaultTaxBands =
    {
        (0,      24000, 10),
        (24001,  32333, 25),
        (32334,  500000, 30),
        (500001, 800000, 32.5m),
        (800001, decimal.MaxValue, 35)
    };

    /// <summary>
    /// Read by CalculatePAYE, which consumes income band by band from the bottom, so the array must
    /// be ordered by Min, as the loader sorts it.
    /// </summary>
    private (decimal Min, decimal Max, decimal Rate)[] _taxBands = DefaultTaxBands;
    /// <summary>
    /// A flat percentage applied to the whole taxable income of non-residents. The loader never
    /// changes this field, nor the AHL relief rate and cap below.
    /// </summary>
    private decimal _nonResidentRate = 30m;
    /// <summary>
    /// Monthly amount. The rate fields from here on are fractions (0.06 means 6%), and the loader
    /// divides database percentages by 100 to match.
    /// </summary>
    private decimal _monthlyPersonalRelief = 2400m;
    private decimal _insuranceReliefRate = 0.15m;
    private decimal _maxMonthlyInsuranceRelief = 5000m;
    private decimal _nssfTierILimit = 8000m;
    private decimal _nssfTierIILimit = 108000m;
    private decimal _nssfEmployeeRate = 0.06m;
    private decimal _nssfEmployerRate = 0.06m;
    private decimal _housingLevyRate = 0.015m;
    private decimal _housingLevyEmployerRate = 0.015m;
    private decimal _ahlReliefRate = 0.15m;
    private decimal _maxMonthlyAHLRelief = 9000m;
    /// <summary>
    /// For employees with a disability, monthly taxable income up to this amount is exempt, and
    /// only the excess is taxed.
    /// </summary>
    private decimal _disabilityExemptionMonthly = 150000m;
    private decimal _maxPensionContribution = 20000m;
    private decimal _shifRate = 0.0275m;
    /// <summary>
    /// Custom rates effective on the loaded date, ordered by name, so their Details rows are added
    /// in that order.
    /// </summary>
    private List<CustomStatutoryRate> _customStatutoryRates = new();

    public PayrollCalculationService(PayrollDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Rates are kept on this instance, so this must be called before calculating for a period. A
    /// failed query throws. If a single row is missing, only its own fields keep whatever value
    /// they already had: the default or a previous load.
    /// </summary>
    public async Task LoadRatesForDateAsync(DateTime effectiveDate)
    {
        // The four rate queries run in sequence, and each group of fields is assigned as soon as
        // its query returns. A failure part-way is wrapped as InvalidOperationException and leaves
        // the groups already assigned in place, while the later groups stay unchanged.
        try
        {
            // Each query picks an active row whose effective range contains the date, with a null
            // EffectiveTo meaning open-ended. When several rows qualify, the one with the latest
            // EffectiveFrom wins.
            var taxTable = await _context.TaxTables
                .Include(t => t.TaxBands)
                .Where(t => t.IsActive && t.EffectiveFrom <= effectiveDate && (t.EffectiveTo == null || t.EffectiveTo >= effectiveDate))
                .OrderByDescending(t => t.EffectiveFrom)
                .FirstOrDefaultAsync();

            // A table is used only if it has at least one band.
            if (taxTable is { TaxBands.Count: > 0 })
            {
                // Bands are sorted ascending by lower limit, and a null upper limit becomes
                // decimal.MaxValue, which CalculatePAYE treats as the open top band. Rates are
                // copied as stored because bands use percentages.
                _taxBands = taxTable.TaxBands
                    .OrderBy(b => b.LowerLimit)
                    .Select(b => (b.LowerLimit, b.UpperLimit ?? decimal.MaxValue, b.Rate))
                    .ToArray();
            }
            else
            {
                // Unlike the other rate groups, the bands do not keep a previous load: with no
                // usable table they revert to the defaults.
                _taxBands = DefaultTaxBands;
            }

            var nssfRate = await _context.NSSFRates
                .Where(r => r.IsActive && r.EffectiveFrom <= effectiveDate && (r.EffectiveTo == null || r.EffectiveTo >= effectiveDate))
                .OrderByDescending(r => r.EffectiveFrom)
                .FirstOrDefaultAsync();

            if (nssfRate != null)
            {
                _nssfTierILimit = nssfRate.TierILimit;
                _nssfTierIILimit = nssfRate.TierIILimit;
                _nssfEmployeeRate = nssfRate.EmployeeRateTierI / 100m;
                _nssfEmployerRate = nssfRate.EmployerRateTierI / 100m;
            }

            var shifRate = await _context.SHIFRates
                .Where(r => r.IsActive && r.EffectiveFrom <= effectiveDate && (r.EffectiveTo == null || r.EffectiveTo >= effectiveDate))
                .OrderByDescending(r => r.EffectiveFrom)
                .FirstOrDefaultAsync();

            if (shifRate != null)
            {
                // Only the employee rate is loaded. Employer SHIF is later computed with this same
                // rate.
                _shifRate = shifRate.EmployeeRate / 100m;
            }

            var statutory = await _context.StatutorySettings
                .Where(s => s.IsActive && s.EffectiveFrom <= effectiveDate && (s.EffectiveTo == null || s.EffectiveTo >= effectiveDate))
                .OrderByDescending(s => s.EffectiveFrom)
                .FirstOrDefaultAsync();

            if (statutory != null)
            {
                // Relief amounts, caps and limits are monthly figures copied as stored, while the
                // rates are percentages converted to fractions.
                _monthlyPersonalRelief = statutory.PersonalRelief;
                _insuranceReliefRate = statutory.InsuranceReliefRate / 100m;
                _maxMonthlyInsuranceRelief = statutory.InsuranceReliefMax;
                _disabilityExemptionMonthly = statutory.DisabilityExemptionLimit;
                _housingLevyRate = statutory.HousingLevyRate / 100m;
                _housingLevyEmployerRate = statutory.HousingLevyEmployerRate / 100m;
                _maxPensionContribution = statutory.MaxPensionContribution;
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("The statutory rates could not be read.", ex);
        }

        try
        {
            // Loaded only after the statutory rates have been applied. A failure here therefore
            // leaves those rates updated while this list keeps its previous contents.
            _customStatutoryRates = await _context.CustomStatutoryRates
                .Where(r => r.IsActive && r.EffectiveFrom <= effectiveDate && (r.EffectiveTo == null || r.EffectiveTo >= effectiveDate))
                .OrderBy(r => r.Name)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("The custom statutory rates could not be read.", ex);
        }
    }

    /// <summary>
    /// Computes monthly PAYE before reliefs from a monthly taxable income. Worked example for a
    /// resident with the default bands and 50000: the first 24000 at 10% gives 2400, the next 8333
    /// at 25% gives 2083.25, and the remaining 17667 at 30% gives 5300.10, for 9783.35 in total.
    /// Non-residents pay the flat rate on the whole amount instead.
    /// </summary>
    public decimal CalculatePAYE(decimal taxableIncome, bool isResident, bool hasDisabilityExemption)
    {
        if (taxableIncome <= 0) return 0;

        // Income at or below the exemption limit is fully exempt, and above it only the excess is
        // taxed. Callers must therefore pass income before the exemption, or the exemption would
        // be taken off twice.
        if (hasDisabilityExemption && taxableIncome <= _disabilityExemptionMonthly)
        {
            return 0;
        }

        var taxableAmount = hasDisabilityExemption
            ? Math.Max(0, taxableIncome - _disabilityExemptionMonthly)
            : taxableIncome;

        if (!isResident)
        {
            return Math.Round(taxableAmount * _nonResidentRate / 100, 2);
        }

        decimal tax = 0;
        var remaining = taxableAmount;

        foreach (var (min, max, rate) in _taxBands)
        {
            if (remaining <= 0) break;

            // Both limits are inclusive, so the width is Max - Min + 1; for example, 24001 to
            // 32333 is 8333 wide. The open top band takes everything that remains.
            var bandRange = max == decimal.MaxValue ? remaining : Math.Min(remaining, max - min + 1);
            // The first band starts at 0, so its width is Max rather than Max + 1. This way
            // exactly 24000 is taxed at the lowest rate.
            if (min == 0) bandRange = Math.Min(remaining, max);

            tax += bandRange * rate / 100;
            remaining -= bandRange;
        }

        return Math.Round(Math.Max(0, tax), 2);
    }

    /// <summary>
    /// A flat fraction of pay with no cap. Zero or negative pay gives zero.
    /// </summary>
    public decimal CalculateSHIF(decimal grossPay)
    {
        if (grossPay <= 0) return 0;
        return Math.Round(grossPay * _shifRate, 2);
    }

    /// <summary>
    /// Tiered calculation with the default limits and 6%: pay of 50000 gives 8000 × 0.06 = 480 plus
    /// (50000 − 8000) × 0.06 = 2520, for 3000 in total. Pay of 200000 is counted only up to 108000,
    /// giving 6000.
    /// </summary>
    public decimal CalculateNSSFEmployee(decimal grossPay)
    {
        if (grossPay <= 0) return 0;
        decimal nssf = 0;

        nssf += Math.Min(grossPay, _nssfTierILimit) * _nssfEmployeeRate;

        if (grossPay > _nssfTierILimit)
        {
            var tier2 = Math.Min(grossPay, _nssfTierIILimit) - _nssfTierILimit;
            nssf += tier2 * _nssfEmployeeRate;
        }

        return Math.Round(nssf, 2);
    }

    /// <summary>
    /// The same tiered calculation as the employee share, with the employer rate. The main path
    /// calls it on monthly-equivalent gross and then prorates the result.
    /// </summary>
    public decimal CalculateNSSFEmployer(decimal grossPay)
    {
        if (grossPay <= 0) return 0;
        decimal nssf = 0;

        nssf += Math.Min(grossPay, _nssfTierILimit) * _nssfEmployerRate;

        if (grossPay > _nssfTierILimit)
        {
            var tier2 = Math.Min(grossPay, _nssfTierIILimit) - _nssfTierILimit;
            nssf += tier2 * _nssfEmployerRate;
        }

        return Math.Round(nssf, 2);
    }

    /// <summary>
    /// Gross times the levy rate, rounded, with no cap and no separate check for zero or negative
    /// pay.
    /// </summary>
    public decimal CalculateHousingLevy(decimal grossPay)
    {
        return Math.Round(grossPay * _housingLevyRate, 2);
    }

    public decimal CalculateHousingLevyEmployer(decimal grossPay)
    {
        return Math.Round(grossPay * _housingLevyEmployerRate, 2);
    }

    /// <summary>
    /// A capped share of the levy paid: a levy of 750 at 15% gives 112.50.
    /// </summary>
    public decimal CalculateAHLRelief(decimal housingLevyAmount)
    {
        var relief = Math.Round(housingLevyAmount * _ahlReliefRate, 2);
        return Math.Min(relief, _maxMonthlyAHLRelief);
    }

    /// <summary>
    /// Returns the loaded monthly amount as it is; proration and the residency check happen in the
    /// main path.
    /// </summary>
    public decimal CalculatePersonalRelief()
    {
        return _monthlyPersonalRelief;
    }

    /// <summary>
    /// Relief is a capped share of the SHIF amount: SHIF of 1375 at 15% gives 206.25.
    /// </summary>
    public decimal CalculateInsuranceRelief(decimal shifAmount)
    {
        var relief = Math.Round(shifAmount * _insuranceReliefRate, 2);
        return Math.Min(relief, _maxMonthlyInsuranceRelief);
    }

    /// <summary>
    /// An unrounded difference of the entry's stored totals. The main path computes and rounds its
    /// own NetPay.
    /// </summary>
    public decimal CalculateNetPay(PayrollEntry entry)
    {
        return entry.GrossPay - entry.TotalDeductions;
    }

    /// <summary>
    /// Full payroll calculation entry point without leave overrides or public holidays.
    /// </summary>
    public PayrollEntry CalculatePayrollForEmployee(Employee employee, PayrollPeriod period)
    {
        // Defaults to no day or hour overrides, no public holidays and a five-day company week.
        return CalculatePayrollForEmployee(employee, period, null, null, Enumerable.Empty<DateTime>(), 5m);
    }

    /// <summary>Convenience overload — overrides leave days/hours without public holidays.</summary>
    public PayrollEntry CalculatePayrollForEmployee(
        Employee employee,
        PayrollPeriod period,
        decimal? overrideDaysWorked,
        decimal? overrideHoursWorked)
    {
        return CalculatePayrollForEmployee(employee, period, overrideDaysWorked, overrideHoursWorked, Enumerable.Empty<DateTime>(), 5m);
    }

    /// <summary>Convenience overload — no leave overrides, but passes public holidays.</summary>
    public PayrollEntry CalculatePayrollForEmployee(
        Employee employee,
        PayrollPeriod period,
        IEnumerable<DateTime> publicHolidays)
    {
        return CalculatePayrollForEmployee(employee, period, null, null, publicHolidays, 5m);
    }

    /// <summary>
    /// Core calculation. Public holidays within the employee's window are counted and,
    /// for daily/hourly employees, taken off the days worked.
    /// Unpaid leave days are deducted from the pay base.
    /// </summary>
    public PayrollEntry CalculatePayrollForEmployee(
        Employee employee,
        PayrollPeriod period,
        decimal? overrideDaysWorked,
        decimal? overrideHoursWorked,
        IEnumerable<DateTime> publicHolidays,
        decimal companyWorkDaysPerWeek = 5m)
    {
        // The entry starts with identifiers only, and this call fills in every amount. Rates come
        // from whatever LoadRatesForDateAsync last left on the instance.
        var entry = new PayrollEntry
        {
            PayrollPeriodId = period.Id,
            EmployeeId = employee.Id,
            PayRateType = employee.PayRateType,
            PayFrequency = employee.PayFrequency
        };

        // Normalize public holiday dates to date-only for reliable comparison
        var holidaySet = new HashSet<DateTime>(
            (publicHolidays ?? Enumerable.Empty<DateTime>()).Select(d => d.Date));

        // Daily and hourly employees are paid per day or hour worked. Every other rate type goes
        // through the salaried branches below.
        var isDailyOrHourly = employee.PayRateType == PayRateType.Daily || employee.PayRateType == PayRateType.Hourly;

        // ---- Working-day range: factor in DateOfJoining / DateOfTermination ----
        var effectiveStart = period.StartDate;
        var effectiveEnd = period.EndDate;

        // The window is limited to the employment dates: a join date after the period start moves
        // the start, and a termination before the period end moves the end. If the employee joined
        // after the period ended, the window is empty, every loop over it runs zero times and the
        // window share becomes 0.
        if (employee.DateOfJoining.Date > effectiveStart.Date)
            effectiveStart = employee.DateOfJoining.Date;
        if (employee.DateOfTermination.HasValue && employee.DateOfTermination.Value.Date < effectiveEnd.Date)
            effectiveEnd = employee.DateOfTermination.Value.Date;

        // Calendar days in the employee's window and the pay-frequency factor.
        var daysInEmployeePeriod    = (effectiveEnd - effectiveStart).Days + 1;
        // Converts monthly amounts to this pay period: 1 for monthly, 12/26 for bi-weekly and
        // 12/52 for weekly.
        var proRateFactor = GetProRateFactor(employee.PayFrequency);

        // Salaried employees follow the company work week; daily/hourly employees
        // use their own DefaultDaysPerWeek.
        var daysPerWeek = isDailyOrHourly
            ? (employee.DefaultDaysPerWeek)
            : companyWorkDaysPerWeek;
        // More than 5 days per week includes Saturday, more than 6 also Sunday
        var includeSaturday = daysPerWeek.HasValue && daysPerWeek!.Value > 5m;
        // With a null DefaultDaysPerWeek both flags are false, so only Monday to Friday count. The
        // holiday and leave loops below use these flags, and CountScheduledDays applies the same
        // thresholds.
        var includeSunday = daysPerWeek.HasValue && daysPerWeek!.Value > 6m;

        var scheduledDaysInPeriod    = CountScheduledDays(period.StartDate,    period.EndDate,    daysPerWeek);
        // The period count ignores employment dates and serves as the denominator of the window
        // share. For example, a period of 22 weekdays where the employee joins with 11 left gives
        // 11 / 22 = 0.5, which scales salaried basic pay and allowances. A period with no
        // scheduled days gives a share of 1.
        var scheduledDaysInEmployeeWindow = CountScheduledDays(effectiveStart, effectiveEnd, daysPerWeek);

        // Share of the period's scheduled days that falls within the employee's window
        var windowShare = scheduledDaysInPeriod > 0
            ? scheduledDaysInEmployeeWindow / scheduledDaysInPeriod
            : 1.0m;

        // ---- Count public holidays on scheduled days within the employee's worked window ----
        decimal publicHolidayDays = 0;
        // Only holidays on scheduled days count, so a Saturday holiday is skipped unless the
        // schedule exceeds five days. For salaried employees the count is recorded but does not
        // reduce pay.
        for (var d = effectiveStart; d <= effectiveEnd; d = d.AddDays(1))
        {
            if (holidaySet.Contains(d.Date))
            {
                if (d.DayOfWeek != DayOfWeek.Saturday || includeSaturday)
                {
                    if (d.DayOfWeek != DayOfWeek.Sunday || includeSunday)
                        publicHolidayDays++;
                }
            }
        }

        // ---- Count unpaid leave days within the days actually worked ----
        // Unpaid leave IS deducted from the pay base for all pay rate types.
        decimal unpaidLeaveDays = 0;
        // Only approved leave counts. Only Unpaid and Compassionate leave and recorded absences
        // reduce pay.
        foreach (var leave in employee.LeaveRecords.Where(l =>
            l.Status == LeaveStatus.Approved &&
            l.StartDate.Date <= effectiveEnd.Date &&
            l.EndDate.Date >= effectiveStart.Date))
        {
            // Unpaid and Compassionate leave and absences are 100% deducted
            if (leave.LeaveType == LeaveType.Unpaid || leave.LeaveType == LeaveType.Compassionate
                || leave.LeaveType == LeaveType.Absence)
            {
                // Each qualifying leave record is clipped to the window separately, and its
                // scheduled days are counted one by one.
                var overlapStart = leave.StartDate.Date < effectiveStart.Date ? effectiveStart.Date : leave.StartDate.Date;
                var overlapEnd = leave.EndDate.Date > effectiveEnd.Date ? effectiveEnd.Date : leave.EndDate.Date;
                for (var d = overlapStart; d <= overlapEnd; d = d.AddDays(1))
                {
                    if (d.DayOfWeek != DayOfWeek.Saturday || includeSaturday)
                    {
                        if (d.DayOfWeek != DayOfWeek.Sunday || includeSunday)
                            unpaidLeaveDays++;
                    }
                }
            }
        }

        // ---- Days worked ----
        // Daily/hourly employees: public holidays and unpaid leave days are taken off.
        // Salaried employees: the scheduled days in their window.
        decimal daysWorked;
        // For daily and hourly staff, unpaid days and holidays reduce the days that are paid.
        // Salaried staff are paid for the whole window, and their unpaid leave is taken back later
        // as a deduction.
        if (isDailyOrHourly)
        {
            // An override is used as it is, with no holidays or leave subtracted.
            if (overrideDaysWorked.HasValue)
                daysWorked = overrideDaysWorked!.Value;
            else if (employee.DefaultDaysPerWeek is not null)
            {
                // Days in the employee's window, prorated against their personal schedule.
                var windowDays  = (decimal)daysInEmployeePeriod;
                // The window's calendar days are used here, not its scheduled days. For example, 6
                // days a week over a 31-day window gives 6 × 31 / 7 = 26.57, rounded to one
                // decimal as 26.6. With 1 holiday and 2 unpaid days that leaves 23.6, and the
                // result never goes below 0.
                var prorated    = Math.Round((decimal)employee.DefaultDaysPerWeek! * (windowDays / 7m), 1);
                daysWorked = prorated - publicHolidayDays - unpaidLeaveDays;
                daysWorked = Math.Max(0, daysWorked);
            }
            else
            {
                // Fallback: scheduled Mon-Fri days in the window
                var workingFullDays = CountScheduledDays(effectiveStart, effectiveEnd, employee.DefaultDaysPerWeek);
                // DefaultDaysPerWeek is null in this branch, so CountScheduledDays counts Monday
                // to Friday only.
                daysWorked = Math.Max(0, workingFullDays - publicHolidayDays - unpaidLeaveDays);
            }
        }
        else
            daysWorked = scheduledDaysInEmployeeWindow;

        // ---- Hours worked (hourly only) ----
        var hoursPerDay = employee.DefaultHoursPerDay ?? 8m;

        // An hours override is used directly. Otherwise hours are days times the default hours per
        // day, which is 8 when unset. Only hourly pay uses this value.
        var hoursWorked = overrideHoursWorked ?? (daysWorked * hoursPerDay);

        // ---- Basic salary: rate-type branch ----
        decimal rawBasicSalary;
        switch (employee.PayRateType)
        {
            // A missing daily or hourly rate gives zero basic pay.
            case PayRateType.Daily:
                // Employee's own DailyRate × days worked
                rawBasicSalary = (employee.DailyRate ?? 0) * daysWorked;
                break;
            case PayRateType.Hourly:
                // Employee's own HourlyRate × hours worked
                rawBasicSalary = (employee.HourlyRate ?? 0) * hoursWorked;
                break;
            default:
                // Salaried basic pay is the monthly salary × pay-frequency factor × window share.
                // For example, 52000 paid weekly gives 12000 for a full week. Unpaid leave is not
                // taken off here but through the absence deduction below.
                rawBasicSalary = employee.BasicSalary * proRateFactor * windowShare;
                break;
        }

        // ---- Absence deduction: salaried employees lose the unpaid share of their scheduled days ----
        var absentDays = unpaidLeaveDays + (isDailyOrHourly ? publicHolidayDays : 0);
        // AbsentDays counts unpaid leave plus, for daily and hourly staff, public holidays.
        decimal absenceDeduction = 0;
        // Salaried employees lose the unpaid share of their window pay. For example, basic pay of
        // 66000 with 22 scheduled days and 2 unpaid days gives 66000 × 2 / 22 = 6000, booked as a
        // deduction rather than taken off basic salary. Daily and hourly staff already lost those
        // days in their days worked, so they get no deduction.
        if (!isDailyOrHourly && unpaidLeaveDays > 0 && scheduledDaysInEmployeeWindow > 0)
        {
            absenceDeduction = Math.Round(rawBasicSalary * unpaidLeaveDays / scheduledDaysInEmployeeWindow, 2);
        }
        entry.UnpaidLeaveDays  = unpaidLeaveDays;
        entry.PublicHolidayDays = publicHolidayDays;
        entry.AbsentDays       = absentDays;
        entry.AbsenceDeduction = absenceDeduction;

        // ---- Save results ----
        entry.DaysWorked    = daysWorked;
        // Hours are stored only for hourly employees; everyone else records 0.
        entry.HoursWorked   = employee.PayRateType == PayRateType.Hourly ? hoursWorked : 0;
        entry.BasicSalary   = Math.Round(rawBasicSalary, 2);

        // ---- Per-employee recurring allowances ----
        entry.HousingAllowance   = Math.Round(employee.HousingAllowance.GetValueOrDefault() * proRateFactor * windowShare, 2);
        // Fixed allowances scale like salaried basic pay, by pay-frequency factor and window
        // share, whatever the pay rate type.
        entry.TransportAllowance = Math.Round(employee.TransportAllowance.GetValueOrDefault() * proRateFactor * windowShare, 2);
        entry.MedicalAllowance   = Math.Round(employee.MedicalAllowance.GetValueOrDefault() * proRateFactor * windowShare, 2);
        entry.OtherAllowances    = Math.Round(employee.OtherAllowances.GetValueOrDefault() * proRateFactor * windowShare, 2);

        decimal otherAllowancesExtra = 0;
        // Each active recurring allowance other than leave is prorated and rounded on its own,
        // then added to OtherAllowances.
        foreach (var allowance in employee.Allowances.Where(a => a.IsActive && a.IsRecurring))
        {
            if (allowance.AllowanceType == AllowanceType.Leave)
            {
                continue; // Leave allowance is handled separately below
            }

            otherAllowancesExtra += Math.Round(allowance.Amount * proRateFactor * windowShare, 2);
        }
        entry.OtherAllowances += otherAllowancesExtra;

        // Leave allowance (auto-calculated: BasicSalary × percentage, capped at what is not yet paid this year)
        decimal calculatedLeaveAllowance = 0;
        // An active auto-calculated leave allowance takes priority, and a flat recurring one is
        // used only when none exists. Either way, the allowance is paid only in a period with
        // approved annual leave on scheduled days within the window.
        var leaveAllowDef = employee.Allowances.FirstOrDefault(a =>
            a.IsActive && a.AllowanceType == AllowanceType.Leave && a.IsAutoCalculated);
        if (leaveAllowDef != null)
        {
            decimal approvedLeaveDaysInPeriod = 0;
            foreach (var leave in employee.LeaveRecords.Where(l =>
                l.Status == LeaveStatus.Approved &&
                l.LeaveType == LeaveType.Annual &&
                l.StartDate.Date <= effectiveEnd.Date &&
                l.EndDate.Date >= effectiveStart.Date))
            {
                var overlapStart = leave.StartDate.Date < effectiveStart.Date ? effectiveStart.Date : leave.StartDate.Date;
                var overlapEnd = leave.EndDate.Date > effectiveEnd.Date ? effectiveEnd.Date : leave.EndDate.Date;
                for (var d = overlapStart; d <= overlapEnd; d = d.AddDays(1))
                {
                    if (d.DayOfWeek != DayOfWeek.Saturday || includeSaturday)
                    {
                        if (d.DayOfWeek != DayOfWeek.Sunday || includeSunday)
                            approvedLeaveDaysInPeriod++;
                    }
                }
            }

            if (approvedLeaveDaysInPeriod > 0)
            {
                // Leave days are set against a fixed divisor of 21. Worked example: basic pay of
                // 60000 at 50% gives 30000, and 7 leave days in a monthly period give 30000 × 7 /
                // 21 = 10000.
                var approvedLeaveScheduledDaysInPeriod = 21m;
                var fullLeaveAmountInPeriod = Math.Round((employee.BasicSalary * leaveAllowDef.CalculationPercentage / 100m), 2);
                var totalApprovedLeaveAllowanceAmount = Math.Round(fullLeaveAmountInPeriod * approvedLeaveDaysInPeriod / approvedLeaveScheduledDaysInPeriod * proRateFactor, 2);

                // Sums the positive leave allowance paid in other periods of the same year. This
                // runs a synchronous query on each call, and the sum is taken in memory after
                // ToList.
                var pastPaid = _context.PayrollEntries
                    .Where(pe => pe.EmployeeId == employee.Id &&
                                 pe.PayrollPeriod.Year == period.Year &&
                                 pe.PayrollPeriodId != period.Id &&
                                 pe.LeaveAllowance > 0)
                    .Select(pe => pe.LeaveAllowance)
                    .ToList()
                    .Sum();

                var proratedLeaveAmount = Math.Round(fullLeaveAmountInPeriod * proRateFactor, 2);
                // Pays the smaller of the leave-day amount and what remains of the full amount.
                // With 30000 full and 25000 already paid, 5000 remains, so 5000 is paid instead of
                // 10000. Once the full amount has been paid, the result is 0. This branch does not
                // apply the window share.
                calculatedLeaveAllowance = Math.Min(
                    totalApprovedLeaveAllowanceAmount,
                    Math.Max(0, proratedLeaveAmount - pastPaid));
            }
        }
        else
        {
            var leaveAllowFlat = employee.Allowances.FirstOrDefault(a =>
                a.IsActive && a.AllowanceType == AllowanceType.Leave && !a.IsAutoCalculated && a.IsRecurring);
            if (leaveAllowFlat != null)
            {
                decimal approvedLeaveDaysInPeriod = 0;
                foreach (var leave in employee.LeaveRecords.Where(l =>
                    l.Status == LeaveStatus.Approved &&
                    l.LeaveType == LeaveType.Annual &&
                    l.StartDate.Date <= effectiveEnd.Date &&
                    l.EndDate.Date >= effectiveStart.Date))
                {
                    var overlapStart = leave.StartDate.Date < effectiveStart.Date ? effectiveStart.Date : leave.StartDate.Date;
                    var overlapEnd = leave.EndDate.Date > effectiveEnd.Date ? effectiveEnd.Date : leave.EndDate.Date;
                    for (var d = overlapStart; d <= overlapEnd; d = d.AddDays(1))
                    {
                        if (d.DayOfWeek != DayOfWeek.Saturday || includeSaturday)
                        {
                            if (d.DayOfWeek != DayOfWeek.Sunday || includeSunday)
                                approvedLeaveDaysInPeriod++;
                        }
                    }
                }

                if (approvedLeaveDaysInPeriod > 0)
                {
                    var approvedLeaveScheduledDaysInPeriod = 21m;
                    var flatLeaveAmount = leaveAllowFlat.Amount;
                    // Unlike the auto-calculated branch, both this amount and the remaining-amount
                    // cap below are also scaled by the window share. The allowance's own Amount
                    // serves as the full figure.
                    var totalApprovedLeaveAllowanceAmount = Math.Round(flatLeaveAmount * approvedLeaveDaysInPeriod / approvedLeaveScheduledDaysInPeriod * proRateFactor * windowShare, 2);
                    
                    var pastPaid = _context.PayrollEntries
                        .Where(pe => pe.EmployeeId == employee.Id &&
                                     pe.PayrollPeriod.Year == period.Year &&
                                     pe.PayrollPeriodId != period.Id &&
                                     pe.LeaveAllowance > 0)
                        .Select(pe => pe.LeaveAllowance)
                        .ToList()
                        .Sum();
                        
                    var fullLeaveAmountInPeriod = Math.Round(flatLeaveAmount * proRateFactor * windowShare, 2);
                    calculatedLeaveAllowance = Math.Min(
                        totalApprovedLeaveAllowanceAmount,
                        Math.Max(0, fullLeaveAmountInPeriod - pastPaid));
                }
            }
        }
        entry.LeaveAllowance = calculatedLeaveAllowance;

        // Overtime, bonuses, commission for this period (not yet processed)
        entry.OvertimePay = employee.OvertimeRecords
            .Where(o => o.IsActive && !o.IsProcessed && o.PayrollPeriodId == period.Id)
            .Sum(o => o.Amount);

        // Overtime and bonus are summed from active, unprocessed records tied to this period,
        // without proration. This method does not mark them as processed.
        entry.BonusPay = employee.BonusRecords
            .Where(b => b.IsActive && !b.IsProcessed && b.PayrollPeriodId == period.Id)
            .Sum(b => b.Amount);

        entry.TotalAllowances = entry.HousingAllowance + entry.TransportAllowance +
                                entry.MedicalAllowance + entry.OtherAllowances + entry.LeaveAllowance;

        // Gross is the pay for this period itself, not a monthly figure; the statutory section
        // converts it.
        entry.GrossPay = entry.BasicSalary + entry.TotalAllowances + entry.OvertimePay +
                         entry.BonusPay + entry.CommissionPay;

        // ---- Statutory deductions ----
        var annualizeMultiplier = GetAnnualizeMultiplier(employee.PayFrequency);
        // Gross pay as a monthly-equivalent amount. Weekly gross of 10000 becomes
        // 10000 * 52 / 12 = 43333.33. The limits, caps and tax bands are all applied to this
        // monthly figure.
        var monthlyEquivalentGross = employee.PayFrequency == PayFrequency.Monthly
            ? entry.GrossPay
            : entry.GrossPay * annualizeMultiplier / 12;

        // NSSF tiers are applied to the monthly-equivalent gross.
        entry.NSSFTierI = Math.Min(monthlyEquivalentGross, _nssfTierILimit) * _nssfEmployeeRate;
        if (monthlyEquivalentGross > _nssfTierILimit)
        {
            var tier2 = Math.Min(monthlyEquivalentGross, _nssfTierIILimit) - _nssfTierILimit;
            entry.NSSFTierII = tier2 * _nssfEmployeeRate;
        }
        // The unscaled total stays monthly because taxable income below is monthly too, while the
        // stored tier fields and total are scaled to the period.
        var nssf = Math.Round(entry.NSSFTierI + entry.NSSFTierII, 2);
        entry.NSSFTierI = Math.Round(entry.NSSFTierI * proRateFactor, 2);
        entry.NSSFTierII = Math.Round(entry.NSSFTierII * proRateFactor, 2);
        entry.TotalNSSF = Math.Round(nssf * proRateFactor, 2);

        // Employee-specific recurring pension deduction (prorated from total monthly amount)
        decimal calculatedPension = 0;
        // Only the first active pension deduction counts. A percentage is taken of
        // monthly-equivalent gross and capped at the maximum contribution before proration; for
        // example, 10% of 250000 is 25000, capped to 20000. The later deductions loop has no
        // Pension case, so pension is not counted twice.
        var pensionDeduction = employee.Deductions.FirstOrDefault(d => d.IsActive && d.DeductionType == DeductionType.Pension);
        if (pensionDeduction != null)
        {
            calculatedPension = pensionDeduction.IsPercentage
                ? monthlyEquivalentGross * pensionDeduction.Amount / 100m
                : pensionDeduction.Amount;
        }
        entry.PensionContribution = Math.Round(Math.Min(calculatedPension, _maxPensionContribution) * proRateFactor, 2);

        // Computed monthly, then prorated. A weekly gross of 10000 gives a monthly 43333.33, SHIF
        // of 1191.67, and × 12/52 that is 275.00 for the week.
        entry.SHIF = Math.Round(CalculateSHIF(monthlyEquivalentGross) * proRateFactor, 2);
        entry.HousingLevy = Math.Round(CalculateHousingLevy(monthlyEquivalentGross) * proRateFactor, 2);

        decimal customPreTaxDeductions = 0;
        decimal customPostTaxDeductions = 0;
        decimal customEmployerContributions = 0;

        // Percentage rates apply to monthly-equivalent gross, and fixed rates use their values as
        // monthly amounts. A cap of zero or less means no cap. Caps apply to the monthly amounts,
        // before proration.
        foreach (var rate in _customStatutoryRates)
        {
            decimal employeeAmount = 0m;
            decimal employerAmount = 0m;

            if (rate.CalculationType == CustomRateCalculationType.PercentageOfGross)
            {
                if (rate.EmployeeRate != 0)
                {
                    employeeAmount = monthlyEquivalentGross * rate.EmployeeRate / 100m;
                }
                
                if (rate.EmployerRate != 0)
                {
                    employerAmount = monthlyEquivalentGross * rate.EmployerRate / 100m;
                }
            }
            else // Fixed amount
            {
                employeeAmount = rate.EmployeeRate;
                employerAmount = rate.EmployerRate;
            }

            // Apply maximum limits
            if (rate.MaxEmployeeAmount > 0)
            {
                employeeAmount = Math.Min(employeeAmount, rate.MaxEmployeeAmount);
            }
            if (rate.MaxEmployerAmount > 0)
            {
                employerAmount = Math.Min(employerAmount, rate.MaxEmployerAmount);
            }

            // Prorate to actual period
            employeeAmount = Math.Round(employeeAmount * proRateFactor, 2);
            employerAmount = Math.Round(employerAmount * proRateFactor, 2);

            // Pre-tax amounts also reduce taxable income below. Both kinds are counted in the
            // statutory deduction total.
            if (rate.IsPreTax)
            {
                customPreTaxDeductions += employeeAmount;
            }
            else
            {
                customPostTaxDeductions += employeeAmount;
            }
            customEmployerContributions += employerAmount;

            // Track in Details collection
            if (employeeAmount != 0)
            {
                // Each nonzero employee or employer share gets its own Details row.
                entry.Details.Add(new PayrollEntryDetail
                {
                    Category = "Deduction",
                    ItemName = rate.Name,
                    Amount = employeeAmount,
                    Notes = $"{rate.Code} (Employee)",
                    CreatedBy = "System"
                });
            }
            if (employerAmount != 0)
            {
                entry.Details.Add(new PayrollEntryDetail
                {
                    Category = "Employer",
                    ItemName = rate.Name,
                    Amount = employerAmount,
                    Notes = $"{rate.Code} (Employer)",
                    CreatedBy = "System"
                });
            }
        }

        // ---- Taxable Income and PAYE ----
        var taxableIncome = monthlyEquivalentGross - nssf - CalculateSHIF(monthlyEquivalentGross) - CalculateHousingLevy(monthlyEquivalentGross) - Math.Min(calculatedPension, _maxPensionContribution) - (proRateFactor > 0 ? customPreTaxDeductions / proRateFactor : 0);
        // Taxable income is built on the monthly basis: monthly gross less monthly NSSF, SHIF,
        // levy and capped pension. Custom pre-tax amounts are divided by the pay-frequency factor
        // to undo their proration, so a weekly 100 counts as 433.33. A negative result is floored
        // at 0.
        if (taxableIncome < 0) taxableIncome = 0;

        var isResident = employee.TaxResidency == TaxResidency.Resident;
        var hasDisability = employee.DisabilityStatus == DisabilityStatus.HasDisability;

        decimal disabilityExemptionAmount = 0;
        // The exempt amount and the income after it are only for the entry's stored figures.
        // CalculatePAYE receives the income before the exemption and applies the exemption itself.
        var taxableAfterExemption = taxableIncome;
        if (hasDisability)
        {
            disabilityExemptionAmount = Math.Min(taxableIncome, _disabilityExemptionMonthly);
            taxableAfterExemption = Math.Max(0, taxableIncome - _disabilityExemptionMonthly);
        }

        entry.TaxableIncome = Math.Round(taxableAfterExemption * proRateFactor, 2);

        var payeBeforeRelief = CalculatePAYE(taxableIncome, isResident, hasDisability);
        entry.TaxBeforeRelief = Math.Round(payeBeforeRelief * proRateFactor, 2);

        // Reliefs apply only to residents. Each is computed on the monthly basis and then
        // prorated; insurance relief derives from the SHIF amount and AHL relief from the levy.
        entry.PersonalRelief = isResident ? Math.Round(_monthlyPersonalRelief * proRateFactor, 2) : 0;

        var insuranceRelief = CalculateInsuranceRelief(CalculateSHIF(monthlyEquivalentGross));
        entry.InsuranceRelief = isResident ? Math.Round(insuranceRelief * proRateFactor, 2) : 0;

        var ahlRelief = CalculateAHLRelief(CalculateHousingLevy(monthlyEquivalentGross));
        entry.AHLRelief = isResident ? Math.Round(ahlRelief * proRateFactor, 2) : 0;

        entry.DisabilityExemption = hasDisability ? Math.Round(disabilityExemptionAmount * proRateFactor, 2) : 0;

        entry.TotalRelief = entry.PersonalRelief + entry.InsuranceRelief + entry.AHLRelief;
        // Tax for the period less the reliefs for the period, floored at zero, so relief beyond
        // the tax is not paid out.
        entry.PAYE = Math.Max(0, Math.Round(entry.TaxBeforeRelief - entry.TotalRelief, 2));

        // ---- HELB ----
        if (employee.HasHELBLoan && employee.HELBMonthlyDeduction is not null)
        {
            // Applied only when the flag is set and an amount exists. The monthly amount is
            // prorated.
            entry.HELBDeduction = Math.Round(employee.HELBMonthlyDeduction!.Value * proRateFactor, 2);
        }

        // ---- Employee-specific recurring deductions ----
        foreach (var deduction in employee.Deductions.Where(d => d.IsActive))
        {
            // Percentage deductions take a share of the period gross with no proration, while
            // fixed amounts are treated as monthly and prorated. Types with no case below,
            // including Pension, add nothing here.
            var calculationBase = deduction.IsPercentage
                ? entry.GrossPay
                : Math.Round(deduction.Amount * proRateFactor, 2);

            var amount = deduction.IsPercentage
                ? entry.GrossPay * deduction.Amount / 100m
                : calculationBase;

            switch (deduction.DeductionType)
            {
                case DeductionType.SaccoContribution:
                    entry.SaccoDeduction += amount;
                    break;
                case DeductionType.UnionDues:
                    entry.UnionDues += amount;
                    break;
                case DeductionType.Insurance:
                    entry.InsuranceContribution += amount;
                    break;
                case DeductionType.Advance:
                    entry.AdvanceRepayment += amount;
                    break;
                case DeductionType.Other:
                case DeductionType.Disciplinary:
                    entry.OtherDeductions += amount;
                    break;
            }
        }

        // ---- Active loan repayments ----
        foreach (var loan in employee.Loans.Where(l => l.IsActive && l.Status == LoanStatus.Active))
        {
            // The monthly repayment is prorated and capped at the outstanding balance. The balance
            // itself is not changed here.
            var loanRepayment = Math.Round(loan.MonthlyRepayment * proRateFactor, 2);
            loanRepayment = Math.Min(loanRepayment, loan.OutstandingBalance);
            entry.LoanRepayment += loanRepayment;
        }

        // ---- Totals ----
        entry.TotalStatutoryDeductions = entry.PAYE + entry.SHIF + entry.TotalNSSF + entry.HousingLevy + entry.HELBDeduction + customPreTaxDeductions + customPostTaxDeductions;
        // The statutory total includes both pre-tax and post-tax custom deductions. The other
        // total includes pension and the absence deduction, so salaried unpaid leave reduces net
        // pay only through this total.
        entry.TotalOtherDeductions = entry.SaccoDeduction + entry.LoanRepayment +
                                     entry.AdvanceRepayment + entry.UnionDues +
                                     entry.PensionContribution + entry.InsuranceContribution +
                                     entry.OtherDeductions + entry.AbsenceDeduction;
        entry.TotalDeductions = entry.TotalStatutoryDeductions + entry.TotalOtherDeductions;

        entry.NetPay = Math.Round(entry.GrossPay - entry.TotalDeductions, 2);

        // Employer contributions
        entry.EmployerNSSF = Math.Round(CalculateNSSFEmployer(monthlyEquivalentGross) * proRateFactor, 2);
        // Employer SHIF goes through CalculateSHIF with the same rate, so it equals the employee
        // figure. Employer NSSF and levy use their employer rates on the monthly equivalent and
        // are then prorated.
        entry.EmployerSHIF = Math.Round(CalculateSHIF(monthlyEquivalentGross) * proRateFactor, 2);
        entry.EmployerHousingLevy = Math.Round(CalculateHousingLevyEmployer(monthlyEquivalentGross) * proRateFactor, 2);

        // ---- Populate Details for the fixed deductions ----
        var fixedDetails = new (string ItemName, decimal Amount)[]
        {
            ("SACCO Contribution", entry.SaccoDeduction),
            ("Loan Repayment", entry.LoanRepayment),
            ("Advance Repayment", entry.AdvanceRepayment),
            ("Union Dues", entry.UnionDues),
            ("Pension Contribution", entry.PensionContribution),
            ("Insurance Contribution", entry.InsuranceContribution),
            ("Other Deductions", entry.OtherDeductions),
            ("Absence Deduction", entry.AbsenceDeduction)
        };

        // Only nonzero amounts become OtherDeduction rows. PAYE, SHIF, NSSF, the levy and HELB get
        // no Details rows here.
        foreach (var (itemName, amount) in fixedDetails)
        {
            if (amount != 0)
            {
                entry.Details.Add(new PayrollEntryDetail
                {
                    Category = "OtherDeduction",
                    ItemName = itemName,
                    Amount = amount,
                    CreatedBy = "System"
                });
            }
        }

        return entry;
    }

    /// <summary>
    /// Maps monthly amounts to one period, treating any other frequency as monthly. It is the
    /// inverse of the monthly conversion: weekly gross × 52 / 12 × 12 / 52 returns the weekly
    /// gross.
    /// </summary>
    private static decimal GetProRateFactor(PayFrequency frequency)
    {
        return frequency switch
        {
            PayFrequency.Monthly => 1.0m,
            PayFrequency.BiWeekly => 12m / 26m,
            PayFrequency.Weekly => 12m / 52m,
            _ => 1.0m
        };
    }

    /// <summary>
    /// Returns pay periods per year; the main path uses it as GrossPay × multiplier / 12 to get a
    /// monthly equivalent.
    /// </summary>
    private static decimal GetAnnualizeMultiplier(PayFrequency frequency)
    {
        return frequency switch
        {
            PayFrequency.Monthly => 12m,
            PayFrequency.BiWeekly => 26m,
            PayFrequency.Weekly => 52m,
            _ => 12m
        };
    }

    /// <summary>
    /// Counts the weekdays from start to end, both inclusive, and returns 0 when start is after
    /// end.
    /// </summary>
    private static decimal CountWorkingDays(DateTime start, DateTime end)
    {
        var workingDays = 0;
        for (var d = start; d <= end; d = d.AddDays(1))
        {
            if (d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday)
                workingDays++;
        }
        return workingDays;
    }

    /// <summary>
    /// Count scheduled working days given the employee's daysPerWeek.
    /// 5 = Mon-Fri, 6 = Mon-Sat, 7 = Mon-Sun
    /// A null daysPerWeek falls back to Mon-Fri (5 days).
    /// </summary>
    private static decimal CountScheduledDays(DateTime start, DateTime end, decimal? daysPerWeek)
    {
        // daysPerWeek > 5 → include Saturday
        // daysPerWeek > 6 → include Sunday
        // daysPerWeek <= 5 → Mon-Fri only
        var includeSaturday = daysPerWeek.HasValue && daysPerWeek!.Value > 5m;
        var includeSunday = daysPerWeek.HasValue && daysPerWeek!.Value > 6m;

        // Both ends are inclusive, and start after end gives 0. Over one Monday-to-Sunday week, a
        // daysPerWeek of 5 gives 5, 5.5 gives 6 because any value above 5 includes Saturday in
        // full, and 7 gives 7.
        var days = 0;
        for (var d = start; d <= end; d = d.AddDays(1))
        {
            if (d.DayOfWeek == DayOfWeek.Saturday && !includeSaturday) continue;
            if (d.DayOfWeek == DayOfWeek.Sunday && !includeSunday) continue;
            days++;
        }
        return days;
    }
}
