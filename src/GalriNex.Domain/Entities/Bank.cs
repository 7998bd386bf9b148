/*
 * A bank in the reference list, with optional bank and SWIFT codes.
 */
namespace GalriNex.Domain.Entities;

public class Bank : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string? Code { get; set; }
    public string? SwiftCode { get; set; }
}
