/*
 * Finds shipping orders with outstanding stockup work for the logged-in user, lets that user claim
 * unassigned stockup detail rows, and lets them release rows they hold. All three methods use the
 * shared repository and the login user's ID. The claim and release methods update every matching
 * row first and then commit once through the unit of work.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.ApplicationService;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SYVITIXService : BaseService, ICBDService, IAppService
    {
        /// <summary>
        /// 获取出货单号
        /// </summary>
        /// <param name="waveTemplateName"></param>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        public List<string> GetShippingOrderIds(string waveTemplateName,string customerId,string temp, QueryModel queryModel = null)
        {
            // A missing query model is replaced with an empty one so the conditions below can be
            // appended to it.
            if (queryModel == null)
            {
                queryModel = new QueryModel();
            }

            // An empty wave template name adds no wave filter, so orders from all waves are
            // considered.
            if (!string.IsNullOrEmpty(waveTemplateName))
            {
                queryModel.Items.Add(new ConditionItem
                {
                    Field = "WAVE_ID",
                    Method = QueryMethod.Equal,
                    Value = waveTemplateName
                });
            }

            // Conditions built from customerId and temp go into the same query model before it is
            // applied.
            FillCondition(customerId, temp, queryModel);

            var stockupStatus = new List<int> { OrderStockupStatus.PartStockup, OrderStockupStatus.Stockup };
            var validOrderStatus = new List<int> { OrderStatus.Shipped, OrderStatus.Allocated, OrderStatus.Picked, CommonStatus.Closed, CommonStatus.Cancelled };
            // Keeps orders that are partly or fully stocked up and whose order status is outside
            // the excluded set, then applies the query model's conditions.
            var orderIds = _repo.GetQueryableByQuery<v_shipping_list>(p => stockupStatus.Contains(p.STOCKUP_STATUS_SC) && !validOrderStatus.Contains(p.ORDER_STATUS_SC), false).Where(queryModel, "").Select(p => p.SHIPPING_ORDER_ID).ToList();

            if (!orderIds.Any())
            {
                // Returning early skips the detail query when no order qualifies.
                return new List<string>();
            }

            // Returns one ID per open detail row that is unassigned or held by the current user,
            // with no Distinct. An order with two such rows appears twice.
            return _repo.GetQueryableByQuery<shipping_stockup_detail>(p => p.STOCKUP_QTY > p.PICKED_QTY && orderIds.Contains(p.SHIPPING_ORDER_ID) && (string.IsNullOrEmpty(p.DESIGNATE_BY) || p.DESIGNATE_BY==LoginUser.UserID), false).Select(p => p.SHIPPING_ORDER_ID).ToList();
        }


        /// <summary>
        /// 认领任务
        /// </summary>
        /// <param name="orderIds"></param>
        public void AssignStockupTask(List<string> orderIds)
        {
            // Only unassigned rows that still have quantity left to pick can be claimed.
            var needEditStockupDetail=_repo.GetByQuery<shipping_stockup_detail>(p=>p.STOCKUP_QTY>p.PICKED_QTY && orderIds.Contains(p.SHIPPING_ORDER_ID) && string.IsNullOrEmpty(p.DESIGNATE_BY),true,false);
            needEditStockupDetail.CheckExists();

            foreach (var item in needEditStockupDetail)
            {
                item.DESIGNATE_BY = LoginUser.UserID;
                item.DESIGNATE_DATE = DateTime.Now;
                item.IS_DESIGNATE = "Y";
                AutoFillModelData(item);
                _repo.Update(item);
            }
            // All claims are saved together in one commit.
            _unitofWork.Commit();
        }

        /// <summary>
        /// 释放任务
        /// </summary>
        /// <param name="orderIds"></param>
        public void FreeStockupTask(List<string> orderIds)
        {
            // Only rows held by the current user, with nothing picked and stockup status code 10,
            // can be released.
            var needEditDetail = _repo.GetByQuery<shipping_stockup_detail>(p => p.PICKED_QTY==0 && p.STOCKUP_STATUS_SC==10 && orderIds.Contains(p.SHIPPING_ORDER_ID) && !string.IsNullOrEmpty(p.DESIGNATE_BY) && p.DESIGNATE_BY==LoginUser.UserID, true, false);
            needEditDetail.CheckExists();

            foreach (var item in needEditDetail)
            {
                // Clearing DESIGNATE_BY makes the row claimable again by AssignStockupTask.
                item.DESIGNATE_BY = null;
                item.DESIGNATE_DATE = null;
                item.IS_DESIGNATE = null;
                AutoFillModelData(item);
                _repo.Update(item);
            }

            _unitofWork.Commit();
        }

    }
}
