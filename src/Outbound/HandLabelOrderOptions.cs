namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 手工贴标出库工作台
    /// </summary>
    public class HandLabelOrderOptions
    {
        /// <summary>
        /// 点击空托后是否不审核标签打印记录，而直接发起呼叫
        /// </summary>
        public bool IsAllowCodeTrayWithoutPrint { get; set; }
    }
}
