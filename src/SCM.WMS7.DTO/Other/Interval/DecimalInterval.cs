/*
 * Start and End are both nullable, and nothing here checks that Start is at most End.
 */
namespace SCM.WMS7.DTO.Other.Interval
{
    public class DecimalInterval
    {
        public decimal? End { get; set; }
        public decimal? Start { get; set; }
    }
}
