/*
 * Cancels one stockup line of a shipping order. It loads the stored stockup detail, cancels its
 * task data and wave-pick task, lowers the order line's stocked-up quantity and resets its status,
 * then deletes the detail and returns a per-line SyncResult. A helper drops inventory rows already
 * held in _inventories, and a check rejects a pick record whose PICK_UDF10 carries the shipped
 * status name.
 */
using Quantum.Framework.Core.Utility;
using Quantum.Framework.Core.Helper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.Framework.Core.NetCore.StringHelper;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Microsoft.EntityFrameworkCore.Internal;
using Newtonsoft.Json;
using SCM.Contract.Level.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.WebApi;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Standard;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models.Level;
using SCM.WMS7.Service.WMSApiService;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework.WorkContextCore.ResloveExtensions.Unity;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Model.WavePickTaskData;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundFunction : BaseService
    {
        /// <summary>
        /// Removes from invList, in place, every row matching an entry in _inventories on LOT, LOC,
        /// LPN_ID and CASE_ID, so rows locked by an earlier pass are not allocated again.
        /// </summary>
        private void FilterAllocatedInvsForMoreAllocateRule(List<vinventory> invList)
        {
            if (!_inventories.Any())
                return;
            // Matches are gathered first and removed after the loop, because removing from invList
            // while enumerating it would throw.
            List<vinventory> nowInvs = new List<vinventory>();
            //先找出哪些库存是上次已经锁定的
            foreach (var inv in invList)
            {
                if (_inventories.Any(n => n.LOT == inv.LOT && n.LOC == inv.LOC && n.LPN_ID == inv.LPN_ID && n.CASE_ID == inv.CASE_ID))
                {
                    nowInvs.Add(inv);
                }
            }
            invList.RemoveAll(nowInvs);
        }

        public SyncResult ExecuteCancelStockup(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, shipping_stockup_detail item, string userID)
        {
            List<SyncResult> results = new List<SyncResult>();
            var _orderRepo = unity.Resolve<CrudRepository<shipping_order>>();
            var _orderDetailRepo = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var _pickRepo = unity.Resolve<CrudRepository<shipping_stockup_detail>>();
            var pickService = unity.Resolve<OutboundCommonMethod>();
            var _outboundFunction = unity.Resolve<OutboundFunction>();
            var _invtransrecord = unity.Resolve<InvTransRecord>();
            TaskControlService _ITaskControlService = unity.Resolve<TaskControlService>();
            WavePickTaskService _IWavePickTaskService = unity.Resolve<WavePickTaskService>();
            // The stockup detail is reloaded by order ID and line ID rather than trusting the
            // passed item; a missing row throws a BusinessException.
            var pickDetail = _pickRepo.GetByID(item.SHIPPING_ORDER_ID, item.LINE_ID);
            if (pickDetail == null)
            {
                throw new BusinessException(C.R("Outbound_000205"));
            }

            _ITaskControlService.CancelTaskData(pickDetail);

            // A BusinessException from the wave-pick cancel becomes an "N" result carrying its
            // message and code, so the order line and stockup detail are left unchanged.
            try
            {
                _IWavePickTaskService.Cancel(pickDetail);
            }
            catch (BusinessException bex)
            {
                return new SyncResult()
                {
                    WH_ID = item.WH_ID,
                    DATA_ID = item.SHIPPING_ORDER_ID,
                    DATA_LINE_ID = item.LINE_ID.ToString(),
                    IS_OK = "N",
                    ERROR_MSG = bex.Message,
                    ERROR_MSG_CODE = bex.MesssageCode
                };
            }

            shipping_order_detail dtl = _orderDetailRepo.GetByID(pickDetail.SHIPPING_ORDER_ID, pickDetail.ORDER_LINE_ID);
            //更改出库单明细备货数
            dtl.STOCKUP_QTY = CommonMethod.GetDecReduce(dtl.STOCKUP_QTY, pickDetail.GetDetailStockupQty());
            // The reduced quantity is clamped at zero, so a reduction that would give -1 ends as 0
            // with status New, while a remainder of 6 gives PartStockup.
            if (dtl.STOCKUP_QTY < 0) dtl.STOCKUP_QTY = 0;
            dtl.STOCKUP_STATUS_SC = dtl.STOCKUP_QTY == 0 ? OrderStockupStatus.New : OrderStockupStatus.PartStockup;
            // After the clamp this only holds at exactly zero, clearing the manual-stockup flag
            // once nothing stays stocked up.
            if (dtl.STOCKUP_QTY <= 0)
                dtl.IS_MANUAL_STOCKUP = "N";
            _pickRepo.Delete(pickDetail);
            _orderDetailRepo.Update(dtl);
            results.Add(new SyncResult()
            {
                WH_ID = item.WH_ID,
                DATA_ID = item.SHIPPING_ORDER_ID,
                DATA_LINE_ID = item.LINE_ID.ToString(),
                IS_OK = "Y",
                ERROR_MSG = ""
            });
            // The list only ever holds this one success entry.
            return results[0];
        }

        private void CheckIsShipping(shipping_pick_detail pickInfo)
        {
            // Throws when PICK_UDF10 equals the text of OrderStatus.Shipped.
            if (OrderStatus.Shipped.ToString() == pickInfo.PICK_UDF10) //正在发货
            {
                throw new BusinessException(C.R("正在发货"));
            }
        }
    }
}
