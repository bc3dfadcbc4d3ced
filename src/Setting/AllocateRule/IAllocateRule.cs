using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Setting.AllocateRule
{
    /// <summary>
    /// Working state for one inventory record while it is being allocated.
    /// </summary>
    public class AllocateInvData
    {
        /// <summary>
        /// 与库存查询出来的信息保持一致.
        /// </summary>
        public vinventory Inv { get; set; }

        /// <summary>
        /// 已分配数量.
        /// </summary>
        public decimal AllocatedQty { get; set; }

        /// <summary>
        /// 包装明细记录.
        /// </summary>
        public pack_detail PackDetail { get; set; }

        /// <summary>
        /// Y/N 整托盘拣货.
        /// </summary>
        public string WholeCaseFlag { get; set; }

        /// <summary>
        /// 补货相关.
        /// </summary>
        public sku_replenishment SkuRep { get; set; }

        /// <summary>
        /// 未找到目标库位时使用的占位符.
        /// </summary>
        public string ToLocPlaceHolder { get; set; }

        /// <summary>
        /// 当前使用的分配规则.
        /// </summary>
        public allocate_rule_detail Rule { get; set; }

        /// <summary>
        /// 当前库存匹配到分配规则的自定义设置.
        /// </summary>
        public UDFSettingDTO UDF { get; set; }

        /// <summary>
        /// 存放此次分配时，需要匹配的字段名称
        /// 因为会分为细节匹配和粗略匹配，所以，这里也会动态进行增减。
        /// </summary>
        public List<string> DiffFields { get; set; }
    }

    /// <summary>
    /// Options passed to a single allocation call. OrderId and LineId identify the source order
    /// line.
    /// </summary>
    public class AllocateInvOptions
    {
        /// <summary>
        /// 包装相关ID.
        /// </summary>
        public string PackId { get; set; }

        /// <summary>
        /// 在库存的AllocateControl里面的更新处理方式.
        /// </summary>
        public string AllocateControl { get; set; }

        /// <summary>
        /// 由什么单据产生的分配.
        /// </summary>
        public string OrderId { get; set; }

        /// <summary>
        /// 由什么单据产生的分配的行号.
        /// </summary>
        public decimal LineId { get; set; }

        /// <summary>
        /// 分配时记录分配明细.
        /// </summary>
        public bool RecordAllocatedInv { get; set; }

        /// <summary>
        /// 以供执行计划使用，实际执行按码盘确认量操作库存. 
        /// True：要做反向处理，将分配的可用量还原.
        /// False：不做处理.
        /// </summary>
        public bool IsKeepInvAvailableQty { get; set; }

        /// <summary>
        /// 根据轮转规则找代替库存的情况.
        /// </summary>
        public string RotationRuleId { get; set; }

        /// <summary>
        /// 分配数量.
        /// </summary>
        public decimal Qty { get; set; }
    }
}
