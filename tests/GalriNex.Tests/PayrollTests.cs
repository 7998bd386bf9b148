using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;

namespace GalriNex.Tests;

public class PayrollTests
{
    [Fact]
    public async Task Monthly_period_is_created_processed_approved_and_paid()
    {
        using var db = await SeededDb.CreateAsync();
        var company = await db.AddCompanyAsync();
        await db.AddEmployeeAsync(company, "Amina", 50000m);
        await db.AddEmployeeAsync(company, "Baraka", 80000m, "Operations");
        var payroll = db.Get<IPayrollService>();

        var period = await payroll.CreatePayrollPeriodAsync(company.Id, 2025, 3, PayFrequency.Monthly, null);
        Assert.Equal(new DateTime(2025, 3, 31), period.EndDate);

        var processed = await payroll.ProcessPayrollAsync(period.Id);
        Assert.Equal(PayrollStatus.Processed, processed.Status);
        Assert.Equal(2, processed.TotalEmployees);
        await payroll.ApprovePayrollAsync(period.Id, "admin");
        await payroll.MarkAsPaidAsync(period.Id, "admin");
        Assert.Equal(PayrollStatus.Paid, (await payroll.GetPayrollPeriodsAsync(company.Id)).Single().Status);
    }
}
