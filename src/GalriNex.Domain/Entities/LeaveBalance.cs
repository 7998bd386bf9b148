/*
 * One employee's leave entitlements and usage for one year. The defaults are 21 annual days, 7
 * full-pay and 7 half-pay sick days, 90 maternity, 14 paternity and 5 compassionate days. Every
 * balance below is computed on read from these fields.
 */
namespace GalriNex.Domain.Entities;

public class LeaveBalance : BaseEntity
{
    public int EmployeeId { get; set; }
    public Employee? Employee { get; set; }
    public int Year { get; set; }
    public decimal AnnualEntitlement { get; set; } = 21;
    public decimal AnnualUsed { get; set; }
    public decimal CarryForward { get; set; }
    public DateTime? CarryForwardExpiry { get; set; }
    public int CompletedMonths { get; set; } = 12;
    public decimal SickFullPayEntitlement { get; set; } = 7;
    public decimal SickHalfPayEntitlement { get; set; } = 7;
    public decimal SickFullPayUsed { get; set; }
    public decimal SickHalfPayUsed { get; set; }
    public decimal MaternityEntitlement { get; set; } = 90;
    public decimal MaternityUsed { get; set; }
    public decimal PaternityEntitlement { get; set; } = 14;
    public decimal PaternityUsed { get; set; }
    public decimal CompassionateEntitlement { get; set; } = 5;
    public decimal CompassionateUsed { get; set; }

    /// <summary>Annual leave earned so far this year: the entitlement pro-rated over completed months.</summary>
    public decimal AnnualAccrued => Math.Round(AnnualEntitlement * CompletedMonths / 12m, 2);
    /// <summary>The carry-forward, or zero once its expiry date has passed.</summary>
    public decimal EffectiveCarryForward => CarryForwardExpiry == null || CarryForwardExpiry.Value.Date >= DateTime.Today ? CarryForward : 0;
    /// <summary>
    /// This can go below zero when usage exceeds what is available. Example: entitlement 21 over 5
    /// months accrues 8.75. With an unexpired carry-forward of 3 and 2 days used, the balance is
    /// 9.75. Once the expiry date is before today the 3 drops out, and the same row reads 6.75.
    /// </summary>
    public decimal AnnualBalance => AnnualAccrued + EffectiveCarryForward - AnnualUsed;
    /// <summary>
    /// Full-pay and half-pay days are pooled. For example, 7 + 7 with 3 and 2 used gives 9.
    /// </summary>
    public decimal SickBalance => SickFullPayEntitlement + SickHalfPayEntitlement - SickFullPayUsed - SickHalfPayUsed;
    public decimal MaternityBalance => MaternityEntitlement - MaternityUsed;
    public decimal PaternityBalance => PaternityEntitlement - PaternityUsed;
    public decimal CompassionateBalance => CompassionateEntitlement - CompassionateUsed;
}
