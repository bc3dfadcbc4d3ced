/*
 * Count plan options; ExcludeOrderCount stays null unless set, and IsFilterAllQty defaults to
 * false.
 */
namespace SCM.WMS7.DTO.Api
{
    public class InvCountPlanOptions
    {
        public int? ExcludeOrderCount { get; set; }
        public string ExcludeTypes { get; set; }
        public bool IsFilterAllQty { get; set; }
    }
}
