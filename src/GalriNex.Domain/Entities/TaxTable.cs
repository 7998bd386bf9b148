/*
 * A year's tax table with an effective range; its bands link back through TaxTableId.
 */
namespace GalriNex.Domain.Entities;

public class TaxTable : BaseEntity
{
    public int Year { get; set; }
    public string Description { get; set; } = string.Empty;
    public DateTime EffectiveFrom { get; set; }
    public DateTime? EffectiveTo { get; set; }
    public ICollection<TaxBand> TaxBands { get; set; } = new List<TaxBand>();
}
