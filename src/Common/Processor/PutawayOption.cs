namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 上架选项
    /// </summary>
    public class PutawayOption
    {
        /// <summary>
        /// 是否拆分剩余数量
        /// </summary>
        public bool IsSplit { get; set; }

        /// <summary>
        /// 是否生成失败数据
        /// </summary>
        public bool IsAssign { get; set; }

        /// <summary>
        /// Rdh GUID
        /// </summary>
        public string RdhGUID { get; set; }

        /// <summary>
        /// LPNID
        /// </summary>
        public string LpnId { get; set; }

        /// <summary>
        /// toLpnID
        /// </summary>
        public string ToLpnId { get; set; }

        /// <summary>
        /// 已操作是记录下操作信息PackDetailKey
        /// </summary>
        public SCM.WMS7.DTO.Other.PackDetailKey PackInfo { get; set; }

        /// <summary>
        /// 生成任务明细类型：默认总部
        /// </summary>
        public bool IsGeneralPutawayTaskDetail { get; set; } = true;
    }
}
