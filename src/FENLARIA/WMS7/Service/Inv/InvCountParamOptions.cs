using SCM.WMS7.DTO.Other;
using FENLARIA.WMS7.DTO.Other;

namespace FENLARIA.WMS7.Service.Inv
{
    /// <summary>
    ///  库存问题
    /// </summary>
    public class InvCountParamOptions
    {
        /// <summary>
        /// Storage location for this count step; nothing here validates it, so it stays null unless
        /// set.
        /// </summary>
        public string Loc { get; set; }
        /// <summary>
        /// 常规盘点、暂存盘点、二级审核 扫描信息
        /// </summary>
        public InvCountScanPara ScanInfo { get; set; }
        /// <summary>
        /// Task and count identifiers are separate strings and are not checked against each other
        /// here.
        /// </summary>
        public string InvCountTaskId { get; set;  }
        public string InvCountId { get; set; }
        /// <summary>
        /// Detail type is a free string; allowed values are not enforced in this class.
        /// </summary>
        public string InvCountDetailType { get;set; }
        /// <summary>
        /// 是否按分配的货位 盘点
        /// </summary>
        public bool IsFilterByAssign { get; set;}
        /// <summary>
        /// 是否按分配的货位 盘点 外加未分配的货位
        /// </summary>
        public bool IsFilterByAssignIncludeNoAssign { get;set; }
    }
}
