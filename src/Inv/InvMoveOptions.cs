using System.Collections.Generic;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// Options for a stock move. A new instance skips the count-detection check, saves dynamic
    /// attributes and checks that the move quantity matches the serial sum; every other flag starts
    /// false and every reference starts null.
    /// </summary>
    public class InvMoveOptions
    {
        public InvMoveOptions()
        {
            // These three defaults are set in the constructor, while IsAppointInv is set by its
            // initializer, so both places must be checked when changing defaults.
            IsDisableDetect = true;
            //默认保存动态属性
            IsSaveUdf = true;
            // Stays on unless a caller turns it off, so serial moves are checked against their
            // quantity by default.
            CheckMoveQtyIsMatchSerialSum = true;
        }
        /// <summary>
        /// 自动移库默认只装载库存
        /// </summary>
        public bool IsAppointInv { get; set; } = true;
        /// <summary>
        /// 移库异常库存占用的库位
        /// </summary>
        public bool IsHoldToLoc { get; set; }
        /// <summary>
        /// 是否跳过盘点动态验证
        /// </summary>
        public bool IsDisableDetect { get; set; }
        /// <summary>
        /// 是否保存动态属性,默认：保存 IsSaveUdf=true
        /// </summary>
        public bool IsSaveUdf { get; set; }
        /// <summary>
        /// 装载质检包
        /// </summary>
        public string InvPackId { get; set; }
        /// <summary>
        /// 轮换规则ID
        /// </summary>
        public string RotationRuleId { get; set; }
        /// <summary>
        /// 移库模式
        /// </summary>
        public string MoveModeSC { get; set; }
        /// <summary>
        /// 移库类型
        /// </summary>
        public string MoveTypeSC { get; set; }
        /// <summary>
        /// 移库原因
        /// </summary>
        public string MoveReasonSC { get; set; }
        /// <summary>
        /// 移库原因备注
        /// </summary>
        public string MoveReasonDescr { get; set; }
        /// <summary>
        /// 额外占用量 表示移库时除了移库数量的额外占用 现在主要用户处理冻结库存再开的情况
        /// 库位 - 占用数量
        /// </summary>
        public Dictionary<string, decimal> OccupyInvs { get; set; }
        /// <summary>
        /// 匹配目标库存时忽略的LOT属性，TO_XX目标属性
        /// 比如发现lot_att，下游并不处理，移库时忽略
        /// </summary>
        public List<string> IgnoreMatchInvLotFields { get; set; }

        /// <summary>
        /// 是否忽略外箱 cross move
        /// </summary>
        public bool IsIgnoreCase { get; set; }
        /// <summary>
        /// 是否是序列号移库
        /// </summary>
        public bool IsSerialMove { get; set; }
        /// <summary>
        /// 移库到空LPN或者外箱
        /// </summary>
        public bool IsMoveToEmptyLpnCase { get; set; }
        /// <summary>
        /// 整托移动，比如出站到站台会用到
        /// 整个托盘都移走 而不管剩余数量
        /// </summary>
        public bool IsWholeLpnMove { get; set; }
        /// <summary>
        /// 移库时需要检查LPN_DETAIL，是否有剩余库存
        /// </summary>
        public bool IsCheckLpnDetail { get; set; }
        /// <summary>
        /// 用来区分当前处于哪一步处理移库，
        /// 默认值是1，表示创建->详细->确认
        /// 0处理：只创建，不确认
        /// -1处理：详细-》确认
        /// </summary>
        public int ProcessStep { get; set; } = 1;
        /// <summary>
        /// 忽略移库状态
        /// 走sp移库时，传true 其它的默认 false
        /// 为真时，就不需要 移库状态状态管理起作用了，以及不需要进行动态视图的绑定
        /// </summary>
        public bool IsIgnoreMoveStatus { get; set; }
        /// <summary>
        /// 是否自动生成任务
        /// 任务业务单号是移库单号
        /// </summary>
        public string IsGenrateTask { get; set; }
        /// <summary>
        /// 检查移动数量和序列号数量一致
        /// </summary>
        public bool CheckMoveQtyIsMatchSerialSum { get; set; }
        /// <summary>
        /// 检查数据库是否存在序列号
        /// 当序列号来源是RF时设置 true
        /// </summary>
        public bool CheckInvSerialIsExists { get; set; }
        /// <summary>
        /// 移库确认时忽略校验目标库位是否被禁用的情况，例如库位冻结，库位盘点冻结，仅创建的移库单验证库位可用性，存在盘点已创建但盘点确认以前发生对冻结后库位的移库行为，无法还原会导致盘点不到问题
        /// </summary>
        public bool IsConfirmIgnoreValidateToLoc { get; set; }
        /// <summary>
        /// 允许新建目标库位为空
        /// </summary>
        public bool IsCreateAllowToLocNull { get; set; }
        /// <summary>
        /// 灰盒模式单个箱数的移库，兼容上架策略
        /// 仅用于灰盒，目前支持到托盘和箱维度的移库，不支持移库到软框
        /// </summary>
        public bool IsSupportGrayBoxMode { get; set; }
        /// <summary>
        /// Who confirmed the move; no default is set here, so it stays null unless a caller assigns
        /// it.
        /// </summary>
        public string MoveConfirmBy { get; set; }
        /// <summary>
        /// 是否处理LPN明细
        /// </summary>
        public bool IsProcessLpnDetail { get; set; }

        /// <summary>
        /// Dynamic attribute settings for the move; null unless a caller assigns it.
        /// </summary>
        public UDFSettingDTO UdfSetting { get; set; }
    }

}
