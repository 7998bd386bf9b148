/*
 * A branch row that holds only the id of its bank.
 */
namespace GalriNex.Domain.Entities;

public class BankBranch : BaseEntity
{
    public int BankId { get; set; }
}
