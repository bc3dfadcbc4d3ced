/*
 * Holds scanned, not scanned and total quantities as nullable decimals, and never computes or
 * checks one from the others.
 */
namespace SCM.WMS7.DTO.Customization.CylaTro
{
    public class CylaTroAssemblySerialQtyQuery
    {
        public decimal? NOT_SCAN_QTY { get; set; }
        public decimal? SCAN_QTY { get; set; }
        public decimal? TOTAL_QTY { get; set; }
    }
}
