/*
 * Holds two switches for an inventory count service: one says whether the database must be checked
 * for putaway stock, the other whether stock must be verified to exist. Both are plain
 * auto-properties with no logic of their own.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Extension;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.InboundManage;
using SCM.WMS7.Service.Stock;
using SCM.WMS7.Service.TransferManage;
using SCM.WMS7.Service.OutboundManage;
using SCM.WMS7.Service.WaveManage;
using SCM.WMS7.Service.Engine;
using SCM.WMS7.Service.SysManage;
using SCM.WMS7.Service.Common.Processor;
using System.Transactions;
using SCM.WMS7.Service.SkuManage;
using SCM.WMS7.Contract.IService.EngineService.Engine;
using SCM.WMS7.Service.EngineService.Inbound;
using SCM.WMS7.Service.EngineService.Inventory;
using SCM.Contract.WMS7.IService.EngineService.Inventory;
using SCM.Contract.WMS7.DTO.EngineService.Inventory;
using SCM.WMS7.Contract.IService.AutoService;
using SCM.WMS7.Contract.DTO.WaveManage;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// Both flags are false on a new instance, so a caller has to set each check it wants turned
    /// on.
    /// </summary>
    public class InvCountServiceOptions
    {
        /// <summary>
        /// 需要判断数据库中是否有上架库存
        /// </summary>
        public bool IsUsingAllRule { get; set; }
        /// <summary>
        /// 需要校验库存是否存在
        /// </summary>
        public bool IsVerifyInventory { get; set; }
    }
}
