/*
 * Builds tally work orders from shipping orders, edits their packing plans and line quantities,
 * and serves paged queries over tally and stockup data. The flow is that AsyncTallyWorkOrder
 * checks a shipping order's status, then replaces its work order inside one commit. UpdateCaseType
 * and UpdateTallyWorkDetailQty take a named lock for the work order before writing and then
 * commit. FullCartonInfo refreshes a plan's dimensions and weights from the carton record. The
 * read methods rely on the shared _repo and on LoginUser, and GetShippingOrderStockupInfo merges
 * the current user's designated stockup rows with shipping list rows before paging them in memory.
 */
using Autofac;
using System;
using System.Linq;
using System.Collections.Generic;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.CustomsDeclaration.LORROVEX;
using Newtonsoft.Json;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.CustomsDeclaration
{
	/// <summary>
	/// 出境包税装卸服务接口的具体实现类
	/// </summary>
	public partial class LorrovexService : BaseService, ILorrovexService
    {
        /// <summary>
        /// Returns one DTO per work order found for the given IDs, with totals and a convergence
        /// status computed from preloaded plans, containers and pick rows, so the loop itself makes
        /// no repository calls.
        /// </summary>
        public List<TallyWorkOrderQueryDTO> GetTallyWorkOrderExtends(List<string> list)
        {
            var result = new List<TallyWorkOrderQueryDTO>();
            var orders = _repo.GetByIDs<tally_work_order>(y => y.WORK_ORDER_ID, list);
            var orderIds = orders.Select(y => y.SHIPPING_ORDER_ID).Distinct().ToList();

            var casePlans = _repo.GetByQuery<tally_work_packing_plan>(x => list.Contains(x.WORK_ORDER_ID));
            var caseids = casePlans.Select(x => x.CASE_ID).ToList();
            // Containers are matched by case ID, which links each packing plan case to its
            // shipping container row.
            var shippingContainers = _repo.GetByQuery<shipping_container>(x => caseids.Contains(x.SHIPPING_CONTAINER_ID), true, true);
            var shippingPick = _repo.GetByQuery<shipping_pick_detail>(x => orderIds.Contains(x.SHIPPING_ORDER_ID));

            foreach (var item in orders)
            {
                // Only top-level plans (IS_CHILD_CASE_ID "N") are summed, so child cases are not
                // counted twice in the weight and volume totals.
                var curCasePlans = casePlans.Where(c => c.WORK_ORDER_ID == item.WORK_ORDER_ID && c.IS_CHILD_CASE_ID == "N");
                // PICK_BY is taken from the first pick row of the shipping order; with no pick row
                // it stays an empty string.
                var curContainer = shippingPick.FirstOrDefault(c => c.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                var one = new TallyWorkOrderQueryDTO()
                {
                    WORK_ORDER_ID = item.WORK_ORDER_ID,
                    TOTAL_GROSS_WGT = curCasePlans.Sum(c => c.GROSS_WGT),
                    TOTAL_NET_WGT = curCasePlans.Sum(c => c.NET_WGT),
                    TOTAL_VOLUME = curCasePlans.Sum(c => c.VOLUME),
                    PICK_BY = curContainer == null ? "" : curContainer.PICKED_BY,
                    PT_STATUS_SC = "10",
                };

                // With no top-level plan the status keeps its default of "10".
                if (curCasePlans.Any())
                {
                    var cids = curCasePlans.Where(x => x.IS_CHILD_CASE_ID == "N").Select(x => x.CASE_ID).ToList();
                    var curLocs = shippingContainers.Where(x => cids.Contains(x.SHIPPING_CONTAINER_ID)).ToList();
                    // "10" when no container row was found or none has LOC_CONVERGE set; "30" when
                    // every found row has it and one row exists per case; otherwise "20". Example:
                    // 3 cases with 3 converged rows gives "30", and 2 of 3 converged gives "20".
                    if (!curLocs.Any() || !curLocs.Any(x => !string.IsNullOrEmpty(x.LOC_CONVERGE)))
                    {
                        one.PT_STATUS_SC = "10";
                    }
                    else if (!curLocs.Any(x => string.IsNullOrEmpty(x.LOC_CONVERGE)) && curLocs.Count == cids.Count)
                    {
                        one.PT_STATUS_SC = "30";
                    }
                    else
                    {
                        one.PT_STATUS_SC = "20";
                    }
                }
                result.Add(one);
            }
            return result;
        }

        /// <summary>
        /// 保存理货开工单ExtModel（判断是否可生成理货开工单、根据分拣单生成理货开工单，全部步骤）
        /// </summary>
        /// <param name="shippingOrderId">分拣单主键</param>
        /// <returns>错误信息</returns>
        public string AsyncTallyWorkOrder(string shippingOrderId)
        {
            //判断分拣单状态：如果分拣单状态不在可生成的状态范围内，则报错“订货单{0}不可以生成开工指令”
            var shippingOrder = _repo.GetByIDAsync<shipping_order>(shippingOrderId).Result;
            // An unknown ID or a status outside the allowed list raises a BusinessException with
            // the localized message filled with the order ID.
            if (shippingOrder == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("VALID_ORDER_SHIP_NOEXIT"), shippingOrderId));
            }
            var statusLimit = new List<int>() { OrderStatus.New, OrderStatus.Allocated, OrderStatus.Picked, OrderStatus.PartAllocated, OrderStatus.PartPicked };
            if (!statusLimit.Contains(shippingOrder.ORDER_STATUS_SC))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("VALID_CANT_CREATE_ORDER"), shippingOrderId));
            }

            //事务控制
            _unitOfWorkWrap.ProhibitCommit();

            // An existing work order can only be replaced while it is still New; otherwise the
            // call fails before anything is deleted.
            var entity = _repo.Get<tally_work_order>(c => c.SHIPPING_ORDER_ID == shippingOrderId, true);
            //存在理货开工单
            if (entity != null)
            {
                if (entity.WORK_STATUS != CommonStatus.New)
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("VALID_ORDER_CANT_REPLACE"), shippingOrderId));
                }
                DeleteTallyWorkOrderNew(entity.WORK_ORDER_ID);
            }
            // The delete and the create run while commits are prohibited, so both land in the
            // single Commit that follows ResetCommit.
            CreateTallyWorkOrderNew(shippingOrder);
            _unitOfWorkWrap.ResetCommit();
            _unitOfWorkWrap.Commit();
            // Success always returns null; failures are reported by exceptions, not by the
            // returned string.
            return null;
        }

        /// <summary>
        /// Copies dimensions and weights from the carton whose key is plan.CASE_TYPE, so CASE_TYPE
        /// must name an existing carton.
        /// </summary>
        private void FullCartonInfo(tally_work_packing_plan plan)
        {
            var box = _repo.GetByID<carton>(plan.CASE_TYPE);
            plan.WIDTH = box.WIDTH;
            plan.HEIGHT = box.HEIGHT;
            plan.LENGTH = box.LENGTH;
            plan.VOLUME = box.VOLUME;
            plan.GROSS_WGT = box.GROSS_WGT;
            plan.NET_WGT = box.NET_WGT;
            plan.TARE_WGT = box.TARE_WGT;

            // A zero carton volume is replaced by width times height times length, e.g. 0.4 × 0.3
            // × 0.5 gives 0.06.
            plan.VOLUME = plan.VOLUME == 0 ? plan.WIDTH * plan.HEIGHT * plan.LENGTH : plan.VOLUME;
        }

        /// <summary>
        /// 后台修改理货开工单箱型
        /// </summary>
        /// <param name="id">理货开工单主键</param>
        /// <param name="casetype">SPU方式对应理货包装计划用于匹配的原箱型</param>
        /// <param name="NEWCASE_ID">替换后新箱型</param>
        /// <param name="SEQ_NO">SPU方式对应理货包装计划用于匹配的原序号</param>
        /// <param name="spu">Y：按SPU装箱，N：按SKU装箱</param>
        /// <param name="skuCaseType">如果为按SKU装箱则传前端传入的SKU明细行的箱型用于匹配SPU层的包装计划详情箱型</param>
        /// <param name="skuSeqNo">如果为按SKU装箱则传前端传入的SKU明细行的序号用于匹配SPU层的包装计划详情序号</param>
        public void UpdateCaseType(string id, string casetype, string NEWCASE_ID, int SEQ_NO, bool spu, string skuCaseType, int skuSeqNo)
        {
            var plans = _repo.GetByQuery<tally_work_packing_plan>(x => x.WORK_ORDER_ID == id);
            // The SPU plan is matched first by case type, sequence number and SPU mode.
            var data = plans.Find(x => x.CASE_TYPE == casetype && x.SEQ_NO == SEQ_NO && x.CREATE_MODE == "SPU");
            // In SKU mode the match is narrowed to the SKU child plan under that SPU plan, using
            // the SKU case type and sequence. If either lookup finds nothing, the method returns
            // without any change.
            if (!spu && data != null)
            {
                data = plans.Find(x => x.PARENT_CASE_ID == data.CASE_ID && x.CASE_TYPE == skuCaseType && x.SEQ_NO == skuSeqNo && x.CREATE_MODE == "SKU");
            }
            if (data != null)
            {
                // The lock is keyed on the work order and the case ID and retries three times. The
                // using declaration releases it when the method ends.
                using var Loker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Create", id, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes, data.CASE_ID);
                Loker.SetWhId(CommonMethod.GetWhGid(_unity));
                Loker.Lock();

                //修改理货包装计划
                data.CASE_TYPE = NEWCASE_ID;
                // Setting CASE_TYPE before FullCartonInfo makes the dimensions and weights come
                // from the new carton.
                FullCartonInfo(data);

                //修改理货包装计划详情
                List<tally_packing_plan_detail> details = null;
                // A child case's plan details are stored under its parent case with CHILD_CASE_ID
                // set, so the query shape differs from a top-level case.
                if (data.IS_CHILD_CASE_ID == "Y")
                {
                    details = _repo.GetByQuery<tally_packing_plan_detail>(x => x.WORK_ORDER_ID == id && x.CASE_ID == data.PARENT_CASE_ID && x.CHILD_CASE_ID == data.CASE_ID);
                }
                else
                {
                    details = _repo.GetByQuery<tally_packing_plan_detail>(x => x.WORK_ORDER_ID == id && x.CASE_ID == data.CASE_ID);
                }
                foreach (var item in details)
                {
                    item.CHILD_CASE_TYPE = NEWCASE_ID;
                }

                // Actual packing details are only updated once the plan's WORK_STATUS is above 10;
                // before that, only the plan and plan details change.
                if (data.WORK_STATUS > 10)
                {
                    //修改理货包装实操详情
                    List<tally_packing_actual_detail> actDetails = null;
                    if (data.IS_CHILD_CASE_ID == "Y")
                    {
                        actDetails = _repo.GetByQuery<tally_packing_actual_detail>(x => x.WORK_ORDER_ID == id && x.CASE_ID == data.PARENT_CASE_ID && x.CHILD_CASE_ID == data.CASE_ID);
                    }
                    else
                    {
                        actDetails = _repo.GetByQuery<tally_packing_actual_detail>(x => x.WORK_ORDER_ID == id && x.CASE_ID == data.CASE_ID);
                    }
                    foreach (var item in actDetails)
                    {
                        item.CHILD_CASE_TYPE = NEWCASE_ID;
                    }
                }
                // The tracked entities changed above are saved here; no explicit Update call is
                // made for them.
                _unitofWork.Commit(true);
            }
        }

        /// <summary>
        /// 更新装箱数量
        /// </summary>
        /// <param name="datas"></param>
        /// <param name="orderid"></param>
        public void UpdateTallyWorkDetailQty(List<UpdateTallyWorkDetailQtyDTO> datas, string orderid)
        {
            // All lines of the order are loaded once and matched by LINE_ID in memory.
            var allDetails = _repo.GetByQuery<tally_work_order_detail>(c => c.WORK_ORDER_ID == orderid);

            // The order-level lock uses the same "Create" key family as UpdateCaseType, so these
            // writes are serialized with other locked work on that order.
            using var Loker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Create", orderid, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
            Loker.SetWhId(CommonMethod.GetWhGid(_unity));
            Loker.Lock();

            foreach (var item in datas)
            {
                // Each input LINE_ID is expected to exist on the order.
                var curDetail = allDetails.FirstOrDefault(x => x.LINE_ID == item.LINE_ID);
                curDetail.COMPLETE_PACKING_QTY = item.COMPLETE_PACKING_QTY;
                // The available quantity is reduced by the newly set completed quantity, e.g.
                // CAN_PACKING_QTY 10 and COMPLETE_PACKING_QTY 4 leaves 6.
                curDetail.CAN_PACKING_QTY = curDetail.CAN_PACKING_QTY - curDetail.COMPLETE_PACKING_QTY;
                _repo.Update<tally_work_order_detail>(curDetail);
            }

            // All line updates are saved in one commit after the loop.
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 查询：tally_work_order_detail
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<TallyWorkOrderDetailQueryDTO> GetTallyWorkOrderDetail(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            // The four query methods below share one pattern: they page the table with the
            // caller's search parameters, then map the rows to the matching DTO list.
            var userList = _repo.GetByPage<tally_work_order_detail>(searchParameters, "").ToList();
            return WmsAutoMapper.Mapper.Map<List<tally_work_order_detail>, List<TallyWorkOrderDetailQueryDTO>>(userList);
        }

        /// <summary>
        /// 查询：tally_work_packing_plan
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<TallyWorkPackingPlanQueryDTO> GetTallyWorkOrderPackingPlan(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            var userList = _repo.GetByPage<tally_work_packing_plan>(searchParameters, "").ToList();
            return WmsAutoMapper.Mapper.Map<List<tally_work_packing_plan>, List<TallyWorkPackingPlanQueryDTO>>(userList);
        }

        /// <summary>
        /// 查询：tally_packing_plan_detail
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<TallyPackingPlanDetailQueryDTO> GetTallyPackingPlanDetail(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            var userList = _repo.GetByPage<tally_packing_plan_detail>(searchParameters, "").ToList();
            return WmsAutoMapper.Mapper.Map<List<tally_packing_plan_detail>, List<TallyPackingPlanDetailQueryDTO>>(userList);
        }

        /// <summary>
        /// 查询：tally_packing_actual_detail
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<TallyPackingActualDetailQueryDTO> GetTallyPackingActualDetail(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            var userList = _repo.GetByPage<tally_packing_actual_detail>(searchParameters, "").ToList();
            return WmsAutoMapper.Mapper.Map<List<tally_packing_actual_detail>, List<TallyPackingActualDetailQueryDTO>>(userList);
        }

        /// <summary>
        /// Returns the orders grouped as High, Middle and then Low priority, each group sorted by
        /// SHIPPING_ORDER_ID. Orders with any other priority, including null, come last in the same
        /// order.
        /// </summary>
        public List<ShippingOrderQueryDTO> SortByOrderPriority(List<ShippingOrderQueryDTO> shippingList)
        {
            List<ShippingOrderQueryDTO> result = new List<ShippingOrderQueryDTO>();
            // Matching is exact, so for example "high" falls into the last group.
            string[] priority = { "High", "Middle", "Low" };
            result.AddRange(shippingList.Where(w => w.PRIORITY == priority[0]).OrderBy(a => a.SHIPPING_ORDER_ID).ToList());
            result.AddRange(shippingList.Where(w => w.PRIORITY == priority[1]).OrderBy(a => a.SHIPPING_ORDER_ID));
            result.AddRange(shippingList.Where(w => w.PRIORITY == priority[2]).OrderBy(a => a.SHIPPING_ORDER_ID));
            result.AddRange(shippingList.Where(w => !priority.Contains(w.PRIORITY)).OrderBy(a => a.SHIPPING_ORDER_ID));
            return result;
        }

        /// <summary>
        /// 根据当前用户备货任务获取储位
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        public List<string> GetLocByUserStockupTask(string orderId)
        {
            // Returns the locations of the current user's designated stockup rows for the order
            // whose status is in uncompletedStatus, sorted by PK_LOGICAL_LOC.
            List<string> locsList = _repo.GetQueryableByQuery<v_shipping_stockup_detail>(o => o.SHIPPING_ORDER_ID == orderId
                && o.DESIGNATE_BY == LoginUser.UserID && o.IS_DESIGNATE == "Y"
                && uncompletedStatus.Contains(o.STOCKUP_STATUS_SC))
                .OrderBy(a => a.PK_LOGICAL_LOC).Select(a => a.LOC).ToList();
            return locsList;
        }

        public List<string> GetUserAreaList()
        {
            // Returns the area IDs assigned to the current user, one entry per user_area row.
            List<user_area> userAreaList = _repo.GetQueryableByQuery<user_area>(o => o.USER_ID == LoginUser.UserID).ToList();
            return userAreaList.Select(s => s.AREA_ID).ToList();
        }

        /// <summary>
        /// Lists the shipping orders in which the current user has open designated stockup work,
        /// ordered by the latest designation date, then applies the caller's filters, sort and page
        /// in memory.
        /// </summary>
        public List<ShippingOrderQueryDTO> GetShippingOrderStockupInfo(SearchParameters search)
        {
            var resultData = new List<ShippingOrderQueryDTO>();
            var uncompletedStatus = new[] { OrderStockupStatus.New, OrderStockupStatus.PartStockup };

            // QueryModel and its Items are created when absent so the in-memory Where below always
            // has a condition set to apply.
            if (search.QueryModel == null) search.QueryModel = new QueryModel();

            if (search.QueryModel.Items == null) search.QueryModel.Items = new List<ConditionItem>();

            // 增加条件
            var stockupDetails = _repo.GetQueryableByQuery<shipping_stockup_detail>(o => o.DESIGNATE_BY == this.LoginUser.UserID && o.IS_DESIGNATE == "Y" && ((o.PICKED_QTY < o.STOCKUP_QTY) || (o.PICKED_QTY == o.STOCKUP_QTY && o.STOCKUP_QTY == (decimal?)0)) && uncompletedStatus.Contains(o.STOCKUP_STATUS_SC)).ToList();

            // With no open rows the result stays an empty list.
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
                searchDetails.QueryModel.Items.Add(new ConditionItem() { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.Contains, Value = orderIds });
                var nowStockupOrderDatas = new List<ShippingOrderQueryDTO>();
                // Reads the shipping list view in pages of 1000 until a page comes back empty or
                // short. For example, 2300 orders are read as pages of 1000, 1000 and 300.
                while (true)
                {
                    var datas = Mapper.Map<List<v_shipping_list>, List<ShippingOrderQueryDTO>>(_repo.GetByPage<v_shipping_list>(searchDetails).ToList());
                    if (!datas.Any()) break;
                    nowStockupOrderDatas.AddRange(datas);
                    if (datas.Count < 1000) break;
                    searchDetails.PageInfo.CurrentPage++;
                }

                // Each order ID is paired with its latest DESIGNATE_DATE and sorted ascending. IDs
                // missing from the view are dropped.
                resultData = stockupDetails.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList().Select(s => new
                {
                    s,
                    //最大指定日
                    DESIGNATE_DATE = stockupDetails.Where(g => g.SHIPPING_ORDER_ID == s).Max(m => m.DESIGNATE_DATE)
                }).OrderBy(o => o.DESIGNATE_DATE).ToList().Select(s => (nowStockupOrderDatas.FirstOrDefault(w => w.SHIPPING_ORDER_ID == s.s))).Where(w => w != null).ToList();

                int total = 0;
                // Converts the caller's 1-based page into a row offset, e.g. page 3 of size 20
                // gives 40.
                int pageIndex = (search.PageInfo.CurrentPage - 1) * search.PageInfo.PageSize;
                int pageSize = search.PageInfo.PageSize;

                // Filtering, sorting and paging run on the merged list, so the caller's conditions
                // see the view fields and total receives the count of matching rows.
                resultData = Pagination<ShippingOrderQueryDTO>.PageList(resultData.AsQueryable().Where(search.QueryModel, ""), pageIndex, pageSize, search.PageInfo.SortField, search.PageInfo.SortDirection, out total, true).ToList();
            }

            return resultData.ToConvertValue<List<ShippingOrderQueryDTO>>(true, 5);
        }
    }
}
