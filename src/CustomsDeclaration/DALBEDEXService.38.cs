/*
 * Allocates and picks the available stock at one location against the shipping orders of one
 * waybill. It loads inventory rows with positive available quantity, the waybill's orders, their
 * stock-up details and their pick details, then hands all of them to AllocateAndPick before
 * committing once.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService
    {
        public void AllocationByLoc(string loc, string wayno, string sord)
        {
            var now = System.DateTime.Now;
            // The start entry's elapsed figure is measured from the same moment, so it is near
            // zero; the end entry reports the whole run.
            WmsLogInfo("开始：AllocationByLoc", "", System.DateTime.Now.Subtract(now).TotalSeconds.ToString());

            // ProhibitCommit is paired with ResetCommit below, which runs only after
            // AllocateAndPick returns and just before the single Commit call.
            UnitOfWorkWrap.ProhibitCommit();

            LogEx.LogInfo("查询vinventory");

            var invs = _repo.GetByQuery<vinventory>(p => p.LOC == loc && p.AVAILABLE_QTY > 0, true, true);

            LogEx.LogInfo("查询shipping_order");

            var orders = _repo.GetByQuery<shipping_order>(p => p.WAYBILL_NO == wayno, true, false);

            var orderIds = orders.Select(d => d.SHIPPING_ORDER_ID);

            // Only stock-up rows in status 10 or 20 are passed on, while pick details are loaded
            // for every order of the waybill whatever their status.
            var stockups = _repo.GetByQuery<shipping_stockup_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID) && new[] { 10, 20 }.Contains(q.STOCKUP_STATUS_SC), true, false);

            var picks = _repo.GetByQuery<shipping_pick_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID), true, false);

            AllocateAndPick(invs, orders, stockups, picks, sord, true);

            UnitOfWorkWrap.ResetCommit();
            AppServiceCommon.Commit(this);

            WmsLogInfo("结束：AllocationByLoc", "", System.DateTime.Now.Subtract(now).TotalSeconds.ToString());
        }
    }
}
