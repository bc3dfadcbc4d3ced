/*
 * Registers the ReceivedQtyCheck strategy and passes the work context to the base class; this
 * class does not override Check.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;

namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    /// <summary>
    /// 选择批次前 收货数量验证（末尾或打开收货的此收货数量与交接数量不一致验证）
    /// </summary>
    public class ReceivingStrategyReceivedQtyCheck : ReceivingStrategyValidation
    {
        public ReceivingStrategyReceivedQtyCheck(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        /// This strategy value is how the class is identified among the validations.
        /// </summary>
        public override DTO.Enum.ReceivingStrategy Strategy => DTO.Enum.ReceivingStrategy.ReceivedQtyCheck;
    }
}
