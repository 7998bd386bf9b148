namespace GalriNex.Application.Interfaces;

/// <summary>
/// Service for generating statutory reports, payslips, registers, and file exports.
/// </summary>
public interface IReportService
{
    /// <summary>Generates a payslip for a specific employee payroll entry.</summary>
    Task<byte[]> GeneratePayslipAsync(int payrollEntryId);

    /// <summary>Generates payslips for all entries in a payroll period.</summary>
    Task<byte[]> GenerateAllPayslipsAsync(int payrollPeriodId);

    /// <summary>Generates the payroll summary.</summary>
    Task<byte[]> GeneratePayrollSummaryAsync(int payrollPeriodId);

    /// <summary>Generates the P9 form for an employee and year.</summary>
    Task<byte[]> GenerateP9FormAsync(int employeeId, int year);

    /// <summary>Generates the P10 report for a company and period.</summary>
    Task<byte[]> GenerateP10ReportAsync(int companyId, int year, int month);

    /// <summary>Generates the SHIF contribution report.</summary>
    Task<byte[]> GenerateSHIFReportAsync(int payrollPeriodId);

    /// <summary>Generates the NSSF contribution report.</summary>
    Task<byte[]> GenerateNSSFReportAsync(int payrollPeriodId);

    /// <summary>Generates the Housing Levy report.</summary>
    Task<byte[]> GenerateHousingLevyReportAsync(int payrollPeriodId);

    /// <summary>Generates a bank transfer file for net salary disbursements.</summary>
    Task<byte[]> GenerateBankFileAsync(int payrollPeriodId);

    /// <summary>Generates the bank file as CSV.</summary>
    Task<byte[]> GenerateBankFileCsvAsync(int payrollPeriodId);

    /// <summary>Generates the payroll register.</summary>
    Task<byte[]> GeneratePayrollRegisterAsync(int payrollPeriodId);

    /// <summary>Generates the department-wise payroll summary.</summary>
    Task<byte[]> GenerateDepartmentSummaryAsync(int payrollPeriodId);

    /// <summary>Generates the variance report comparing two payroll periods.</summary>
    Task<byte[]> GenerateVarianceReportAsync(int payrollPeriodId1, int payrollPeriodId2);

    /// <summary>Generates the headcount report.</summary>
    Task<byte[]> GenerateHeadcountReportAsync(int companyId);

    /// <summary>Generates the leave report for an entire company for a given year.</summary>
    Task<byte[]> GenerateLeaveReportAsync(int companyId, int year);

    /// <summary>Generates the loans report.</summary>
    Task<byte[]> GenerateLoanReportAsync(int companyId);

    /// <summary>Generates a report for a specific custom statutory rate across all employees in a period.</summary>
    Task<byte[]> GenerateCustomStatutoryRateReportAsync(int payrollPeriodId, string rateName);
}
