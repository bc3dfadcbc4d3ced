/*
 * Settings bag with two boolean flags, both false unless a caller sets them.
 */
namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 拒收选项
    /// </summary>
    public class ReceiptDeclineOptions
    {
        public bool IsRecordUser { get; set; }
        public bool IsOnlyRecordLast { get; set; }
    }
}
