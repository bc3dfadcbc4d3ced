/*
 * Builds, from the cached shipping order data, a map of pick detail to quantity and hands it to an
 * inventory-move pick processor. The caller supplies that processor through SetInvMovePickProcess
 * and may switch on shipped quantities through IsIncludeShippedQty, and both must be set before
 * Exceute, which only reads them.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using Quantum.FrameWorkCore.Validation;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Allocation;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Inv.Unhold;
using SCM.WMS7.Service.Common.Cache;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Consumer.Service;
using SCM.WMS7.Model.Enums.Hold;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other.BackendTask;
using SCM.WMS7.DTO.Sys;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.LogProvider;
using Quantum.Applications;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;

namespace SCM.WMS7.Service.Common.Processor.PreProcess
{
    /// <summary>
    /// 处理出库单明细的前置处理方法
    /// shipping_pick_detail
    /// </summary>
   public class InvMovePickPreProcess: ICommandProcessor
    {
        #region 构造函数 属性定义
        IHasQtyDataProcessor<shipping_pick_detail > invMovePickProcess;
        CacheShippingOrderRelatedData relatedData;
        bool isIncludeShippedQty;
        public InvMovePickPreProcess(

           CacheShippingOrderRelatedData relatedData
         )
        {
           
            this.relatedData = relatedData;
        }

        public void SetInvMovePickProcess(IHasQtyDataProcessor<shipping_pick_detail> invMovePickProcess)
        {
            this.invMovePickProcess = invMovePickProcess;
        }

        public void IsIncludeShippedQty(bool isIncludeShippedQty)
        {
            this.isIncludeShippedQty = isIncludeShippedQty;
        }



        #endregion

        public void Exceute()
        {
            // With no processor set, nothing is computed or passed on.
            if (invMovePickProcess == null) return;

            // A pick is kept when PICKED_QTY > 0, or SHIPPED_QTY > 0 with the flag on; a null
            // PICKED_QTY fails that test and counts as 0 in the sum. Example: picked 3, shipped 2
            // gives 5 with the flag and 3 without; picked 0, shipped 2 is skipped without the
            // flag. Keys are the pick objects themselves, so the same instance appearing twice
            // would make ToDictionary throw.
            invMovePickProcess.SetProcessData(relatedData.GetPicks().Where(n => n.PICKED_QTY > 0 || (isIncludeShippedQty && n.SHIPPED_QTY > 0)).ToDictionary(n => n, n => (n.PICKED_QTY ?? 0) + (isIncludeShippedQty ? (n.SHIPPED_QTY ?? 0) : 0)));
            
           
        }
    }
}
