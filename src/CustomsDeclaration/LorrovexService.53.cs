/*
 * Part of the Lorrovex customs-declaration service that edits packing plans and tally work-order
 * quantities and reads tally and shipping data. The two update methods load rows from _repo and
 * take a QuantumLockManager lock built from the work order id (and, for case types, the case id).
 * They then change fields on the loaded entities and save them with one _unitofWork.Commit inside
 * the lock. The four paged getters each read one entity type and map it to its query DTO.
 * GetShippingOrderStockupInfo gathers the current user's unfinished designated stockup lines,
 * fetches their shipping orders in pages of 1000, orders them by latest designation, and then
 * applies the caller's own filter and paging in memory.
 */
using Quantum.Applications;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Extensions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Utility;
using Quantum.Framework;
using SCM.WMS7.DTO.ConvertUnitOfQty;
using SCM.WMS7.DTO.CustomsDeclaration.LORROVEX;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.LocationChange;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.SkuHistory;
using SCM.WMS7.DTO.StockBalanceDetail;
using SCM.WMS7.DTO.TallyWaveOrder;
using SCM.WMS7.DTO.TallyWorkOrder;
using SCM.WMS7.DTO.WavingOperation;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.FunctionStatusProxyService;
using SCM.WMS7.Service.IService.Common;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.IService.StockBalanceDetail;
using SCM.WMS7.Service.IService.SystemSetting;
using SCM.WMS7.Service.SkuHistory;
using SCM.WMS7.Service.SystemSetting;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        /// <summary>
        /// Changes the case type of one packing-plan case and copies the new type into
        /// CHILD_CASE_TYPE of its plan details, and also of its actual details when WORK_STATUS is
        /// above 10. When spu is true, the target is the SPU-mode row matching casetype and SEQ_NO.
        /// Otherwise that row only locates the parent, and the target is its SKU-mode child
        /// matching skuCaseType and skuSeqNo. If either lookup finds nothing, the method returns
        /// without locking or changing anything.
        /// </summary>
        public void UpdateCaseType(string id, string casetype, string NEWCASE_ID, int SEQ_NO, bool spu, string skuCaseType, int skuSeqNo)
        {
            var datas = _repo.GetByQuery<tally_work_packing_plan>(x => x.WORK_ORDER_ID == id, true);
            var data = datas.Find(x => x.CASE_TYPE == casetype && x.SEQ_NO == SEQ_NO && x.CREATE_MODE == "SPU");
            if (!spu && data != null)
            {
                data = datas.Find(x => x.PARENT_CASE_ID == data.CASE_ID && x.CASE_TYPE == skuCaseType && x.SEQ_NO == skuSeqNo && x.CREATE_MODE == "SKU");
            }
            if (data != null)
            {
                // The lock is taken only after the target row is found, so its CASE_ID can be part
                // of the lock; the warehouse id is set on the proxy before Lock is called.
                using (var quantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Create", id, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes, data.CASE_ID))
                {
                    quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(_unity));
                    quantumLockManagerProxy.Lock();
                    data.CASE_TYPE = NEWCASE_ID;
                    this.FullCartonInfo(data);
                    List<tally_packing_plan_detail> tallypackingplanDetails = null;
                    // A child case appears in the detail tables under its parent's CASE_ID, with
                    // its own id in CHILD_CASE_ID, so the query differs; a top-level case matches
                    // on CASE_ID alone.
                    if (data.IS_CHILD_CASE_ID == "Y")
                    {
                        tallypackingplanDetails = this._repo.GetByQuery<tally_packing_plan_detail>(x => x.WORK_ORDER_ID == id && x.CASE_ID == data.PARENT_CASE_ID && x.CHILD_CASE_ID == data.CASE_ID, true);
                    }
                    else
                    {
                        tallypackingplanDetails = this._repo.GetByQuery<tally_packing_plan_detail>(x => x.WORK_ORDER_ID == id && x.CASE_ID == data.CASE_ID, true);
                    }
                    foreach (var item in tallypackingplanDetails)
                    {
                        item.CHILD_CASE_TYPE = NEWCASE_ID;
                    }
                    // Actual packing details change only when WORK_STATUS exceeds 10; at 10 or
                    // below only the plan details are updated.
                    if (data.WORK_STATUS > 10)
                    {
                        List<tally_packing_actual_detail> tallypackingplanDetails2 = null;
                        if (data.IS_CHILD_CASE_ID == "Y")
                        {
                            tallypackingplanDetails2 = this._repo.GetByQuery<tally_packing_actual_detail>(x => x.WORK_ORDER_ID == id && x.CASE_ID == data.PARENT_CASE_ID && x.CHILD_CASE_ID == data.CASE_ID, true);
                        }
                        else
                        {
                            tallypackingplanDetails2 = this._repo.GetByQuery<tally_packing_actual_detail>(x => x.WORK_ORDER_ID == id && x.CASE_ID == data.CASE_ID, true);
                        }
                        foreach (var item in tallypackingplanDetails2)
                        {
                            item.CHILD_CASE_TYPE = NEWCASE_ID;
                        }
                    }

                    // None of the edited rows are passed to _repo.Update; this Commit is the only
                    // save call, and it runs while the lock is still held.
                    this._unitofWork.Commit();
                }
            }

        }

        /// <summary>
        /// Writes new completed packing quantities onto the order's detail lines, matched by
        /// LINE_ID, and reduces each line's CAN_PACKING_QTY by that completed quantity. Example: a
        /// line with CAN_PACKING_QTY 10 that receives COMPLETE_PACKING_QTY 4 ends with 4 completed
        /// and 6 packable.
        /// </summary>
        public void UpdateTallyWorkDetailQty(List<DTO.CustomsDeclaration.LORROVEX.UpdateTallyWorkDetailQtyDTO> datas, string orderid)
        {
            // All detail lines of the order are loaded once, and each incoming DTO is matched
            // against this list in memory.
            var tallyWorkOrder = _repo.GetByQuery<tally_work_order_detail>(x => x.WORK_ORDER_ID == orderid, true);
            using (var quantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Create", orderid, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
            {
                quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(_unity));
                quantumLockManagerProxy.Lock();
                foreach (var item in datas)
                {
                    var entity = tallyWorkOrder.FirstOrDefault(x => x.LINE_ID == item.LINE_ID);
                    entity.COMPLETE_PACKING_QTY = item.COMPLETE_PACKING_QTY;
                    // The subtraction reads the value assigned on the line above, so it takes away
                    // the incoming quantity rather than the line's earlier completed quantity.
                    entity.CAN_PACKING_QTY = entity.CAN_PACKING_QTY - entity.COMPLETE_PACKING_QTY;
                    _repo.Update(entity);
                }

                // A single Commit saves every updated line after the loop, inside the lock.
                _unitofWork.Commit();
            }
        }

        /// <summary>
        /// Each of the four getters reads one page of its entity type using the caller's
        /// SearchParameters and maps that page to its DTO list through WmsAutoMapper.
        /// </summary>
        public List<TallyWorkOrderDetailQueryDTO> GetTallyWorkOrderDetail(SearchParameters searchParameters)
        {
            var tallywork = _repo.GetByPage<tally_work_order_detail>(searchParameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<tally_work_order_detail>, List<TallyWorkOrderDetailQueryDTO>>(tallywork);
        }
        public List<TallyWorkPackingPlanQueryDTO> GetTallyWorkOrderPackingPlan(SearchParameters searchParameters)
        {
            var tallywork = _repo.GetByPage<tally_work_packing_plan>(searchParameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<tally_work_packing_plan>, List<TallyWorkPackingPlanQueryDTO>>(tallywork);
        }
        public List<TallyPackingPlanDetailQueryDTO> GetTallyPackingPlanDetail(SearchParameters searchParameters)
        {
            var tallywork = _repo.GetByPage<tally_packing_plan_detail>(searchParameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<tally_packing_plan_detail>, List<TallyPackingPlanDetailQueryDTO>>(tallywork);
        }
        public List<TallyPackingActualDetailQueryDTO> GetTallyPackingActualDetail(SearchParameters searchParameters)
        {
            var tallywork = _repo.GetByPage<tally_packing_actual_detail>(searchParameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<tally_packing_actual_detail>, List<TallyPackingActualDetailQueryDTO>>(tallywork);
        }

        /// <summary>
        /// Returns shipping orders that have stockup lines designated to the logged-in user and not
        /// yet fully picked, ordered by each order's latest DESIGNATE_DATE and then filtered and
        /// paged by the caller's SearchParameters. With no such lines it returns an empty list.
        /// </summary>
        public List<ShippingOrderQueryDTO> GetShippingOrderStockupInfo(SearchParameters search)
        {
            var resultData = new List<ShippingOrderQueryDTO>();
            var uncompletedStatus = new[] { OrderStockupStatus.New, OrderStockupStatus.PartStockup };

            // The caller's QueryModel and its Items are filled in when null because they are
            // applied as a filter near the end.
            if (search.QueryModel == null) search.QueryModel = new QueryModel();

            if (search.QueryModel.Items == null) search.QueryModel.Items = new List<ConditionItem>();

            // 增加条件
            var stockupDetails = _repo.GetQueryableByQuery<shipping_stockup_detail>(o => o.DESIGNATE_BY == this.LoginUser.UserID && o.IS_DESIGNATE == "Y" && ((o.PICKED_QTY < o.STOCKUP_QTY) || (o.PICKED_QTY == o.STOCKUP_QTY && o.STOCKUP_QTY == (decimal?)0)) && uncompletedStatus.Contains(o.STOCKUP_STATUS_SC)).ToList();

            // A line counts as unfinished when PICKED_QTY is below STOCKUP_QTY, or when both are
            // zero, and its STOCKUP_STATUS_SC is New or PartStockup.
            if (stockupDetails.Any())
            {
                var orderIds = stockupDetails.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                // 在获取出库单列表，支持分页
                var searchDetails = new SearchParameters()
                {
                    PageInfo =
                    {
                        CurrentPage = 1,
                        PageSize = 1000,
                        SortField = "SHIPPING_ORDER_ID ASC"
                    }
                };
                // The nested PageInfo initializer and this Items.Add rely on the SearchParameters
                // constructor already creating PageInfo and QueryModel.Items.
                searchDetails.QueryModel.Items.Add(new ConditionItem() { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.Contains, Value = orderIds });
                var nowStockupOrderDatas = new List<ShippingOrderQueryDTO>();
                // Pages are read until one is empty or holds fewer than 1000 rows. Example: 2300
                // matching orders give pages of 1000, 1000 and 300, and reading stops after the
                // third; exactly 2000 needs a third, empty read to stop.
                while (true)
                {
                    var datas = Mapper.Map<List<v_shipping_list>, List<ShippingOrderQueryDTO>>(_repo.GetByPage<v_shipping_list>(searchDetails).ToList());
                    if (!datas.Any()) break;
                    nowStockupOrderDatas.AddRange(datas);
                    if (datas.Count < 1000) break;
                    searchDetails.PageInfo.CurrentPage++;
                }

                // Each distinct order id is paired with its latest DESIGNATE_DATE, sorted
                // ascending, and replaced by its view row; ids with no row in v_shipping_list are
                // dropped.
                resultData = stockupDetails.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList().Select(s => new
                {
                    s,
                    //最大指定日
                    DESIGNATE_DATE = stockupDetails.Where(g => g.SHIPPING_ORDER_ID == s).Max(m => m.DESIGNATE_DATE)
                }).OrderBy(o => o.DESIGNATE_DATE).ToList().Select(s => (nowStockupOrderDatas.FirstOrDefault(w => w.SHIPPING_ORDER_ID == s.s))).Where(w => w != null).ToList();

                int total = 0;
                // pageIndex is a row offset, not a page number: page 3 with PageSize 20 gives 40.
                int pageIndex = (search.PageInfo.CurrentPage - 1) * search.PageInfo.PageSize;
                int pageSize = search.PageInfo.PageSize;

                // The caller's conditions and sort apply only to this in-memory list of
                // already-selected orders; the count returned through total is not used.
                resultData = Pagination<ShippingOrderQueryDTO>.PageList(resultData.AsQueryable().Where(search.QueryModel, ""), pageIndex, pageSize, search.PageInfo.SortField, search.PageInfo.SortDirection, out total, true).ToList();
            }

            return resultData.ToConvertValue<List<ShippingOrderQueryDTO>>(true, 5);
        }

    }
}
