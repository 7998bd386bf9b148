/*
 * The employee master record that payroll reads: identity and statutory numbers, department and
 * job title, employment and pay terms, bank details and emergency contacts. Pay inputs sit in
 * fixed fields (salary, optional daily and hourly rates, four fixed allowances, a HELB deduction).
 * They also sit in child collections of allowances, deductions, overtime, bonuses, leave and
 * loans. Bank details are plain text, not links to the Bank table.
 */
using GalriNex.Domain.Enums;

namespace GalriNex.Domain.Entities;

public class Employee : BaseEntity
{
    public int CompanyId { get; set; }
    public Company? Company { get; set; }
    public string EmployeeNumber { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string? MiddleName { get; set; }
    public string LastName { get; set; } = string.Empty;
    public DateTime DateOfBirth { get; set; }
    public Gender Gender { get; set; }
    public MaritalStatus MaritalStatus { get; set; }
    public string NationalId { get; set; } = string.Empty;
    public string KRAPin { get; set; } = string.Empty;
    public string? NSSFNumber { get; set; }
    public string? SHIFNumber { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public int DepartmentId { get; set; }
    public Department? Department { get; set; }
    public int DesignationId { get; set; }
    public Designation? Designation { get; set; }
    public DateTime DateOfJoining { get; set; }
    public DateTime? DateOfTermination { get; set; }
    public EmploymentType EmploymentType { get; set; }
    public EmploymentStatus EmploymentStatus { get; set; }
    public PaymentMethod PaymentMethod { get; set; }
    public PayFrequency PayFrequency { get; set; }
    public PayRateType PayRateType { get; set; }
    public TaxResidency TaxResidency { get; set; }
    public DisabilityStatus DisabilityStatus { get; set; }
    public decimal BasicSalary { get; set; }
    /// <summary>
    /// Null means no daily or hourly rate is set. BasicSalary is not nullable and is zero when
    /// unset.
    /// </summary>
    public decimal? DailyRate { get; set; }
    public decimal? HourlyRate { get; set; }
    public decimal? DefaultDaysPerWeek { get; set; }
    public decimal? DefaultHoursPerDay { get; set; }
    /// <summary>
    /// These four allowances are the only ones GrossSalary adds, each counted as zero when null.
    /// For example, basic 50,000 with housing 10,000 and the rest null gives 60,000. Rows in
    /// Allowances are not included.
    /// </summary>
    public decimal? HousingAllowance { get; set; }
    public decimal? TransportAllowance { get; set; }
    public decimal? MedicalAllowance { get; set; }
    public decimal? OtherAllowances { get; set; }
    public string? BankName { get; set; }
    public string? BankBranch { get; set; }
    public string? BankAccountNumber { get; set; }
    public string? BankCode { get; set; }
    public string? BranchCode { get; set; }
    /// <summary>Monthly basic salary plus the fixed allowances.</summary>
    public decimal GrossSalary => BasicSalary + (HousingAllowance ?? 0) + (TransportAllowance ?? 0) + (MedicalAllowance ?? 0) + (OtherAllowances ?? 0);
    /// <summary>
    /// The flag and the monthly amount are separate fields; nothing here requires one when the
    /// other is set.
    /// </summary>
    public bool HasHELBLoan { get; set; }
    public decimal? HELBMonthlyDeduction { get; set; }
    public string? EmergencyContactName { get; set; }
    public string? EmergencyContactPhone { get; set; }
    public string? EmergencyContactRelation { get; set; }
    /// <summary>
    /// Each collection starts as an empty list, so a new employee never has a null collection.
    /// </summary>
    public ICollection<EmployeeAllowance> Allowances { get; set; } = new List<EmployeeAllowance>();
    public ICollection<EmployeeDeduction> Deductions { get; set; } = new List<EmployeeDeduction>();
    public ICollection<OvertimeRecord> OvertimeRecords { get; set; } = new List<OvertimeRecord>();
    public ICollection<BonusRecord> BonusRecords { get; set; } = new List<BonusRecord>();
    public ICollection<LeaveRecord> LeaveRecords { get; set; } = new List<LeaveRecord>();
    public ICollection<Loan> Loans { get; set; } = new List<Loan>();
}
