/*
 * Backs the employee screen. It loads a company's employees, plus active departments and
 * designations, into bound collections and narrows the list with a debounced search. It drives a
 * create/edit form whose values live in separate observable Edit properties. The form opens either
 * blank with a service-generated employee number or filled from a freshly fetched employee. Saving
 * validates the form, maps it onto an entity, syncs allowance and deduction rows and saves through
 * the employee service. Saves, deactivation, reactivation and CSV export are each followed by an
 * audit entry naming the current user, and the company id always comes from the injected delegate.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;
using GalriNex.Infrastructure.Data;
using System.Collections.ObjectModel;
using System.Windows;

namespace GalriNex.UI.ViewModels;

public partial class EmployeeListViewModel : ObservableObject
{
    /// <summary>
    /// Every employee read and write in this class goes through this service, while departments and
    /// designations are queried on the context directly.
    /// </summary>
    private readonly IEmployeeService _employeeService;
    /// <summary>
    /// Receives one entry after each create, update, deactivate, reactivate and export that gets
    /// past its service call or file write.
    /// </summary>
    private readonly IAuditService _auditService;
    /// <summary>
    /// Used here only for CurrentUserName, which stamps CreatedBy and UpdatedBy and names the actor
    /// in audit entries; the company id comes from _getCompanyId instead.
    /// </summary>
    private readonly CompanyIdHolder _companyIdHolder;
    /// <summary>
    /// Queried directly for the department and designation lookups, and its change tracker is
    /// cleared at the start of each Load.
    /// </summary>
    private readonly PayrollDbContext _context;
    /// <summary>
    /// Called afresh on each load, search, number request and create, so a change of current
    /// company is picked up on the next call rather than fixed at construction.
    /// </summary>
    private readonly Func<int> _getCompanyId;
    /// <summary>
    /// Token source of the pending search delay; each keystroke cancels it and replaces it, so only
    /// the latest delay can fire.
    /// </summary>
    private CancellationTokenSource? _searchCts;

    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// The record that the edit, update, deactivate and reactivate commands act on; NewEmployee
    /// clears it.
    /// </summary>
    [ObservableProperty]
    private Employee? _selectedEmployee;

    /// <summary>
    /// True while Load or Search is fetching; both reset it in a finally block, so a failed call
    /// does not leave it set.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Shows the form; NewEmployee and EditEmployee set it, and CancelEdit or a fully successful
    /// save clears it.
    /// </summary>
    [ObservableProperty]
    private bool _isEditing;

    /// <summary>
    /// Chooses SaveEmployee's branch: true creates a new record, false updates the one in
    /// SelectedEmployee.
    /// </summary>
    [ObservableProperty]
    private bool _isNewEmployee;

    [ObservableProperty]
    private string _statusFilter = "All";

    /// <summary>
    /// Holds the newline-joined errors from the last failed save, and is reset to empty when the
    /// form opens, closes or saves.
    /// </summary>
    [ObservableProperty]
    private string? _validationMessage;

    // Form fields (for new/edit)
    [ObservableProperty]
    private string? _editEmployeeNumber;

    [ObservableProperty]
    private string? _editFirstName;

    [ObservableProperty]
    private string? _editMiddleName;

    [ObservableProperty]
    private string? _editLastName;

    /// <summary>
    /// Twenty-five years before today; NewEmployee re-applies the same value because ClearEditForm
    /// leaves dates alone.
    /// </summary>
    [ObservableProperty]
    private DateTime _editDateOfBirth = DateTime.Today.AddYears(-25);

    [ObservableProperty]
    private Gender _editGender = Gender.Male;

    [ObservableProperty]
    private MaritalStatus _editMaritalStatus = MaritalStatus.Single;

    [ObservableProperty]
    private string? _editNationalId;

    [ObservableProperty]
    private string? _editKRAPin;

    [ObservableProperty]
    private string? _editNSSFNumber;

    [ObservableProperty]
    private string? _editSHIFNumber;

    [ObservableProperty]
    private string? _editPhone;

    [ObservableProperty]
    private string? _editEmail;

    [ObservableProperty]
    private string? _editAddress;

    /// <summary>
    /// Zero means no department chosen, and validation rejects any id of zero or below.
    /// </summary>
    [ObservableProperty]
    private int _editDepartmentId;

    [ObservableProperty]
    private int _editDesignationId;

    [ObservableProperty]
    private DateTime _editDateOfJoining = DateTime.Today;

    [ObservableProperty]
    private EmploymentType _editEmploymentType = EmploymentType.Permanent;

    [ObservableProperty]
    private EmploymentStatus _editEmploymentStatus = EmploymentStatus.Active;

    [ObservableProperty]
    private PaymentMethod _editPaymentMethod = PaymentMethod.BankTransfer;

    [ObservableProperty]
    private PayFrequency _editPayFrequency = PayFrequency.Monthly;

    [ObservableProperty]
    private PayRateType _editPayRateType = PayRateType.Monthly;

    [ObservableProperty]
    private TaxResidency _editTaxResidency = TaxResidency.Resident;

    [ObservableProperty]
    private DisabilityStatus _editDisabilityStatus = DisabilityStatus.None;

    /// <summary>
    /// Which of basic salary, daily rate or hourly rate must be positive depends on
    /// EditPayRateType, as checked in ValidateEmployee.
    /// </summary>
    [ObservableProperty]
    private decimal _editBasicSalary;

    [ObservableProperty]
    private decimal _editDailyRate;

    [ObservableProperty]
    private decimal _editHourlyRate;

    [ObservableProperty]
    private decimal _editDefaultDaysPerWeek;

    /// <summary>
    /// Shows 8 when an existing employee has no stored value but is cleared to 0 for a new one, and
    /// a value of 0 is saved as null.
    /// </summary>
    [ObservableProperty]
    private decimal _editDefaultHoursPerDay;

    [ObservableProperty]
    private decimal _editHousingAllowance;

    [ObservableProperty]
    private decimal _editTransportAllowance;

    [ObservableProperty]
    private decimal _editMedicalAllowance;

    [ObservableProperty]
    private decimal _editOtherAllowances;

    [ObservableProperty]
    private string? _editBankName;

    [ObservableProperty]
    private string? _editBankBranch;

    [ObservableProperty]
    private string? _editBankAccountNumber;

    [ObservableProperty]
    private string? _editBankCode;

    [ObservableProperty]
    private bool _editHasHELBLoan;

    /// <summary>
    /// Saved only while EditHasHELBLoan is true; otherwise the stored deduction becomes null
    /// whatever this holds.
    /// </summary>
    [ObservableProperty]
    private decimal _editHELBDeduction;

    [ObservableProperty]
    private string? _editEmergencyContactName;

    [ObservableProperty]
    private string? _editEmergencyContactPhone;

    [ObservableProperty]
    private string? _editEmergencyContactRelation;

    // Dynamic lists for allowances and deductions
    public ObservableCollection<EmployeeAllowanceRow> EditAllowances { get; } = new();
    /// <summary>
    /// A row with an Id above zero mirrors a saved record and is overwritten on save, and an Id of
    /// zero marks a new row to insert. Saved records missing from the list are deactivated.
    /// EditAllowances follows the same rule.
    /// </summary>
    public ObservableCollection<EmployeeDeductionRow> EditDeductions { get; } = new();

    [ObservableProperty]
    private EmployeeAllowanceRow? _selectedAllowance;

    [ObservableProperty]
    private EmployeeDeductionRow? _selectedDeduction;

    /// <summary>
    /// Load and Search replace this list wholesale, and ExportEmployees writes exactly what it
    /// holds, so an active search also narrows the export.
    /// </summary>
    public ObservableCollection<Employee> Employees { get; } = new();
    /// <summary>
    /// Holds only the active departments of the current company.
    /// </summary>
    public ObservableCollection<Department> Departments { get; } = new();
    public ObservableCollection<Designation> Designations { get; } = new();

    /// <summary>
    /// Each access builds a new array from Enum.GetValues, listing every member in declared order,
    /// for binding to combo boxes.
    /// </summary>
    public Array GenderValues => Enum.GetValues(typeof(Gender));
    public Array MaritalStatusValues => Enum.GetValues(typeof(MaritalStatus));
    public Array EmploymentTypeValues => Enum.GetValues(typeof(EmploymentType));
    public Array EmploymentStatusValues => Enum.GetValues(typeof(EmploymentStatus));
    public Array PaymentMethodValues => Enum.GetValues(typeof(PaymentMethod));
    public Array TaxResidencyValues => Enum.GetValues(typeof(TaxResidency));
    public Array DisabilityStatusValues => Enum.GetValues(typeof(DisabilityStatus));
    public Array AllowanceTypeValues => Enum.GetValues(typeof(AllowanceType));
    /// <summary>
    /// A fixed list rather than Enum.GetValues, so the deduction dropdown offers exactly these
    /// members in this order; it is built once per view model.
    /// </summary>
    public DeductionType[] DeductionTypeValues { get; } = new[] { DeductionType.Advance, DeductionType.LoanRepayment, DeductionType.Insurance, DeductionType.HELB, DeductionType.SaccoContribution, DeductionType.UnionDues, DeductionType.Disciplinary, DeductionType.PAYE, DeductionType.NSSF, DeductionType.SHIF, DeductionType.HousingLevy, DeductionType.Other };
    public Array PayFrequencyValues => Enum.GetValues(typeof(PayFrequency));
    public Array PayRateTypeValues => Enum.GetValues(typeof(PayRateType));

    /// <summary>
    /// Only stores the dependencies; nothing is fetched until LoadCommand or another command runs.
    /// </summary>
    public EmployeeListViewModel(IEmployeeService employeeService, IAuditService auditService,
        CompanyIdHolder companyIdHolder, PayrollDbContext context, Func<int> getCompanyId)
    {
        _employeeService = employeeService;
        _auditService = auditService;
        _companyIdHolder = companyIdHolder;
        _context = context;
        _getCompanyId = getCompanyId;
    }

    /// <summary>
    /// Debounces typing: each change cancels the previous 300 ms delay and starts a new one, so
    /// typing "a" and then "ab" within 300 ms runs a single search for "ab".
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();
        var token = _searchCts.Token;
        // Passing the token together with OnlyOnRanToCompletion means a cancelled delay never
        // reaches the search. The continuation runs on a pool thread, so the command is sent to
        // the UI thread, where the bound collections may be changed.
        Task.Delay(300, token).ContinueWith(_ =>
        {
            System.Windows.Application.Current.Dispatcher.InvokeAsync(() => SearchCommand.Execute(null));
        }, token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
    }

    /// <summary>
    /// Reloads the employee list and the edit lookups for the current company. Any failure is shown
    /// in a message box instead of being thrown.
    /// </summary>
    [RelayCommand]
    private async Task Load()
    {
        IsLoading = true;
        try
        {
            // Stops tracking every entity this context holds, so the queries below build current
            // rows instead of reusing instances left over from earlier loads or edits.
            _context.ChangeTracker.Clear();
            var companyId = _getCompanyId();
            var employees = await _employeeService.GetAllEmployeesAsync(companyId);
            // Cleared only after the fetch returns, so a failed fetch leaves the previous list on
            // screen.
            Employees.Clear();
            foreach (var emp in employees)
                Employees.Add(emp);

            // Load departments and designations for editing
            Departments.Clear();
            var depts = await _context.Departments.Where(d => d.CompanyId == companyId && d.IsActive).ToListAsync();
            foreach (var d in depts)
                Departments.Add(d);

            Designations.Clear();
            var designations = await _context.Designations.Where(d => d.IsActive).ToListAsync();
            foreach (var d in designations)
                Designations.Add(d);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                $"Error loading employees: {ex.Message}",
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// A blank or whitespace term falls back to a full Load, which also refreshes the lookups;
    /// otherwise only Employees is replaced with the service's matches.
    /// </summary>
    [RelayCommand]
    private async Task Search()
    {
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            await Load();
            return;
        }

        IsLoading = true;
        try
        {
            var results = await _employeeService.SearchEmployeesAsync(_getCompanyId(), SearchText);
            Employees.Clear();
            foreach (var emp in results)
                Employees.Add(emp);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// SelectedEmployee is cleared and IsNewEmployee set so that SaveEmployee takes its create
    /// branch. IsEditing turns true before the number is fetched, so the form is already shown
    /// while the await runs.
    /// </summary>
    [RelayCommand]
    private async Task NewEmployee()
    {
        IsNewEmployee = true;
        IsEditing = true;
        SelectedEmployee = null;
        ValidationMessage = string.Empty;

        var nextNumber = await _employeeService.GenerateEmployeeNumberAsync(_getCompanyId());
        // ClearEditForm blanks the employee number too, so the generated number must be assigned
        // after it. It leaves dates and enum choices as they were, which is why the lines below
        // restore their defaults by hand.
        ClearEditForm();
        EditEmployeeNumber = nextNumber;
        EditDateOfJoining = DateTime.Today;
        EditDateOfBirth = DateTime.Today.AddYears(-25);
        EditEmploymentStatus = EmploymentStatus.Active;
        EditEmploymentType = EmploymentType.Permanent;
        EditPaymentMethod = PaymentMethod.BankTransfer;
        EditPayFrequency = PayFrequency.Monthly;
        EditPayRateType = PayRateType.Monthly;
        EditTaxResidency = TaxResidency.Resident;
        EditGender = Gender.Male;
        EditMaritalStatus = MaritalStatus.Single;
        EditDisabilityStatus = DisabilityStatus.None;
    }

    /// <summary>
    /// Fetches the selected employee again by id rather than using the list instance, and opens the
    /// form only if a record comes back; with no selection or no record nothing changes.
    /// </summary>
    [RelayCommand]
    private async Task EditEmployee()
    {
        if (SelectedEmployee == null) return;

        var emp = await _employeeService.GetEmployeeAsync(SelectedEmployee.Id);
        if (emp == null) return;

        IsNewEmployee = false;
        IsEditing = true;
        ValidationMessage = string.Empty;
        PopulateEditForm(emp);
    }

    /// <summary>
    /// Collects every failed rule instead of stopping at the first one. It returns them joined by
    /// newlines, or null when the form is valid, and SaveEmployee stops on any non-null result.
    /// </summary>
    private string? ValidateEmployee()
    {
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(EditFirstName))
            errors.Add("First Name is required.");

        if (string.IsNullOrWhiteSpace(EditLastName))
            errors.Add("Last Name is required.");

        if (string.IsNullOrWhiteSpace(EditNationalId))
            errors.Add("National ID is required.");

        if (string.IsNullOrWhiteSpace(EditKRAPin))
            errors.Add("KRA PIN is required.");

        if (EditDepartmentId <= 0)
            errors.Add("Department is required.");

        if (EditDesignationId <= 0)
            errors.Add("Designation is required.");

        // The required pay figure follows the rate type. Monthly needs a positive basic salary,
        // Daily a positive daily rate and Hourly a positive hourly rate. For example, Daily with
        // salary 0 and daily rate 500 passes, while Monthly with salary 0 fails.
        if (EditBasicSalary <= 0 && EditPayRateType == PayRateType.Monthly)
            errors.Add("Basic Salary must be greater than zero.");

        if (EditPayRateType == PayRateType.Daily && EditDailyRate <= 0)
            errors.Add("Daily Rate must be greater than zero for daily-rate employees.");

        if (EditPayRateType == PayRateType.Hourly && EditHourlyRate <= 0)
            errors.Add("Hourly Rate must be greater than zero for hourly-rate employees.");

        // The birth date must be on or before the date 16 years ago today, so someone turning 16
        // today is accepted.
        if (EditDateOfBirth > DateTime.Today.AddYears(-16))
            errors.Add("Employee must be at least 16 years old.");

        // A join date 30 days ahead is accepted and 31 days ahead is rejected; past join dates
        // have no limit.
        if (EditDateOfJoining > DateTime.Today.AddDays(30))
            errors.Add("Join date cannot be more than 30 days in the future.");

        // Only bank transfer requires an account number, and the other bank fields are not checked
        // for any payment method.
        if (EditPaymentMethod == PaymentMethod.BankTransfer && string.IsNullOrWhiteSpace(EditBankAccountNumber))
            errors.Add("Bank account number is required for bank transfer payments.");

        if (EditHasHELBLoan && EditHELBDeduction <= 0)
            errors.Add("HELB deduction amount is required when HELB loan is enabled.");

        return errors.Count > 0 ? string.Join("\n", errors) : null;
    }

    /// <summary>
    /// Validates the form, then creates or updates through the employee service and logs the
    /// action. Any exception from mapping, saving, auditing or reloading is caught and shown.
    /// IsEditing is reset only after all of them succeed, so a failure leaves the form open with
    /// the user's input.
    /// </summary>
    [RelayCommand]
    private async Task SaveEmployee()
    {
        var validationError = ValidateEmployee();
        if (validationError != null)
        {
            ValidationMessage = validationError;
            System.Windows.MessageBox.Show(
                validationError,
                "Validation Errors",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        try
        {
            Employee employee;

            if (IsNewEmployee)
            {
                // CompanyId is set only here from the delegate; MapFormToEmployee never touches
                // it, so an update keeps the stored company.
                employee = new Employee { CompanyId = _getCompanyId() };
                employee.CreatedBy = _companyIdHolder.CurrentUserName;
                MapFormToEmployee(employee);

                // Create allowances
                foreach (var row in EditAllowances)
                {
                    // Every form row becomes a new child entity here whatever its Id, since a new
                    // employee has no saved rows to match.
                    employee.Allowances.Add(new EmployeeAllowance
                    {
                        AllowanceType = row.AllowanceType,
                        Name = row.Name,
                        Amount = row.Amount,
                        IsTaxable = row.IsTaxable,
                        IsRecurring = row.IsRecurring,
                        IsAutoCalculated = row.IsAutoCalculated,
                        CalculationPercentage = row.CalculationPercentage,
                        CreatedBy = _companyIdHolder.CurrentUserName
                    });
                }

                // Create deductions
                foreach (var row in EditDeductions)
                {
                    employee.Deductions.Add(new EmployeeDeduction
                    {
                        DeductionType = row.DeductionType,
                        Name = row.Name,
                        Amount = row.Amount,
                        IsPercentage = row.IsPercentage,
                        IsRecurring = row.IsRecurring,
                        CreatedBy = _companyIdHolder.CurrentUserName
                    });
                }

                // The audit entry below reads employee.Id after this call, so it carries whatever
                // id the save left on the entity.
                await _employeeService.CreateEmployeeAsync(employee);

                await _auditService.LogAsync(
                    _companyIdHolder.CurrentUserName, AuditAction.Create, "Employee", employee.Id,
                    $"Created employee '{employee.EmployeeNumber} - {employee.FirstName} {employee.LastName}'.");
            }
            else if (SelectedEmployee != null)
            {
                // Reloads the entity from the service instead of editing the list instance; if
                // none comes back, this branch writes nothing and logs nothing.
                employee = await _employeeService.GetEmployeeAsync(SelectedEmployee.Id);
                if (employee != null)
                {
                    MapFormToEmployee(employee);
                    employee.UpdatedBy = _companyIdHolder.CurrentUserName;

                    // Sync allowances: deactivate removed, update existing, add new
                    var existingAllowances = employee.Allowances.ToList();
                    // These are the ids of rows that came from saved allowances. Example: saved
                    // ids are 5 and 7 and the form rows have ids 5 and 0. Then 7 is deactivated, 5
                    // is overwritten from its row, and the row with Id 0 is added.
                    var editAllowanceIds = EditAllowances.Where(r => r.Id > 0).Select(r => r.Id).ToHashSet();

                    // Mark removed allowances as inactive
                    foreach (var a in existingAllowances.Where(a => !editAllowanceIds.Contains(a.Id)))
                    {
                        // Removed allowances are deactivated rather than deleted, and
                        // PopulateEditForm hides inactive ones the next time the form opens.
                        a.IsActive = false;
                        a.UpdatedAt = DateTime.Now;
                    }

                    // Update existing or add new
                    foreach (var row in EditAllowances)
                    {
                        if (row.Id > 0)
                        {
                            // The lookup runs on the snapshot taken before any rows were added, so
                            // only previously saved allowances can match; a positive id with no
                            // match updates nothing.
                            var existing = existingAllowances.FirstOrDefault(a => a.Id == row.Id);
                            if (existing != null)
                            {
                                existing.AllowanceType = row.AllowanceType;
                                existing.Name = row.Name;
                                existing.Amount = row.Amount;
                                existing.IsTaxable = row.IsTaxable;
                                existing.IsRecurring = row.IsRecurring;
                                existing.IsAutoCalculated = row.IsAutoCalculated;
                                existing.CalculationPercentage = row.CalculationPercentage;
                                existing.UpdatedAt = DateTime.Now;
                            }
                        }
                        else
                        {
                            employee.Allowances.Add(new EmployeeAllowance
                            {
                                AllowanceType = row.AllowanceType,
                                Name = row.Name,
                                Amount = row.Amount,
                                IsTaxable = row.IsTaxable,
                                IsRecurring = row.IsRecurring,
                                IsAutoCalculated = row.IsAutoCalculated,
                                CalculationPercentage = row.CalculationPercentage,
                                CreatedBy = _companyIdHolder.CurrentUserName
                            });
                        }
                    }

                    // Sync deductions: deactivate removed, update existing, add new
                    var existingDeductions = employee.Deductions.ToList();
                    // The same three-way sync as for allowances. Stored deductions whose ids
                    // appear in the form stay and are overwritten, unmatched ones are deactivated,
                    // and rows with Id 0 are added.
                    var editDeductionIds = EditDeductions.Where(r => r.Id > 0).Select(r => r.Id).ToHashSet();

                    foreach (var d in existingDeductions.Where(d => !editDeductionIds.Contains(d.Id)))
                    {
                        d.IsActive = false;
                        d.UpdatedAt = DateTime.Now;
                    }

                    foreach (var row in EditDeductions)
                    {
                        if (row.Id > 0)
                        {
                            var existing = existingDeductions.FirstOrDefault(d => d.Id == row.Id);
                            if (existing != null)
                            {
                                existing.DeductionType = row.DeductionType;
                                existing.Name = row.Name;
                                existing.Amount = row.Amount;
                                existing.IsPercentage = row.IsPercentage;
                                existing.IsRecurring = row.IsRecurring;
                                existing.UpdatedAt = DateTime.Now;
                            }
                        }
                        else
                        {
                            employee.Deductions.Add(new EmployeeDeduction
                            {
                                DeductionType = row.DeductionType,
                                Name = row.Name,
                                Amount = row.Amount,
                                IsPercentage = row.IsPercentage,
                                IsRecurring = row.IsRecurring,
                                CreatedBy = _companyIdHolder.CurrentUserName
                            });
                        }
                    }

                    // The entity goes to the service carrying its field changes plus the modified,
                    // deactivated and new child rows in its collections.
                    await _employeeService.UpdateEmployeeAsync(employee);

                    await _auditService.LogAsync(
                        _companyIdHolder.CurrentUserName, AuditAction.Update, "Employee", employee.Id,
                        $"Updated employee '{employee.EmployeeNumber} - {employee.FirstName} {employee.LastName}'.");
                }
            }

            // Reached after either branch; the reload shows the saved values and clears the change
            // tracker.
            IsEditing = false;
            ValidationMessage = string.Empty;
            await Load();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                $"Error saving employee: {ex.Message}",
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Only hides the form. The Edit fields keep their values until NewEmployee clears them or
    /// EditEmployee overwrites them.
    /// </summary>
    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        IsNewEmployee = false;
        ValidationMessage = string.Empty;
    }

    /// <summary>
    /// Asks for confirmation, then deactivates through the service, logs an Update entry with the
    /// selected employee's number and name, and reloads the list.
    /// </summary>
    [RelayCommand]
    private async Task DeactivateEmployee()
    {
        if (SelectedEmployee == null) return;

        var result = System.Windows.MessageBox.Show(
            $"Are you sure you want to deactivate {SelectedEmployee.FirstName} {SelectedEmployee.LastName}?",
            "Confirm Deactivation",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result == MessageBoxResult.Yes)
        {
            await _employeeService.DeactivateEmployeeAsync(SelectedEmployee.Id);
            await _auditService.LogAsync(
                _companyIdHolder.CurrentUserName, AuditAction.Update, "Employee", SelectedEmployee.Id,
                $"Deactivated employee '{SelectedEmployee.EmployeeNumber} - {SelectedEmployee.FirstName} {SelectedEmployee.LastName}'.");
            await Load();
        }
    }

    /// <summary>
    /// Follows the same flow as deactivation, except that an InvalidOperationException from the
    /// service is shown and stops the command before the audit entry and reload; other exception
    /// types pass on to the caller.
    /// </summary>
    [RelayCommand]
    private async Task ReactivateEmployee()
    {
        if (SelectedEmployee == null) return;

        var result = System.Windows.MessageBox.Show(
            $"Are you sure you want to reactivate {SelectedEmployee.FirstName} {SelectedEmployee.LastName}?",
            "Confirm Reactivation",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
        {
            try { await _employeeService.ReactivateEmployeeAsync(SelectedEmployee.Id); }
            catch (InvalidOperationException ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            await _auditService.LogAsync(
                _companyIdHolder.CurrentUserName, AuditAction.Update, "Employee", SelectedEmployee.Id,
                $"Reactivated employee '{SelectedEmployee.EmployeeNumber} - {SelectedEmployee.FirstName} {SelectedEmployee.LastName}'.");
            await Load();
        }
    }

    [RelayCommand]
    private async Task ExportEmployees()
    {
        // The suggested file name carries the current date in yyyyMMdd form, and the filter lists
        // .csv first. Cancelling the dialog skips the whole export.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CSV Files|*.csv|All Files|*.*",
            FileName = $"Employees_{DateTime.Now:yyyyMMdd}"
        };

        if (dialog.ShowDialog() == true)
        {
            var csv = new System.Text.StringBuilder();
            // This header order must match the field order of each row built below, 23 columns in
            // both.
            csv.AppendLine("Employee Number,First Name,Middle Name,Last Name,National ID,KRA PIN,NSSF,SHIF,Department,Designation,Date of Joining,Employment Type,Status,Basic Salary,Housing Allowance,Transport Allowance,Medical Allowance,Other Allowances,Payment Method,Bank Name,Account Number,Phone,Email");

            // A double quote inside a text field is doubled, so it does not end the quoted field.
            static string Esc(string? s) => s?.Replace("\"", "\"\"") ?? "";
            foreach (var emp in Employees)
            {
                // Text fields are quoted and escaped, and a null value or a missing department or
                // designation becomes an empty field. The join date is written as dd/MM/yyyy.
                // Amounts are unquoted, with unset allowances written as 0.
                csv.AppendLine(
                    $"\"{Esc(emp.EmployeeNumber)}\",\"{Esc(emp.FirstName)}\",\"{Esc(emp.MiddleName)}\",\"{Esc(emp.LastName)}\"," +
                    $"\"{Esc(emp.NationalId)}\",\"{Esc(emp.KRAPin)}\",\"{Esc(emp.NSSFNumber)}\",\"{Esc(emp.SHIFNumber)}\"," +
                    $"\"{Esc(emp.Department?.Name)}\",\"{Esc(emp.Designation?.Title)}\"," +
                    $"\"{emp.DateOfJoining:dd/MM/yyyy}\",\"{emp.EmploymentType}\",\"{emp.EmploymentStatus}\"," +
                    $"{emp.BasicSalary},{emp.HousingAllowance ?? 0},{emp.TransportAllowance ?? 0},{emp.MedicalAllowance ?? 0},{emp.OtherAllowances ?? 0}," +
                    $"\"{emp.PaymentMethod}\",\"{Esc(emp.BankName)}\",\"{Esc(emp.BankAccountNumber)}\",\"{Esc(emp.Phone)}\",\"{Esc(emp.Email)}\"");
            }

            // The whole file is built in memory and written in one call, replacing any existing
            // file at that path; a failure skips the audit entry and the success message.
            try { await System.IO.File.WriteAllTextAsync(dialog.FileName, csv.ToString()); }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error exporting employees: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Logged with no entity id, since one export covers every listed employee.
            await _auditService.LogAsync(
                _companyIdHolder.CurrentUserName, AuditAction.Export, "Employee", null,
                description: $"Exported {Employees.Count} employees to CSV.");

            System.Windows.MessageBox.Show(
                $"Exported {Employees.Count} employees successfully.",
                "Export", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Copies an employee into the form, turning null optional text into empty strings and null
    /// amounts into 0, except default hours per day, which shows 8. Only active allowances and
    /// deductions become rows, each keeping its saved id so SaveEmployee can match it later.
    /// </summary>
    private void PopulateEditForm(Employee emp)
    {
        EditEmployeeNumber = emp.EmployeeNumber;
        EditFirstName = emp.FirstName;
        EditMiddleName = emp.MiddleName ?? "";
        EditLastName = emp.LastName;
        EditDateOfBirth = emp.DateOfBirth;
        EditGender = emp.Gender;
        EditMaritalStatus = emp.MaritalStatus;
        EditNationalId = emp.NationalId;
        EditKRAPin = emp.KRAPin;
        EditNSSFNumber = emp.NSSFNumber ?? "";
        EditSHIFNumber = emp.SHIFNumber ?? "";
        EditPhone = emp.Phone ?? "";
        EditEmail = emp.Email ?? "";
        EditAddress = emp.Address ?? "";
        EditDepartmentId = emp.DepartmentId;
        EditDesignationId = emp.DesignationId;
        EditDateOfJoining = emp.DateOfJoining;
        EditEmploymentType = emp.EmploymentType;
        EditEmploymentStatus = emp.EmploymentStatus;
        EditPaymentMethod = emp.PaymentMethod;
        EditPayFrequency = emp.PayFrequency;
        EditPayRateType = emp.PayRateType;
        EditTaxResidency = emp.TaxResidency;
        EditDisabilityStatus = emp.DisabilityStatus;
        EditBasicSalary = emp.BasicSalary;
        EditDailyRate = emp.DailyRate ?? 0;
        EditHourlyRate = emp.HourlyRate ?? 0;
        EditDefaultDaysPerWeek = emp.DefaultDaysPerWeek ?? 0;
        EditDefaultHoursPerDay = emp.DefaultHoursPerDay ?? 8;
        EditHousingAllowance = emp.HousingAllowance ?? 0;
        EditTransportAllowance = emp.TransportAllowance ?? 0;
        EditMedicalAllowance = emp.MedicalAllowance ?? 0;
        EditOtherAllowances = emp.OtherAllowances ?? 0;
        EditBankName = emp.BankName ?? "";
        EditBankBranch = emp.BankBranch ?? "";
        EditBankAccountNumber = emp.BankAccountNumber ?? "";
        EditBankCode = emp.BankCode ?? "";
        EditHasHELBLoan = emp.HasHELBLoan;
        EditHELBDeduction = emp.HELBMonthlyDeduction ?? 0;
        EditEmergencyContactName = emp.EmergencyContactName ?? "";
        EditEmergencyContactPhone = emp.EmergencyContactPhone ?? "";
        EditEmergencyContactRelation = emp.EmergencyContactRelation ?? "";

        EditAllowances.Clear();
        foreach (var a in emp.Allowances.Where(a => a.IsActive))
            EditAllowances.Add(new EmployeeAllowanceRow(a));
        SelectedAllowance = null;

        EditDeductions.Clear();
        foreach (var d in emp.Deductions.Where(d => d.IsActive))
            EditDeductions.Add(new EmployeeDeductionRow(d));
        SelectedDeduction = null;
    }

    /// <summary>
    /// Copies the form onto an entity without touching CompanyId, the audit fields or the child
    /// rows. A blank middle name is stored as null. Rates, days and hours of 0 or less are also
    /// stored as null, so a daily rate of 0 is saved as null while 350 stays 350; allowance amounts
    /// are stored as entered, including 0.
    /// </summary>
    private void MapFormToEmployee(Employee emp)
    {
        emp.EmployeeNumber = EditEmployeeNumber!;
        emp.FirstName = EditFirstName!;
        emp.MiddleName = string.IsNullOrWhiteSpace(EditMiddleName) ? null : EditMiddleName;
        emp.LastName = EditLastName!;
        emp.DateOfBirth = EditDateOfBirth;
        emp.Gender = EditGender;
        emp.MaritalStatus = EditMaritalStatus;
        emp.NationalId = EditNationalId!;
        emp.KRAPin = EditKRAPin!;
        emp.NSSFNumber = EditNSSFNumber!;
        emp.SHIFNumber = EditSHIFNumber!;
        emp.Phone = EditPhone!;
        emp.Email = EditEmail!;
        emp.Address = EditAddress!;
        emp.DepartmentId = EditDepartmentId;
        emp.DesignationId = EditDesignationId;
        emp.DateOfJoining = EditDateOfJoining;
        emp.EmploymentType = EditEmploymentType;
        emp.EmploymentStatus = EditEmploymentStatus;
        emp.PaymentMethod = EditPaymentMethod;
        emp.PayFrequency = EditPayFrequency;
        emp.PayRateType = EditPayRateType;
        emp.TaxResidency = EditTaxResidency;
        emp.DisabilityStatus = EditDisabilityStatus;
        emp.BasicSalary = EditBasicSalary;
        emp.DailyRate = EditDailyRate > 0 ? EditDailyRate : null;
        emp.HourlyRate = EditHourlyRate > 0 ? EditHourlyRate : null;
        emp.DefaultDaysPerWeek = EditDefaultDaysPerWeek > 0 ? EditDefaultDaysPerWeek : null;
        emp.DefaultHoursPerDay = EditDefaultHoursPerDay > 0 ? EditDefaultHoursPerDay : null;
        emp.HousingAllowance = EditHousingAllowance;
        emp.TransportAllowance = EditTransportAllowance;
        emp.MedicalAllowance = EditMedicalAllowance;
        emp.OtherAllowances = EditOtherAllowances;
        emp.BankName = EditBankName!;
        emp.BankBranch = EditBankBranch!;
        emp.BankAccountNumber = EditBankAccountNumber!;
        emp.BankCode = EditBankCode!;
        emp.HasHELBLoan = EditHasHELBLoan;
        // With the loan flag off, the monthly deduction is set to null even if an amount was
        // typed.
        emp.HELBMonthlyDeduction = EditHasHELBLoan ? EditHELBDeduction : null;
        emp.EmergencyContactName = EditEmergencyContactName!;
        emp.EmergencyContactPhone = EditEmergencyContactPhone!;
        emp.EmergencyContactRelation = EditEmergencyContactRelation!;
    }

    /// <summary>
    /// Resets text to empty strings, amounts to zero, and the department and designation ids to 0,
    /// so validation flags them until they are chosen. Dates and enum selections are left as they
    /// were.
    /// </summary>
    private void ClearEditForm()
    {
        EditEmployeeNumber = "";
        EditFirstName = "";
        EditMiddleName = "";
        EditLastName = "";
        EditNationalId = "";
        EditKRAPin = "";
        EditNSSFNumber = "";
        EditSHIFNumber = "";
        EditPhone = "";
        EditEmail = "";
        EditAddress = "";
        EditBasicSalary = 0;
        EditDailyRate = 0;
        EditHourlyRate = 0;
        EditDefaultDaysPerWeek = 0;
        EditDefaultHoursPerDay = 0;
        EditHousingAllowance = 0;
        EditTransportAllowance = 0;
        EditMedicalAllowance = 0;
        EditOtherAllowances = 0;
        EditBankName = "";
        EditBankBranch = "";
        EditBankAccountNumber = "";
        EditBankCode = "";
        EditHasHELBLoan = false;
        EditHELBDeduction = 0;
        EditEmergencyContactName = "";
        EditEmergencyContactPhone = "";
        EditEmergencyContactRelation = "";
        EditDepartmentId = 0;
        EditDesignationId = 0;
        EditAllowances.Clear();
        EditDeductions.Clear();
        SelectedAllowance = null;
        SelectedDeduction = null;
    }

    /// <summary>
    /// Adds a row with Id 0, which SaveEmployee inserts as a new allowance; it starts as type
    /// Other, taxable and recurring.
    /// </summary>
    [RelayCommand]
    private void AddAllowance()
    {
        EditAllowances.Add(new EmployeeAllowanceRow { AllowanceType = AllowanceType.Other, IsTaxable = true, IsRecurring = true });
    }

    /// <summary>
    /// Adds a preset row marked auto-calculated with the percentage shown and no amount set here;
    /// like any row with Id 0, it is inserted on save.
    /// </summary>
    [RelayCommand]
    private void AddLeaveAllowance()
    {
        EditAllowances.Add(new EmployeeAllowanceRow
        {
            AllowanceType = AllowanceType.Leave,
            Name = "Leave Allowance",
            IsTaxable = true,
            IsRecurring = true,
            IsAutoCalculated = true,
            CalculationPercentage = 8.33m
        });
    }

    /// <summary>
    /// Removal only changes the form. A saved allowance is deactivated when the form is saved, and
    /// cancelling leaves it as it was.
    /// </summary>
    [RelayCommand]
    private void RemoveAllowance()
    {
        if (SelectedAllowance != null)
        {
            EditAllowances.Remove(SelectedAllowance);
            SelectedAllowance = null;
        }
    }

    /// <summary>
    /// New deduction rows start with Id 0, typed Other and recurring, and are inserted on save.
    /// </summary>
    [RelayCommand]
    private void AddDeduction()
    {
        EditDeductions.Add(new EmployeeDeductionRow { DeductionType = DeductionType.Other, IsRecurring = true });
    }

    /// <summary>
    /// As with allowances, a removed saved deduction is deactivated only when the form is saved.
    /// </summary>
    [RelayCommand]
    private void RemoveDeduction()
    {
        if (SelectedDeduction != null)
        {
            EditDeductions.Remove(SelectedDeduction);
            SelectedDeduction = null;
        }
    }
}
