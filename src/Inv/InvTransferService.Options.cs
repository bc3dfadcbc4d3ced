/*
 * Adds no members to the partial inventory transfer service class, and defines an options object
 * that callers fill in to configure a transfer or allocation run. Every option is a public
 * auto-property with no validation, so any combination of values can be set. Apart from
 * IsUpdateOrder, which starts true, each option starts at its type's default (false or null) until
 * a caller sets it.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Tools;
using SCM.WMS7.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.Interface.Service;
using SCM.WMS7.Service.IService;

using SCM.WMS7.DTO.Add;
using SCM.WMS7.DTO.Edit;
using SCM.Contract.IService;
using Quantum.FrameWorkCore.NetCore;
using SCM.WMS7.Service.Inv.Access;
using Microsoft.EntityFrameworkCore;
using static SCM.WMS7.Service.Common.CommonMethod;
using Quantum.FrameWorkCore.UserSession;
namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 库存转移数据服务实现层
    /// </summary>
    public partial class InvTransferService :BaseService, IInvTransferService
    {
    }

    /// <summary>
    /// 按策略分配库存参数
    /// </summary>
    public  class InvTransferServiceOptions
    {
        /// <summary>
        /// 判断是否全部转移
        /// </summary>
        public bool IsAllInvTransfer { get; set; }

        /// <summary>
        /// 转移到空的库存属性
        /// </summary>
        public List<string> ToEmptyLotFields { get; set; }

        /// <summary>
        /// 是否忽略状态判断，强制转移
        /// </summary>
        public bool IsIgnoreStatusCheck { get; set; }

        /// <summary>
        /// Like the other flags without an initializer, this reads false on a new options object,
        /// so a caller must turn it on explicitly.
        /// </summary>
        public bool IsAllocateInvByRotationRuleId { get; set; }

        public bool IsWholeLpnMove { get; set; }

        /// <summary>
        /// The explicit false initializer changes nothing, since a bool already defaults to false.
        /// </summary>
        public bool IsCheckLpnDetail { get; set; } = false;

        /// <summary>
        /// Being nullable lets an unset step (null) be told apart from an explicit step of zero.
        /// </summary>
        public int? ProcessStep { get; set; }

        /// <summary>
        /// These three strings have no initializer and stay null until assigned.
        /// </summary>
        public string TransferModeSC { get; set; }
        public string TransferTypeSC { get; set; } 
        public string TransferReasonSC { get; set; }

        /// <summary>
        /// 判断是否允许部分分配
        /// </summary>
        public bool IsAllowedPartAllocate { get; set; }

        //20231023 新增属性 判断是否进行库存剩余判断
        public bool IsNotCheckInv { get; set; }

        //20231216 新增属性 Customier处理时按此策略分配来源库存
        public string CustomerProcessInvsByAllocateStrategyId { get; set; }
        /// <summary>
        /// 是否分配指定批次号
        /// </summary>
        public bool IsAssignLot {  get; set; }

        /// <summary>
        /// 更新标识，分配次数大于1的时候标识
        /// </summary>
        public bool IsUpdateOrder { get; set; } = true;
    }
}
