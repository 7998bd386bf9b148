/*
 * One band of a tax table; a null upper limit leaves the band open.
 */
namespace GalriNex.Domain.Entities;

public class TaxBand : BaseEntity
{
    public int TaxTableId { get; set; }
    public decimal LowerLimit { get; set; }
    public decimal? UpperLimit { get; set; }
    public decimal Rate { get; set; }
}
