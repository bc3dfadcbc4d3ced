/*
 * Says whether closing an order in a Module needs a reason or a remark.
 */
namespace SCM.WMS7.DTO.Query
{
    public class CloseOrderSettingDTO
    {
        public bool IsRequireReason { get; set; }
        public bool IsRequireRemark { get; set; }
        public string Module { get; set; }
    }
}
