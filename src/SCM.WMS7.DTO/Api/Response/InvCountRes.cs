/*
 * Returns a total count quantity that stays null when no value is set.
 */
namespace SCM.WMS7.DTO.Api.Response
{
    public class InvCountRes
    {
        public decimal? TOTAL_COUNT_QTY { get; set; }
    }
}
