/*
 * Moves LPN details with the logic of LpnDetailMoveAbstract, except that the target layer is reset
 * after the base pre-data check.
 */
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO.Other;
using System.Transactions;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.CustomsDeclaration.Dalvavex.ShippingOrder;

namespace SCM.WMS7.Service.CustomsDeclaration.Dalvavex
{
    public class SplitLpnDetailMoveAdditionalProcess : LpnDetailMoveAbstract
    {
        public SplitLpnDetailMoveAdditionalProcess(IWmsWorkContext workContext) : base(workContext)
        {
        }

        /// <summary>
        /// 自定义预数据校验
        /// </summary>
        protected override void CheckPreData()
        {
            // The base check runs first, so the reset below overrides any toLayer value it leaves.
            base.CheckPreData();
            toLayer = string.Empty;//自定义移动到的层级，为空的话就是默认达到最小存储单位
        }
    }
}
