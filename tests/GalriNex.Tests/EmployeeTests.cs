/*
 * Drives the employee service on a fresh seeded database in the order the employee list view model
 * calls it: numbering, creating with allowance and deduction rows, the trial cap on active
 * employees, editing, searching, deactivating and reactivating against payroll periods, and
 * listing for export. Each test creates its own database, adds a company and adds staff through
 * AddEmployeeAsync, whose setup callback changes the entity before it is stored. Tests clear the
 * change tracker before reading back, so the assertions check saved rows rather than objects
 * already held in memory.
 */
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace GalriNex.Tests;

/// <summary>The jobs EmployeeListViewModel starts, called on the services as the view model calls them.</summary>
public class EmployeeTests
{
    /// <summary>
    /// The first number is EMP001, and creating an employee takes that number. The stored record
    /// keeps its salary, default department and every allowance and deduction row.
    /// </summary>
    [Fact]
    public async Task New_employee_gets_the_next_number_and_is_stored_with_its_allowances_and_deductions()
    {
        using var db = await SeededDb.CreateAsync();
        var svc = db.Get<IEmployeeService>();
        var co = await db.AddCompanyAsync();
        // With no employees yet, the generator returns EMP001 for this company id.
        Assert.Equal("EMP001", await svc.GenerateEmployeeNumberAsync(co.Id));

        // SaveEmployee: the form's rows, the Leave Allowance preset among them, added to the new employee.
        var created = await db.AddEmployeeAsync(co, "Amina", 50000m, setup: e =>
        {
            // This row has no Amount, only an 8.33 percent auto-calculation flag. The read-back
            // below expects its Amount to still be 0 after saving.
            e.Allowances.Add(new EmployeeAllowance { AllowanceType = AllowanceType.Leave, Name = "Leave Allowance",
                IsTaxable = true, IsRecurring = true, IsAutoCalculated = true, CalculationPercentage = 8.33m, CreatedBy = "System" });
            e.Allowances.Add(new EmployeeAllowance { AllowanceType = AllowanceType.Housing, Name = "House", Amount = 12000m, CreatedBy = "System" });
            e.Deductions.Add(new EmployeeDeduction { DeductionType = DeductionType.SaccoContribution, Name = "Sacco", Amount = 2500m, CreatedBy = "System" });
        });
        // The helper stores the generated number, so the generator moves on to EMP002.
        Assert.Equal("EMP001", created.EmployeeNumber);
        Assert.Equal("EMP002", await svc.GenerateEmployeeNumberAsync(co.Id));

        // Without clearing the tracker, GetEmployeeAsync could return the instances created above
        // instead of the saved rows.
        db.Db.ChangeTracker.Clear();
        var stored = (await svc.GetEmployeeAsync(created.Id))!;
        Assert.Equal(50000m, stored.BasicSalary);
        // Finance is the department the helper gives when none is passed. Reading its Name also
        // shows the service loads the Department navigation.
        Assert.Equal("Finance", stored.Department!.Name);
        var leave = stored.Allowances.Single(a => a.AllowanceType == AllowanceType.Leave);
        Assert.Equal(("Leave Allowance", 8.33m, true, 0m), (leave.Name, leave.CalculationPercentage, leave.IsAutoCalculated, leave.Amount));
        Assert.Equal(12000m, stored.Allowances.Single(a => a.AllowanceType == AllowanceType.Housing).Amount);
        Assert.Equal(2500m, stored.Deductions.Single(d => d.DeductionType == DeductionType.SaccoContribution).Amount);
    }

    /// <summary>
    /// Five active employees is the trial limit. Inactive employees do not count towards it, and
    /// reactivating is checked against the same limit.
    /// </summary>
    [Fact]
    public async Task Under_the_trial_the_sixth_active_employee_is_refused_and_a_freed_place_is_taken()
    {
        using var db = await SeededDb.CreateAsync();
        var co = await db.AddCompanyAsync();
        var first = await db.AddEmployeeAsync(co, "E1", 30000m);
        // Together with the first employee this loop reaches exactly five, E1 to E5.
        for (var i = 2; i <= 5; i++) await db.AddEmployeeAsync(co, "E" + i, 30000m);

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => db.AddEmployeeAsync(co, "E6", 30000m));
        Assert.Equal("Employee limit reached (5). Please upgrade your license to add more employees.", ex.Message);
        // The refused sixth add left no row behind, so the limit check runs before anything is
        // saved.
        Assert.Equal(5, await db.Db.Employees.CountAsync());

        // Only active employees count: deactivating one frees a place.
        await db.Get<IEmployeeService>().DeactivateEmployeeAsync(first.Id);
        // The deactivated EMP001 row still exists, so six rows lead to EMP006 rather than a reused
        // number.
        var sixth = await db.AddEmployeeAsync(co, "E6", 30000m);
        Assert.Equal("EMP006", sixth.EmployeeNumber);
        // There are six rows, but only five are active.
        Assert.Equal(5, await db.Db.Employees.CountAsync(e => e.IsActive));

        // Nor does bringing the first back pass the limit.
        await Assert.ThrowsAsync<InvalidOperationException>(() => db.Get<IEmployeeService>().ReactivateEmployeeAsync(first.Id));
        // The refused reactivation leaves the first employee inactive and the active count at
        // five.
        Assert.Equal(5, await db.Db.Employees.CountAsync(e => e.IsActive));
    }

    /// <summary>
    /// Numbers follow the highest stored suffix, not the row count or insertion order. The
    /// three-digit padding is only a minimum width.
    /// </summary>
    [Fact]
    public async Task Number_after_EMP009_is_EMP010_then_EMP011_and_after_EMP1000_is_EMP1001()
    {
        using var db = await SeededDb.CreateAsync();
        var svc = db.Get<IEmployeeService>();
        var co = await db.AddCompanyAsync();
        await db.AddEmployeeAsync(co, "Nine", 30000m, setup: e => e.EmployeeNumber = "EMP009");
        await db.AddEmployeeAsync(co, "Two", 30000m, setup: e => e.EmployeeNumber = "EMP002");
        // EMP009 and EMP002 are stored, in that order, so the next number is 9 + 1, not the count
        // 2 + 1.
        Assert.Equal("EMP010", await svc.GenerateEmployeeNumberAsync(co.Id));
        await db.AddEmployeeAsync(co, "Ten", 30000m);
        // The helper gave the third employee EMP010, which is now the highest.
        Assert.Equal("EMP011", await svc.GenerateEmployeeNumberAsync(co.Id));
        await db.AddEmployeeAsync(co, "Last", 30000m, setup: e => e.EmployeeNumber = "EMP999");
        await db.AddEmployeeAsync(co, "Thousand", 30000m);
        // Adding EMP999 makes the next employee EMP1000, so the number after that grows to four
        // digits: EMP1001.
        Assert.Equal("EMP1001", await svc.GenerateEmployeeNumberAsync(co.Id));
    }

    /// <summary>
    /// Saving an edit keeps row identities. Changed amounts update in place, rows without an Id are
    /// inserted, and rows marked inactive stay in the table.
    /// </summary>
    [Fact]
    public async Task Edit_updates_fields_and_kept_rows_adds_new_rows_and_makes_removed_rows_inactive()
    {
        using var db = await SeededDb.CreateAsync();
        var svc = db.Get<IEmployeeService>();
        var co = await db.AddCompanyAsync();
        var created = await db.AddEmployeeAsync(co, "Amina", 50000m, setup: e =>
        {
            e.Allowances.Add(new EmployeeAllowance { AllowanceType = AllowanceType.Transport, Name = "Bus", Amount = 3000m, CreatedBy = "System" });
            e.Deductions.Add(new EmployeeDeduction { DeductionType = DeductionType.UnionDues, Name = "Union", Amount = 500m, CreatedBy = "System" });
            e.Deductions.Add(new EmployeeDeduction { DeductionType = DeductionType.Insurance, Name = "Cover", Amount = 800m, CreatedBy = "System" });
        });
        // The seeded Operations department is looked up by name to move the employee into it.
        var ops = db.Db.Departments.Single(d => d.Name == "Operations").Id;

        // Load, then EditEmployee loads the stored employee into the form.
        db.Db.ChangeTracker.Clear();
        // As in the view model, the list entry supplies only the Id, and the form is loaded
        // separately.
        var listed = (await svc.GetAllEmployeesAsync(co.Id)).Single();
        var form = (await svc.GetEmployeeAsync(listed.Id))!;
        // The form copy holds one allowance and both deductions as created.
        Assert.Equal(("Amina", 50000m, 1, 2), (form.FirstName, form.BasicSalary, form.Allowances.Count, form.Deductions.Count));

        // SaveEmployee reloads it, maps the form and syncs the rows.
        var emp = (await svc.GetEmployeeAsync(listed.Id))!;
        // A plain foreign key change is enough; the Department navigation is not set.
        emp.LastName = "Wanjiru"; emp.BasicSalary = 62000m; emp.DepartmentId = ops;
        emp.Allowances.Single().Amount = 4500m;
        // Removing a row from the form is expressed as IsActive = false, not as deleting it.
        emp.Deductions.Single(d => d.Name == "Cover").IsActive = false;
        emp.Deductions.Single(d => d.Name == "Union").Amount = 650m;
        // A new allowance without an Id is added to the loaded collection, and the update is
        // expected to insert it.
        emp.Allowances.Add(new EmployeeAllowance { AllowanceType = AllowanceType.Lunch, Name = "Lunch", Amount = 2000m, CreatedBy = "System" });
        await svc.UpdateEmployeeAsync(emp);

        db.Db.ChangeTracker.Clear();
        var stored = (await svc.GetEmployeeAsync(created.Id))!;
        // The new department name comes back through the navigation after the tracker is cleared.
        Assert.Equal(("Wanjiru", 62000m, "Operations"), (stored.LastName, stored.BasicSalary, stored.Department!.Name));
        Assert.Equal(4500m, stored.Allowances.Single(a => a.Name == "Bus").Amount);
        Assert.Equal(2000m, stored.Allowances.Single(a => a.Name == "Lunch").Amount);
        // GetEmployeeAsync returns only the Union deduction, even though the Cover row still
        // exists.
        Assert.Equal(650m, stored.Deductions.Single().Amount);
        // A direct query still finds Cover, now inactive. This shows the service leaves inactive
        // deductions out of the employee's collection.
        Assert.False(db.Db.EmployeeDeductions.Single(d => d.Name == "Cover").IsActive);
    }

    /// <summary>
    /// One term is matched against number, names, national ID and KRA PIN, ignoring case. Results
    /// come back as a comma-joined list of first names.
    /// </summary>
    [Fact]
    public async Task Search_matches_number_name_national_id_and_kra_pin()
    {
        using var db = await SeededDb.CreateAsync();
        var svc = db.Get<IEmployeeService>();
        var co = await db.AddCompanyAsync();
        await db.AddEmployeeAsync(co, "Amina", 40000m);
        // Only the second employee gets a last name to search for; the first keeps the helper's
        // defaults.
        await db.AddEmployeeAsync(co, "Brian", 40000m, setup: e => e.LastName = "Kamau");

        async Task<string> Find(string term) =>
            string.Join(",", (await svc.SearchEmployeesAsync(co.Id, term)).Select(e => e.FirstName));
        // The lower-case emp002 still finds EMP002, so number matching ignores case.
        Assert.Equal("Brian", await Find("emp002"));
        Assert.Equal("Brian", await Find("kamau"));
        // These terms match the first employee's national ID and KRA PIN values as the helper
        // stores them.
        Assert.Equal("Amina", await Find("IDEMP001"));
        Assert.Equal("Amina", await Find("A00EMP001"));
        // A part of a number matches both employees, listed in their returned order.
        Assert.Equal("Amina,Brian", await Find("EMP00"));
        // No match gives an empty sequence, which joins to an empty string.
        Assert.Equal("", await Find("Zed"));
    }

    /// <summary>
    /// Deactivating sets Terminated with today's date. The employee stays in this month's payroll
    /// but not next month's. Reactivating clears the date and restores payroll inclusion.
    /// </summary>
    [Fact]
    public async Task Deactivated_employee_is_paid_only_up_to_the_period_of_leaving_and_reactivated_one_again()
    {
        using var db = await SeededDb.CreateAsync();
        var svc = db.Get<IEmployeeService>();
        var co = await db.AddCompanyAsync();
        var emp = await db.AddEmployeeAsync(co, "Amina", 40000m);
        var now = DateTime.UtcNow;
        // This builds the first day of the current month from the UTC clock, the same clock used
        // to check the termination date.
        var thisMonth = new DateTime(now.Year, now.Month, 1);
        // Counts the employees payable from start to the last day of that month. For example, 1
        // March gives a period ending 31 March.
        async Task<int> Paid(DateTime start, PayFrequency frequency = PayFrequency.Monthly) =>
            (await svc.GetEmployeesForPayrollPeriodAsync(co.Id, start, start.AddMonths(1).AddDays(-1), frequency)).Count();

        await svc.DeactivateEmployeeAsync(emp.Id);
        db.Db.ChangeTracker.Clear();
        var off = await db.Db.Employees.SingleAsync();
        // Deactivation sets both the active flag and the employment status.
        Assert.Equal((false, EmploymentStatus.Terminated), (off.IsActive, off.EmploymentStatus));
        Assert.Equal(now.Date, off.DateOfTermination!.Value.Date);
        // Leaving this month still counts the employee in this month's period, but not in the next
        // one.
        Assert.Equal(1, await Paid(thisMonth));
        Assert.Equal(0, await Paid(thisMonth.AddMonths(1)));

        await svc.ReactivateEmployeeAsync(emp.Id);
        db.Db.ChangeTracker.Clear();
        var on = await db.Db.Employees.SingleAsync();
        // Reactivation resets all three fields, including removing the termination date.
        Assert.Equal((true, EmploymentStatus.Active, (DateTime?)null), (on.IsActive, on.EmploymentStatus, on.DateOfTermination));
        // The reactivated employee is payable again next month.
        Assert.Equal(1, await Paid(thisMonth.AddMonths(1)));
        // With the same dates but a Weekly frequency, nobody is returned, so frequency filters
        // employees as well as dates.
        Assert.Equal(0, await Paid(thisMonth.AddMonths(1), PayFrequency.Weekly));
    }

    /// <summary>
    /// The listing for export includes deactivated employees, along with department, designation
    /// and status.
    /// </summary>
    [Fact]
    public async Task Export_lists_every_employee_with_department_and_designation()
    {
        using var db = await SeededDb.CreateAsync();
        var svc = db.Get<IEmployeeService>();
        var co = await db.AddCompanyAsync();
        await db.AddEmployeeAsync(co, "Amina", 40000m);
        // The third argument places this employee in Operations instead of the default department.
        var left = await db.AddEmployeeAsync(co, "Brian", 45000m, "Operations");
        await svc.DeactivateEmployeeAsync(left.Id);

        // Load lists every employee of the company; ExportEmployees writes a row for each.
        db.Db.ChangeTracker.Clear();
        // GetAllEmployeesAsync returns inactive employees too, in number order as asserted below.
        var listed = (await svc.GetAllEmployeesAsync(co.Id)).ToList();
        // Both employees show the helper's default designation, and the second shows Terminated
        // from the deactivation above.
        Assert.Equal(new[]
        {
            ("EMP001", "Amina", "Finance", "Managing Director", EmploymentStatus.Active),
            ("EMP002", "Brian", "Operations", "Managing Director", EmploymentStatus.Terminated)
        }, listed.Select(e => (e.EmployeeNumber, e.FirstName, e.Department?.Name, e.Designation?.Title, e.EmploymentStatus)));
    }
}
