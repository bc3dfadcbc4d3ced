/*
 * Extends WaveQueryDTO with nullable ordered and picked case quantities.
 */
namespace SCM.WMS7.DTO.Query
{
    public class ApiWaveQueryDTO : WaveQueryDTO
    {
        public decimal? ORDER_CASE_QTY { get; set; }
        public decimal? TOTAL_PICKED_CASE_QTY { get; set; }
    }
}
