using GalriNex.Domain.Enums;

namespace GalriNex.Domain.Entities;

public class BankBranch : BaseEntity
{
    public int BankId { get; set; }
    public Bank? Bank { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? BranchCode { get; set; }
}
