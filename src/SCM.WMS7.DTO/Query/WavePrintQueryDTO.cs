/*
 * Holds order and waybill counts and their printed counts, each nullable and null until set.
 */
namespace SCM.WMS7.DTO.Query
{
    public class WavePrintQueryDTO
    {
        public decimal? ORDER_COUNT { get; set; }
        public decimal? PRINT_ORDER_COUNT { get; set; }
        public decimal? PRINT_WAYBILL_COUNT { get; set; }
        public decimal? WAYBILL_COUNT { get; set; }
    }
}
