/*
 * Backs a payroll setup screen. It loads company details, departments, designations, banks, dated
 * statutory rate versions and custom rates into bindable properties and collections, and writes
 * edits back through the EF Core context or the statutory rate service. Load is the hub: every
 * add, delete and save command that changes stored data awaits it afterwards, and it clears the
 * change tracker, refills every collection and reselects the rate version in effect now. Choosing
 * a version in a dropdown fires an On...Changed hook that copies that entity's values into flat
 * edit properties, and the save commands copy those properties back onto the same entity before
 * persisting it. The data file commands change where the database lives by updating saved app
 * settings and offering a restart.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Infrastructure.Data;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace GalriNex.UI.ViewModels;

public partial class SetupViewModel : ObservableObject
{
    /// <summary>
    /// Used directly for company, department, designation and bank data. Load clears its change
    /// tracker, so the entities bound on screen are refilled from fresh query results on every
    /// reload.
    /// </summary>
    private readonly PayrollDbContext _context;
    /// <summary>
    /// Called every time a company Id is needed rather than cached once. The value it returns at
    /// call time decides which company Load reads and which company a new department is attached
    /// to.
    /// </summary>
    private readonly Func<int> _getCompanyId;
    private readonly IStatutoryRateService _rateService;
    /// <summary>
    /// Receives the Id of a company that SaveCompany creates during first-time setup.
    /// </summary>
    private readonly CompanyIdHolder _companyIdHolder;

    /// <summary>
    /// Each [ObservableProperty] field makes the toolkit generate a public property that raises
    /// change notifications, such as CompanyName from _companyName. It also generates partial
    /// On...Changed hooks, like the ones implemented below. IsLoading stays true for as long as
    /// Load runs.
    /// </summary>
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _selectedTab = "Company";
    /// <summary>
    /// Holds the company entity found by Load. It is null when no row matches the current Id, which
    /// SaveCompany treats as first-time setup.
    /// </summary>
    [ObservableProperty] private Company? _company;

    // Company
    [ObservableProperty] private string _companyName = string.Empty;
    [ObservableProperty] private string _companyKRAPin = string.Empty;
    [ObservableProperty] private string _companyNSSF = string.Empty;
    [ObservableProperty] private string _companySHIF = string.Empty;
    [ObservableProperty] private string _companyAddress = string.Empty;
    [ObservableProperty] private string _companyPhone = string.Empty;
    [ObservableProperty] private string _companyEmail = string.Empty;
    /// <summary>
    /// These defaults only show when no company is loaded, because Load overwrites them from the
    /// entity otherwise.
    /// </summary>
    [ObservableProperty] private int _companyPayDay = 25;
    [ObservableProperty] private decimal _companyWorkDaysPerWeek = 5m;
    /// <summary>
    /// Filled by Load with the current company's departments only, ordered by name.
    /// </summary>
    public ObservableCollection<Department> Departments { get; } = new();
    [ObservableProperty] private string _newDepartmentName = string.Empty;
    [ObservableProperty] private string _newDepartmentCode = string.Empty;
    [ObservableProperty] private Department? _selectedDepartment;

    // Designations
    public ObservableCollection<Designation> Designations { get; } = new();
    [ObservableProperty] private string _newDesignationTitle = string.Empty;
    [ObservableProperty] private string _newDesignationCode = string.Empty;
    [ObservableProperty] private Designation? _selectedDesignation;

    // Banks
    public ObservableCollection<Bank> Banks { get; } = new();
    [ObservableProperty] private string _newBankName = string.Empty;
    [ObservableProperty] private string _newBankCode = string.Empty;
    [ObservableProperty] private string _newBankSwiftCode = string.Empty;
    [ObservableProperty] private Bank? _selectedBank;

    // Data File Location
    [ObservableProperty] private string _dataFilePath = string.Empty;

    // Statutory Settings (Simple form for current settings)
    [ObservableProperty] private StatutorySettings? _currentSettings;
    /// <summary>
    /// These edit fields mirror CurrentSettings. OnSelectedSettingsChanged copies values into them
    /// and SaveStatutoryRates copies them back, so edits stay off the entity until the user saves.
    /// </summary>
    [ObservableProperty] private decimal _personalRelief;
    [ObservableProperty] private decimal _insuranceReliefRate;
    [ObservableProperty] private decimal _insuranceReliefMax;
    [ObservableProperty] private decimal _disabilityExemptionLimit;
    [ObservableProperty] private decimal _housingLevyRate;
    [ObservableProperty] private decimal _housingLevyEmployerRate;
    [ObservableProperty] private decimal _maxPensionContribution;

    // NSSF Rates (Simple form for current rates)
    [ObservableProperty] private NSSFRate? _currentNSSFRate;
    [ObservableProperty] private decimal _nssfTierILimit;
    [ObservableProperty] private decimal _nssfTierIILimit;
    [ObservableProperty] private decimal _nssfEmployeeRateTierI;
    [ObservableProperty] private decimal _nssfEmployerRateTierI;

    // SHIF Rates (Simple form for current rates)
    [ObservableProperty] private SHIFRate? _currentSHIFRate;
    [ObservableProperty] private decimal _shifEmployeeRate;
    [ObservableProperty] private decimal _shifEmployerRate;

    // Tax Table (Simple form for current table)
    [ObservableProperty] private TaxTable? _currentTaxTable;

    // Rate dropdown selections
    [ObservableProperty] private StatutorySettings? _selectedSettings;
    [ObservableProperty] private NSSFRate? _selectedNSSFRate;
    [ObservableProperty] private SHIFRate? _selectedSHIFRate;
    [ObservableProperty] private TaxTable? _selectedTaxTable;

    // Effective dates
    [ObservableProperty] private DateTime _settingsEffectiveFrom = DateTime.Today;
    [ObservableProperty] private DateTime _nssfEffectiveFrom = DateTime.Today;
    [ObservableProperty] private DateTime _shifEffectiveFrom = DateTime.Today;
    [ObservableProperty] private DateTime _taxTableEffectiveFrom = DateTime.Today;
    [ObservableProperty] private string _taxTableDescription = string.Empty;
    [ObservableProperty] private int _taxTableYear = DateTime.Today.Year;

    /// <summary>
    /// Every stored version of each rate type, as returned by the rate service. They feed the
    /// dropdowns, and their counts guard the delete commands against removing the last version.
    /// </summary>
    public ObservableCollection<StatutorySettings> AllSettings { get; } = new();
    public ObservableCollection<NSSFRate> AllNSSFRates { get; } = new();
    public ObservableCollection<SHIFRate> AllSHIFRates { get; } = new();
    public ObservableCollection<TaxTable> AllTaxTables { get; } = new();

    // Tax bands
    public ObservableCollection<TaxBandRow> TaxBands { get; } = new();
    /// <summary>
    /// TaxBands holds editable row wrappers, not the TaxBand entities. SaveStatutoryRates turns the
    /// rows back into new TaxBand objects.
    /// </summary>
    [ObservableProperty] private TaxBandRow? _selectedTaxBand;

    // Custom Statutory Rates
    public ObservableCollection<CustomStatutoryRate> AllCustomRates { get; } = new();
    [ObservableProperty] private CustomStatutoryRate? _selectedCustomRate;
    [ObservableProperty] private string _customRateName = string.Empty;
    [ObservableProperty] private string _customRateCode = string.Empty;
    [ObservableProperty] private string _customRateDescription = string.Empty;
    /// <summary>
    /// Stores the numeric value of CustomRateCalculationType. SaveCustomRate casts it back to the
    /// enum, and clearing the selection resets it to 0.
    /// </summary>
    [ObservableProperty] private int _customRateCalcType = 0;
    [ObservableProperty] private decimal _customRateEmployeeRate;
    [ObservableProperty] private decimal _customRateEmployerRate;
    [ObservableProperty] private decimal _customRateMaxEmployee;
    [ObservableProperty] private decimal _customRateMaxEmployer;
    [ObservableProperty] private bool _customRateIsPreTax;
    [ObservableProperty] private DateTime _customRateEffectiveFrom = DateTime.Today;

    public SetupViewModel(PayrollDbContext context, Func<int> getCompanyId, IStatutoryRateService rateService, CompanyIdHolder companyIdHolder)
    {
        _context = context;
        _getCompanyId = getCompanyId;
        _rateService = rateService;
        _companyIdHolder = companyIdHolder;
        // Load never changes DataFilePath; only the data file commands update it after
        // construction.
        DataFilePath = App.DbPath;
    }

    /// <summary>
    /// CurrentSettings becomes the very object chosen in the dropdown, so SaveStatutoryRates later
    /// writes the edited values back onto that same instance.
    /// </summary>
    partial void OnSelectedSettingsChanged(StatutorySettings? oldValue, StatutorySettings? newValue)
    {
        // A null selection returns early, so CurrentSettings and the edit fields keep the previous
        // version's values instead of clearing.
        if (newValue is not { } s) return;
        CurrentSettings = s;
        PersonalRelief = s.PersonalRelief;
        InsuranceReliefRate = s.InsuranceReliefRate;
        InsuranceReliefMax = s.InsuranceReliefMax;
        DisabilityExemptionLimit = s.DisabilityExemptionLimit;
        HousingLevyRate = s.HousingLevyRate;
        HousingLevyEmployerRate = s.HousingLevyEmployerRate;
        MaxPensionContribution = s.MaxPensionContribution;
        SettingsEffectiveFrom = s.EffectiveFrom;
    }

    partial void OnSelectedNSSFRateChanged(NSSFRate? oldValue, NSSFRate? newValue)
    {
        if (newValue is not { } r) return;
        CurrentNSSFRate = r;
        NssfTierILimit = r.TierILimit;
        NssfTierIILimit = r.TierIILimit;
        NssfEmployeeRateTierI = r.EmployeeRateTierI;
        NssfEmployerRateTierI = r.EmployerRateTierI;
        NssfEffectiveFrom = r.EffectiveFrom;
    }

    /// <summary>
    /// As with the other rate types, a null selection leaves the previous SHIF values and
    /// CurrentSHIFRate untouched.
    /// </summary>
    partial void OnSelectedSHIFRateChanged(SHIFRate? oldValue, SHIFRate? newValue)
    {
        if (newValue is not { } r) return;
        CurrentSHIFRate = r;
        ShifEmployeeRate = r.EmployeeRate;
        ShifEmployerRate = r.EmployerRate;
        ShifEffectiveFrom = r.EffectiveFrom;
    }

    partial void OnSelectedTaxTableChanged(TaxTable? oldValue, TaxTable? newValue)
    {
        if (newValue is not { } t) return;
        CurrentTaxTable = t;
        TaxTableEffectiveFrom = t.EffectiveFrom;
        TaxTableDescription = t.Description;
        TaxTableYear = t.Year;
        // Rows are rebuilt in LowerLimit order. For example, bands stored with lower limits 24001
        // and 0 appear as 0 then 24001, so the last row is the top band that AddTaxBand builds on.
        TaxBands.Clear();
        foreach (var b in t.TaxBands.OrderBy(b => b.LowerLimit))
            TaxBands.Add(new TaxBandRow(b));
    }

    /// <summary>
    /// Refreshes the whole screen. IsLoading is reset in the finally block, so it clears even when
    /// a query throws; the exception itself still reaches the caller.
    /// </summary>
    [RelayCommand]
    private async Task Load()
    {
        IsLoading = true;
        try
        {
            // Detaches every entity loaded earlier. FindAsync and the queries below then read
            // current database rows, instead of FindAsync handing back an instance the context is
            // already tracking without querying.
            _context.ChangeTracker.Clear();
            var companyId = _getCompanyId();
            Company = await _context.Companies.FindAsync(companyId);
            // When no company matches, the company fields keep whatever they held, such as the
            // defaults on first run.
            if (Company is not null)
            {
                CompanyName = Company.Name;
                CompanyKRAPin = Company.KRAPin;
                CompanyNSSF = Company.NSSFNumber ?? "";
                CompanySHIF = Company.SHIFNumber ?? "";
                CompanyAddress = Company.Address ?? "";
                CompanyPhone = Company.Phone ?? "";
                CompanyEmail = Company.Email ?? "";
                CompanyPayDay = Company.PayDay;
                CompanyWorkDaysPerWeek = Company.WorkDaysPerWeek;
            }

            // Only departments are filtered by company. The designation and bank queries below are
            // not filtered by company.
            var deps = await _context.Departments.Where(d => d.CompanyId == companyId).OrderBy(d => d.Name).ToListAsync();
            Departments.Clear();
            foreach (var d in deps) Departments.Add(d);

            // Only active designations are listed, ordered by GradeLevel rather than by title.
            var designations = await _context.Designations.Where(d => d.IsActive).OrderBy(d => d.GradeLevel).ToListAsync();
            Designations.Clear();
            foreach (var d in designations) Designations.Add(d);

            var banksList = await _context.Banks.OrderBy(b => b.Name).ToListAsync();
            Banks.Clear();
            foreach (var b in banksList) Banks.Add(b);

            // Load all versions
            var allSettings = (await _rateService.GetAllSettingsAsync()).ToList();
            // Each collection is cleared and refilled in place rather than replaced. The
            // properties are get-only, so bindings keep pointing at the same instances.
            AllSettings.Clear();
            foreach (var s in allSettings) AllSettings.Add(s);

            var allNssf = (await _rateService.GetAllNSSFRatesAsync()).ToList();
            AllNSSFRates.Clear();
            foreach (var r in allNssf) AllNSSFRates.Add(r);

            var allShif = (await _rateService.GetAllSHIFRatesAsync()).ToList();
            AllSHIFRates.Clear();
            foreach (var r in allShif) AllSHIFRates.Add(r);

            var allTax = (await _rateService.GetAllTaxTablesAsync()).ToList();
            AllTaxTables.Clear();
            foreach (var t in allTax) AllTaxTables.Add(t);

            // Load custom rates
            var rates = (await _rateService.GetAllCustomRatesAsync()).ToList();
            AllCustomRates.Clear();
            foreach (var r in rates) AllCustomRates.Add(r);

            // Select the version in effect now, otherwise the first one
            var now = DateTime.Now;
            // Picks the first version, in the service's order, whose range covers now; a null
            // EffectiveTo means open-ended. With one version running from day 1 to day 10 and
            // another from day 11 with no end, on day 12 the second is chosen. If none covers now,
            // the first version is used instead, and an empty list gives null, which the hook
            // ignores.
            SelectedSettings = allSettings.FirstOrDefault(s => s.EffectiveFrom <= now && (s.EffectiveTo == null || s.EffectiveTo >= now)) ?? allSettings.FirstOrDefault();
            SelectedNSSFRate = allNssf.FirstOrDefault(r => r.EffectiveFrom <= now && (r.EffectiveTo == null || r.EffectiveTo >= now)) ?? allNssf.FirstOrDefault();
            SelectedSHIFRate = allShif.FirstOrDefault(r => r.EffectiveFrom <= now && (r.EffectiveTo == null || r.EffectiveTo >= now)) ?? allShif.FirstOrDefault();
            SelectedTaxTable = allTax.FirstOrDefault(t => t.EffectiveFrom <= now && (t.EffectiveTo == null || t.EffectiveTo >= now)) ?? allTax.FirstOrDefault();
            // Custom rates get no date check; the first one returned is selected. An empty list
            // sets null, which clears the custom rate fields.
            SelectedCustomRate = rates.FirstOrDefault();
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task SaveCompany()
    {
        // Name and KRA PIN are the only required fields. The other fields are saved as entered,
        // including empty strings.
        if (string.IsNullOrWhiteSpace(CompanyName)) { MessageBox.Show("Company name is required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (string.IsNullOrWhiteSpace(CompanyKRAPin)) { MessageBox.Show("KRA PIN is required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        // Company is null when Load found no row for the current Id, or when Load has not run yet.
        if (Company is null)
        {
            // First-time setup — create the company
            var newCompany = new Company { Name = CompanyName, KRAPin = CompanyKRAPin, NSSFNumber = CompanyNSSF, SHIFNumber = CompanySHIF, Address = CompanyAddress, Phone = CompanyPhone, Email = CompanyEmail, PayDay = CompanyPayDay, WorkDaysPerWeek = CompanyWorkDaysPerWeek, CreatedBy = "System" };
            _context.Companies.Add(newCompany);
            await _context.SaveChangesAsync();
            Company = newCompany;
            // The Id is read after SaveChangesAsync, so any key generated on insert is already on
            // newCompany when it is stored in the shared holder.
            _companyIdHolder.CompanyId = newCompany.Id;
            MessageBox.Show($"Company '{CompanyName}' created successfully.\n\nYou can now add departments, designations and employees.", "Company Created", MessageBoxButton.OK, MessageBoxImage.Information);
            // Returns without calling Load, so the lists still show what they held before the
            // company was created.
            return;
        }

        // Company is the instance tracked since the last Load. Setting its properties and calling
        // SaveChangesAsync therefore issues an update rather than an insert.
        Company.Name = CompanyName; Company.KRAPin = CompanyKRAPin; Company.NSSFNumber = CompanyNSSF;
        Company.SHIFNumber = CompanySHIF; Company.Address = CompanyAddress; Company.Phone = CompanyPhone;
        Company.Email = CompanyEmail; Company.PayDay = CompanyPayDay; Company.WorkDaysPerWeek = CompanyWorkDaysPerWeek;
        Company.UpdatedAt = DateTime.Now;
        await _context.SaveChangesAsync();
        MessageBox.Show("Company details saved.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    [RelayCommand]
    private async Task AddDepartment()
    {
        // A blank name quietly does nothing; the code may be left empty.
        if (string.IsNullOrWhiteSpace(NewDepartmentName)) return;
        // The department is attached to whatever company Id the delegate reports at this moment.
        _context.Departments.Add(new Department { Name = NewDepartmentName, Code = NewDepartmentCode, CompanyId = _getCompanyId(), CreatedBy = "System" });
        await _context.SaveChangesAsync();
        // The chained assignment clears both input boxes.
        NewDepartmentName = NewDepartmentCode = "";
        await Load();
    }

    [RelayCommand]
    private async Task DeleteDepartment()
    {
        if (SelectedDepartment is null) return;
        // Refuses to delete a department that any employee still references. The check and the
        // removal are separate database round trips.
        var hasEmployees = await _context.Employees.AnyAsync(e => e.DepartmentId == SelectedDepartment.Id);
        if (hasEmployees) { MessageBox.Show("Cannot delete a department that has employees.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // SelectedDepartment came from Load's query on this same context, so it is tracked and
        // Remove marks it for deletion.
        _context.Departments.Remove(SelectedDepartment);
        await _context.SaveChangesAsync();
        await Load();
    }

    [RelayCommand]
    private async Task AddDesignation()
    {
        if (string.IsNullOrWhiteSpace(NewDesignationTitle)) return;
        // Designations are created without a company Id, which matches Load listing them across
        // all companies.
        _context.Designations.Add(new Designation { Title = NewDesignationTitle, Code = NewDesignationCode, CreatedBy = "System" });
        await _context.SaveChangesAsync();
        NewDesignationTitle = NewDesignationCode = "";
        await Load();
    }

    [RelayCommand]
    private async Task DeleteDesignation()
    {
        if (SelectedDesignation is null) return;
        var hasEmployees = await _context.Employees.AnyAsync(e => e.DesignationId == SelectedDesignation.Id);
        if (hasEmployees) { MessageBox.Show("Cannot delete a designation that has employees.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        _context.Designations.Remove(SelectedDesignation);
        await _context.SaveChangesAsync();
        await Load();
    }

    [RelayCommand]
    private async Task AddBank()
    {
        if (string.IsNullOrWhiteSpace(NewBankName)) return;
        // A blank SWIFT code is stored as null rather than as an empty string.
        _context.Banks.Add(new Bank { Name = NewBankName, Code = NewBankCode, SwiftCode = string.IsNullOrWhiteSpace(NewBankSwiftCode) ? null : NewBankSwiftCode, CreatedBy = "System" });
        await _context.SaveChangesAsync();
        NewBankName = NewBankCode = NewBankSwiftCode = "";
        await Load();
    }

    [RelayCommand]
    private async Task DeleteBank()
    {
        if (SelectedBank is null) return;
        // A bank that has any branch rows is refused, so its branches must be removed first.
        var hasBranches = await _context.BankBranches.AnyAsync(b => b.BankId == SelectedBank.Id);
        if (hasBranches) { MessageBox.Show("Cannot delete a bank that has branches. Remove branches first.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        _context.Banks.Remove(SelectedBank);
        await _context.SaveChangesAsync();
        await Load();
    }

    [RelayCommand]
    private void ChangeDataFileLocation()
    {
        // OverwritePrompt is off because picking an existing file is a valid choice: that file
        // then becomes the database as it is.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Choose Data File Location",
            FileName = "payroll.db",
            DefaultExt = ".db",
            Filter = "SQLite Database (*.db)|*.db",
            OverwritePrompt = false
        };
        // The dialog opens in the current file's folder, but only when that folder exists.
        var currentDir = Path.GetDirectoryName(DataFilePath);
        if (!string.IsNullOrEmpty(currentDir) && Directory.Exists(currentDir))
            dialog.InitialDirectory = currentDir;
        if (dialog.ShowDialog() != true) return;

        var chosenPath = dialog.FileName;
        // Choosing the current path again, in any letter case, changes nothing.
        if (string.Equals(chosenPath, DataFilePath, StringComparison.OrdinalIgnoreCase)) return;

        try
        {
            var dir = Path.GetDirectoryName(chosenPath)!;
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // The current database is copied only when it exists and the target does not. An
            // existing file at the target is therefore never overwritten and is used as the new
            // database instead.
            if (File.Exists(DataFilePath) && !File.Exists(chosenPath))
            {
                File.Copy(DataFilePath, chosenPath);
                // SQLite may keep write-ahead-log and shared-memory files beside the database
                // under -wal and -shm suffixes. Copying them too carries over changes not yet
                // merged into the main file.
                var currentWal = DataFilePath + "-wal";
                var currentShm = DataFilePath + "-shm";
                if (File.Exists(currentWal))
                    File.Copy(currentWal, chosenPath + "-wal", true);
                if (File.Exists(currentShm))
                    File.Copy(currentShm, chosenPath + "-shm", true);
            }

            // The path is stored before the restart prompt, so declining the restart still leaves
            // the new location saved for the next start.
            var settings = GalriNex.UI.AppSettings.Load();
            settings.DatabasePath = chosenPath;
            settings.Save();
            DataFilePath = chosenPath;

            var result = MessageBox.Show(
                $"Data file location changed to:\n{chosenPath}\n\nThe application needs to restart for the change to take effect.\nRestart now?",
                "Data File Location Changed", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (result == MessageBoxResult.Yes)
            {
                // ProcessPath can be null. In that case no relaunch or shutdown happens, and the
                // new setting is already stored.
                var exePath = Environment.ProcessPath;
                if (exePath is not null)
                {
                    // The new process is started before Shutdown, so the app relaunches from the
                    // same executable.
                    Process.Start(exePath);
                    System.Windows.Application.Current.Shutdown();
                }
            }
        }
        catch (Exception ex)
        {
            // Reports any failure in creating the folder, copying files or saving settings. Steps
            // already completed, such as a copied database file, are not undone.
            MessageBox.Show($"Failed to change data file location:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void OpenDataFileFolder()
    {
        // Opens the folder through the shell. Nothing happens when the path has no folder part or
        // the folder is missing.
        var dir = Path.GetDirectoryName(DataFilePath);
        if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
        {
            Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
        }
    }

    [RelayCommand]
    private void ResetDataFileLocation()
    {
        // The default location is galriNex\payroll.db under the user's roaming application data
        // folder.
        var defaultPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "galriNex", "payroll.db");
        if (string.Equals(defaultPath, DataFilePath, StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show("Already using the default location.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var settings = GalriNex.UI.AppSettings.Load();
        // Clearing DatabasePath stores no explicit location at all, rather than writing the
        // default path. No file is copied here, so data at the current location is not moved to
        // the default one.
        settings.DatabasePath = null;
        settings.Save();
        DataFilePath = defaultPath;

        var result = MessageBox.Show(
            $"Data file location reset to default:\n{defaultPath}\n\nThe application needs to restart for the change to take effect.\nRestart now?",
            "Data File Location Reset", MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (result == MessageBoxResult.Yes)
        {
            var exePath = Environment.ProcessPath;
            if (exePath is not null)
            {
                Process.Start(exePath);
                System.Windows.Application.Current.Shutdown();
            }
        }
    }

    /// <summary>
    /// Each of the four blocks copies its edit fields onto the selected entity and saves it through
    /// the rate service; a null entity skips its block. The saves are independent, so an exception
    /// in a later one leaves the earlier ones saved and skips the rest.
    /// </summary>
    [RelayCommand]
    private async Task SaveStatutoryRates()
    {
        try
        {
            if (CurrentSettings is not null)
            {
                CurrentSettings.PersonalRelief = PersonalRelief;
                CurrentSettings.InsuranceReliefRate = InsuranceReliefRate;
                CurrentSettings.InsuranceReliefMax = InsuranceReliefMax;
                CurrentSettings.DisabilityExemptionLimit = DisabilityExemptionLimit;
                CurrentSettings.HousingLevyRate = HousingLevyRate;
                CurrentSettings.HousingLevyEmployerRate = HousingLevyEmployerRate;
                CurrentSettings.MaxPensionContribution = MaxPensionContribution;
                // The start date comes from the edit field, so saving can move an existing
                // version's start.
                CurrentSettings.EffectiveFrom = SettingsEffectiveFrom;
                await _rateService.SaveSettingsAsync(CurrentSettings);
            }

            if (CurrentNSSFRate is not null)
            {
                CurrentNSSFRate.TierILimit = NssfTierILimit;
                CurrentNSSFRate.TierIILimit = NssfTierIILimit;
                CurrentNSSFRate.EmployeeRateTierI = NssfEmployeeRateTierI;
                CurrentNSSFRate.EmployeeRateTierII = NssfEmployeeRateTierI;
                CurrentNSSFRate.EmployerRateTierI = NssfEmployerRateTierI;
                CurrentNSSFRate.EmployerRateTierII = NssfEmployerRateTierI;
                CurrentNSSFRate.EffectiveFrom = NssfEffectiveFrom;
                await _rateService.SaveNSSFRateAsync(CurrentNSSFRate);
            }

            if (CurrentSHIFRate is not null)
            {
                CurrentSHIFRate.EmployeeRate = ShifEmployeeRate;
                CurrentSHIFRate.EmployerRate = ShifEmployerRate;
                CurrentSHIFRate.EffectiveFrom = ShifEffectiveFrom;
                await _rateService.SaveSHIFRateAsync(CurrentSHIFRate);
            }

            if (CurrentTaxTable is not null)
            {
                CurrentTaxTable.EffectiveFrom = TaxTableEffectiveFrom;
                CurrentTaxTable.Description = TaxTableDescription;
                CurrentTaxTable.Year = TaxTableYear;
                // The table's band collection is emptied and rebuilt from the rows. Each new
                // TaxBand carries its row's Id and this table's Id.
                CurrentTaxTable.TaxBands.Clear();
                foreach (var row in TaxBands)
                {
                    CurrentTaxTable.TaxBands.Add(new TaxBand
                    {
                        Id = row.Id,
                        TaxTableId = CurrentTaxTable.Id,
                        LowerLimit = row.LowerLimit,
                        UpperLimit = row.UpperLimit,
                        Rate = row.Rate,
                        CreatedBy = "System"
                    });
                }
                await _rateService.SaveTaxTableAsync(CurrentTaxTable);
            }

            // The Load that follows reselects the version in effect now, which can differ from the
            // version just edited.
            MessageBox.Show("Statutory rates saved successfully.\nNew rates will apply to the next payroll processed.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            await Load();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to save statutory rates:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task AddNewSettings()
    {
        // The new version copies the current edit values but starts today, for the current year.
        // After the save and reload it is reselected by the Id left on newSettings. If nothing
        // matches, the selection becomes null and the edit fields keep their values.
        var newSettings = new StatutorySettings
        {
            Year = DateTime.Today.Year,
            PersonalRelief = PersonalRelief,
            InsuranceReliefRate = InsuranceReliefRate,
            InsuranceReliefMax = InsuranceReliefMax,
            DisabilityExemptionLimit = DisabilityExemptionLimit,
            HousingLevyRate = HousingLevyRate,
            HousingLevyEmployerRate = HousingLevyEmployerRate,
            MaxPensionContribution = MaxPensionContribution,
            EffectiveFrom = DateTime.Today,
            CreatedBy = "System"
        };
        await _rateService.SaveSettingsAsync(newSettings);
        await Load();
        SelectedSettings = AllSettings.FirstOrDefault(s => s.Id == newSettings.Id);
        MessageBox.Show("New statutory settings created. Update the values and effective date, then click Save.", "New Rate Set", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    [RelayCommand]
    private async Task DeleteSettings()
    {
        // Only the version last shown in the form is deleted, and at least one version must
        // remain.
        if (CurrentSettings is null) return;
        if (AllSettings.Count <= 1) { MessageBox.Show("Cannot delete the last statutory settings record.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // The confirmation names the version by its EffectiveFrom in short date format; anything
        // other than Yes cancels.
        if (MessageBox.Show($"Delete statutory settings effective from {CurrentSettings.EffectiveFrom:d}?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await _rateService.DeleteSettingsAsync(CurrentSettings.Id);
        await Load();
    }

    [RelayCommand]
    private async Task AddNewNSSFRate()
    {
        var newRate = new NSSFRate
        {
            TierILimit = NssfTierILimit,
            TierIILimit = NssfTierIILimit,
            EmployeeRateTierI = NssfEmployeeRateTierI,
            EmployeeRateTierII = NssfEmployeeRateTierI,
            EmployerRateTierI = NssfEmployerRateTierI,
            EmployerRateTierII = NssfEmployerRateTierI,
            EffectiveFrom = DateTime.Today,
            CreatedBy = "System"
        };
        await _rateService.SaveNSSFRateAsync(newRate);
        await Load();
        SelectedNSSFRate = AllNSSFRates.FirstOrDefault(r => r.Id == newRate.Id);
        MessageBox.Show("New NSSF rate created. Update the values and effective date, then click Save.", "New Rate Set", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    [RelayCommand]
    private async Task DeleteNSSFRate()
    {
        if (CurrentNSSFRate is null) return;
        if (AllNSSFRates.Count <= 1) { MessageBox.Show("Cannot delete the last NSSF rate record.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (MessageBox.Show($"Delete NSSF rate effective from {CurrentNSSFRate.EffectiveFrom:d}?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await _rateService.DeleteNSSFRateAsync(CurrentNSSFRate.Id);
        await Load();
    }

    [RelayCommand]
    private async Task AddNewSHIFRate()
    {
        // Seeds a new SHIF version from the edit fields with today as the start; it is reselected
        // by Id after the reload.
        var newRate = new SHIFRate
        {
            EmployeeRate = ShifEmployeeRate,
            EmployerRate = ShifEmployerRate,
            EffectiveFrom = DateTime.Today,
            CreatedBy = "System"
        };
        await _rateService.SaveSHIFRateAsync(newRate);
        await Load();
        SelectedSHIFRate = AllSHIFRates.FirstOrDefault(r => r.Id == newRate.Id);
        MessageBox.Show("New SHIF rate created. Update the values and effective date, then click Save.", "New Rate Set", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    [RelayCommand]
    private async Task DeleteSHIFRate()
    {
        if (CurrentSHIFRate is null) return;
        if (AllSHIFRates.Count <= 1) { MessageBox.Show("Cannot delete the last SHIF rate record.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (MessageBox.Show($"Delete SHIF rate effective from {CurrentSHIFRate.EffectiveFrom:d}?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await _rateService.DeleteSHIFRateAsync(CurrentSHIFRate.Id);
        await Load();
    }

    [RelayCommand]
    private async Task AddNewTaxTable()
    {
        // Seeds two bands: 0 to 24000 at rate 10, and from 24001 with no upper limit at rate 25.
        // These are one unit apart, the same spacing AddTaxBand produces.
        const int firstBandLimit = 24000;
        var newTable = new TaxTable
        {
            Year = DateTime.Today.Year,
            Description = $"{DateTime.Today.Year}/{DateTime.Today.Year + 1} PAYE Tax Bands (Monthly - Resident)",
            EffectiveFrom = DateTime.Today,
            CreatedBy = "System",
            TaxBands = new List<TaxBand>
            {
                new() { LowerLimit = 0, UpperLimit = firstBandLimit, Rate = 10, CreatedBy = "System" },
                new() { LowerLimit = firstBandLimit + 1, Rate = 25, CreatedBy = "System" }
            }
        };
        await _rateService.SaveTaxTableAsync(newTable);
        await Load();
        SelectedTaxTable = AllTaxTables.FirstOrDefault(t => t.Id == newTable.Id);
        MessageBox.Show("New tax table created. Update the bands, effective date, and description, then click Save.", "New Rate Set", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    [RelayCommand]
    private async Task DeleteTaxTable()
    {
        if (CurrentTaxTable is null) return;
        // At least one tax table must remain. The confirmation shows both the description and the
        // start date.
        if (AllTaxTables.Count <= 1) { MessageBox.Show("Cannot delete the last tax table record.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (MessageBox.Show($"Delete tax table \"{CurrentTaxTable.Description}\" effective from {CurrentTaxTable.EffectiveFrom:d}?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await _rateService.DeleteTaxTableAsync(CurrentTaxTable.Id);
        await Load();
    }

    [RelayCommand]
    private void AddTaxBand()
    {
        // With no rows, the first band starts at 0. The new row has no upper limit and a rate of
        // 0, so it stays open-ended until edited.
        var lower = 0m;
        if (TaxBands.Count > 0)
        {
            var last = TaxBands[^1];
            // A new band starts one unit above the last band's upper limit; with an open-ended
            // last band (no upper limit) it starts one unit above that band's lower limit. For
            // example, a last band ending at 24000 gives a new band starting at 24001.
            lower = (last.UpperLimit ?? last.LowerLimit) + 1;
        }
        TaxBands.Add(new TaxBandRow { LowerLimit = lower, Rate = 0 });
    }

    [RelayCommand]
    private void RemoveTaxBand()
    {
        // At least one band always remains. Clearing the selection afterwards keeps the removed
        // row from staying selected.
        if (SelectedTaxBand is not null && TaxBands.Count > 1)
        {
            TaxBands.Remove(SelectedTaxBand);
            SelectedTaxBand = null;
        }
    }

    [RelayCommand]
    private async Task AddNewCustomRate()
    {
        try
        {
            // Codes are compared ignoring case, and only against the rates loaded now. With
            // existing codes NEW and new1, the loop tries NEW, then NEW1 (taken, since case is
            // ignored), then settles on NEW2.
            var existingCodes = AllCustomRates.Select(r => r.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var code = "NEW";
            var suffix = 1;
            while (existingCodes.Contains(code)) { code = $"NEW{suffix++}"; }
            // Only name, code, calculation type Both, start date and creator are set. The rates
            // and maximums keep the entity's own defaults until the user edits and saves them.
            var newRate = new CustomStatutoryRate
            {
                Name = "New Statutory Rate",
                Code = code,
                CalculationType = CustomRateCalculationType.Both,
                EffectiveFrom = DateTime.Today,
                CreatedBy = "System"
            };
            await _rateService.SaveCustomRateAsync(newRate);
            await Load();
            SelectedCustomRate = AllCustomRates.FirstOrDefault(r => r.Id == newRate.Id);
            MessageBox.Show("New custom statutory rate created. Update the name, code, rates, and effective date, then click Save.", "New Custom Rate", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to create custom rate:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task SaveCustomRate()
    {
        // Nothing happens without a selection. Name and code must both be non-blank before any
        // field is written.
        if (SelectedCustomRate is null) return;
        if (string.IsNullOrWhiteSpace(CustomRateName) || string.IsNullOrWhiteSpace(CustomRateCode))
        {
            MessageBox.Show("Name and Code are required.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            SelectedCustomRate.Name = CustomRateName;
            SelectedCustomRate.Code = CustomRateCode;
            // A blank description is stored as null.
            SelectedCustomRate.Description = string.IsNullOrWhiteSpace(CustomRateDescription) ? null : CustomRateDescription;
            // The stored int is cast back to the enum without any range check.
            SelectedCustomRate.CalculationType = (CustomRateCalculationType)CustomRateCalcType;
            SelectedCustomRate.EmployeeRate = CustomRateEmployeeRate;
            SelectedCustomRate.EmployerRate = CustomRateEmployerRate;
            SelectedCustomRate.MaxEmployeeAmount = CustomRateMaxEmployee;
            SelectedCustomRate.MaxEmployerAmount = CustomRateMaxEmployer;
            SelectedCustomRate.IsPreTax = CustomRateIsPreTax;
            SelectedCustomRate.EffectiveFrom = CustomRateEffectiveFrom;
            // Unlike the four rate types, this writes to SelectedCustomRate directly. After the
            // reload, the selection returns to the first custom rate.
            await _rateService.SaveCustomRateAsync(SelectedCustomRate);
            MessageBox.Show("Custom statutory rate saved.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            await Load();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to save custom rate:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Unlike the other selection hooks, a null selection here resets every custom field to its
    /// default instead of keeping the old values.
    /// </summary>
    partial void OnSelectedCustomRateChanged(CustomStatutoryRate? oldValue, CustomStatutoryRate? newValue)
    {
        if (newValue is null)
        {
            CustomRateName = string.Empty;
            CustomRateCode = string.Empty;
            CustomRateDescription = string.Empty;
            CustomRateCalcType = 0;
            CustomRateEmployeeRate = 0;
            CustomRateEmployerRate = 0;
            CustomRateMaxEmployee = 0;
            CustomRateMaxEmployer = 0;
            CustomRateIsPreTax = false;
            CustomRateEffectiveFrom = DateTime.Today;
            return;
        }
        CustomRateName = newValue.Name;
        CustomRateCode = newValue.Code;
        CustomRateDescription = newValue.Description ?? string.Empty;
        CustomRateCalcType = (int)newValue.CalculationType;
        CustomRateEmployeeRate = newValue.EmployeeRate;
        CustomRateEmployerRate = newValue.EmployerRate;
        CustomRateMaxEmployee = newValue.MaxEmployeeAmount;
        CustomRateMaxEmployer = newValue.MaxEmployerAmount;
        CustomRateIsPreTax = newValue.IsPreTax;
        CustomRateEffectiveFrom = newValue.EffectiveFrom;
    }

    [RelayCommand]
    private async Task DeleteCustomRate()
    {
        if (SelectedCustomRate is null) return;
        // No minimum count is enforced, so the last custom rate can be deleted. Load then selects
        // null and the form clears.
        if (MessageBox.Show($"Delete custom rate \"{SelectedCustomRate.Name}\" ({SelectedCustomRate.Code})?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await _rateService.DeleteCustomRateAsync(SelectedCustomRate.Id);
        await Load();
    }
}
