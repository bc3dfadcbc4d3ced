/*
 * Builds warehouse documents from external inputs: a disassembly order for one SKU, and packing
 * rows for waybill numbers collected against a shipping order. CreateBddisssemblyOrder pushes a
 * new disassembly order through allocation, pick confirmation and execution, rereading the stored
 * status after each step. Whenever a step finishes only partly, it undoes the earlier steps in
 * reverse order and closes the order. CollectWaybillNo merges new waybill numbers into the
 * shipping order, then writes one packing header per order and one carton detail per new waybill
 * inside a database transaction. The two SKU queries differ only in which Unity container supplies
 * the SkuService.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Base;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    #region 基础信息
    /// <summary>
    /// 单据基本信息框架代码逻辑基类
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Returns null whenever the order is unwound and closed, and an anonymous summary (WHID,
        /// SKUID, LOTS, Qty, DISASSEMBLY_ID) only when execution leaves a status other than
        /// PartDisassemlby or Picked.
        /// </summary>
        public object CreateBddisssemblyOrder(string whid, string skuid, decimal qty, string lots, SCM.RoleManage.DTO.WHConfigQueryDTO wh)
        {
            var reporsitory = unity.Resolve<CrudRepositoryBase>();
            var skuService = unity.Resolve<BaseInfoService>();
            var disassemblyOrderService = unity.Resolve<IDisassemblyService>();
            var sp = new SearchParameters();
            // A page size of 99999 fetches every SKU matching the filter in a single page, so the
            // SKU_ID match below can see all rows.
            sp.PageInfo.PageSize = 99999;
            sp.QueryModel.Items.Add(new ConditionItem
            {
                Field = "SKU_ID",
                Method = QueryMethod.Equal,
                Value = skuid
            });
            // Goes through the resolved BaseInfoService's GetSkuList, so the SKU lookup runs in
            // the container chosen for wh rather than in this instance's own container.
            var skuList = skuService.GetSkuList(sp, wh);
            if(skuList.Count() == 0)
            {
                throw new BusinessException("货品信息不存在");
            }
            // No ordering is applied, so when several active lines have PRODUCTION_SHIFT_UDF2 "Y",
            // whichever row the query returns first supplies the disassembly location, putaway
            // location and line id.
            var productionLine = reporsitory.GetByQuery<production_line>(p => p.IS_ACTIVE == "Y" && p.PRODUCTION_SHIFT_UDF2 == "Y").FirstOrDefault();
            if(productionLine == null)
            {
                throw new BusinessException("生产线数据不存在");
            }
            // The lot string is stored in DISASSEMBLY_UDF2 and is also passed to AutoAllocate
            // below. The SKU name is taken from the row whose SKU_ID equals skuid exactly.
            var disassemblyOrder = new DisassemblyOrderEditDTO() {
                DISASSEMBLY_STATUS = DisassemblyOrderStatus.New.ToString(),
                DISASSEMBLY_MODE = AssemblyOrderMode.Standard,
                ORDER_FROM_SC = "EDI",
                OWNER_ID = "BD",
                REQUIRE_DISASSEMBLY_DATE = DateTime.Now,
                DISASSEMBLY_UDF1 = "ub",
                IS_EDI_SYNC = "N",
                DISASSEMBLY_UDF2 = lots,
                DISASSEMBLY_LOC = productionLine.PRODUCTION_LOC,
                DISASSEMBLY_PUTAWAY_LOC = productionLine.COMPLETE_LOC,
                SKU_ID = skuid,
                SKU_NAME = skuList.FirstOrDefault(s => s.SKU_ID == skuid).SKU_NAME,
                PRODUCTION_LINE = productionLine.PRODUCTION_LINE_ID,
                DISASSEMBLY_QTY = qty
            };
            disassemblyOrderService.AddDisassemblyOrder(disassemblyOrder, null);
            // The order id is split on commas into the list form the batch methods take. For
            // example, "D1" becomes ["D1"].
            var ids = disassemblyOrder.DISASSEMBLY_ID.Split(',').ToList();
            // Each status check below rereads disassembly_order from the repository instead of
            // trusting the DTO, because only the stored row reflects what allocation did.
            disassemblyOrderService.AutoAllocate(disassemblyOrder.DISASSEMBLY_ID,lots);
            var disassemblyModel = reporsitory.Get<disassembly_order>(n => n.DISASSEMBLY_ID == disassemblyOrder.DISASSEMBLY_ID);
            // Partial allocation is undone whole: every pick detail of the order is de-allocated
            // and the order is closed, so no part-allocated order is left open.
            if(disassemblyModel.DISASSEMBLY_STATUS == DisassemblyOrderStatus.PartAllocated)
            {
                var pickList = reporsitory.GetByQuery<disassembly_pick_detail>(d => d.DISASSEMBLY_ID == disassemblyOrder.DISASSEMBLY_ID);
                if(pickList == null || !pickList.Any())
                {
                    throw new BusinessException("分配数据不存在");
                }
                // A non-empty string from CancelAllocateDisassembly is treated as an error message
                // and aborts before the close.
                var cancelAllocateResult = disassemblyOrderService.CancelAllocateDisassembly(pickList.Select(a => a.DISASSEMBLY_PICK_ID).ToList());
                if (!string.IsNullOrEmpty(cancelAllocateResult))
                {
                    throw new BusinessException(cancelAllocateResult ?? "");
                }
                disassemblyOrderService.DisassemblyOrderClose(ids);
                return null;
            }
            else if(disassemblyModel.DISASSEMBLY_STATUS == DisassemblyOrderStatus.New)
            {
                // Status still New after AutoAllocate means nothing was allocated, so the order is
                // closed with nothing to undo.
                disassemblyOrderService.DisassemblyOrderClose(ids);
                return null;
            }
            else
            {
                // Any other status after allocation is taken as fully allocated, and picking is
                // confirmed for the whole order.
                disassemblyOrderService.DisassemblyConfirmPick(ids);
                var disassemblyConfirmPickResult = reporsitory.Get<disassembly_order>(n => n.DISASSEMBLY_ID == disassemblyOrder.DISASSEMBLY_ID);
                // A partial pick is unwound in reverse order: cancel the pick, then the
                // allocation, then close.
                if (disassemblyConfirmPickResult.DISASSEMBLY_STATUS == DisassemblyOrderStatus.PartPicked)
                {
                    var pickList = reporsitory.GetByQuery<disassembly_pick_detail>(d => d.DISASSEMBLY_ID == disassemblyOrder.DISASSEMBLY_ID);
                    if (pickList == null || !pickList.Any())
                    {
                        throw new BusinessException("拣货数据不存在");
                    }
                    // Picks are cancelled before de-allocation, and both calls take the same list
                    // of pick-detail ids.
                    disassemblyOrderService.CancelDisassemblyPick(pickList.Select(a => a.DISASSEMBLY_PICK_ID).ToList());
                    var cancelAllocateResult = disassemblyOrderService.CancelAllocateDisassembly(pickList.Select(a => a.DISASSEMBLY_PICK_ID).ToList());
                    if (!string.IsNullOrEmpty(cancelAllocateResult))
                    {
                        throw new BusinessException(cancelAllocateResult ?? "");
                    }
                    disassemblyOrderService.DisassemblyOrderClose(ids);
                    return null;
                }
                else if(disassemblyConfirmPickResult.DISASSEMBLY_STATUS == DisassemblyOrderStatus.Allocated)
                {
                    // Status still Allocated after pick confirmation means no pick took effect, so
                    // only the allocation is cancelled.
                    var pickList = reporsitory.GetByQuery<disassembly_pick_detail>(d => d.DISASSEMBLY_ID == disassemblyOrder.DISASSEMBLY_ID);
                    if (pickList == null || !pickList.Any())
                    {
                        throw new BusinessException("分配数据不存在");
                    }
                    var cancelAllocateResult = disassemblyOrderService.CancelAllocateDisassembly(pickList.Select(a => a.DISASSEMBLY_PICK_ID).ToList());
                    if (!string.IsNullOrEmpty(cancelAllocateResult))
                    {
                        throw new BusinessException(cancelAllocateResult ?? "");
                    }
                    disassemblyOrderService.DisassemblyOrderClose(ids);
                    return null;
                }
                else
                {
                    // The order is executed only after allocation and picking both completed.
                    disassemblyOrderService.ExeDisassemblyOrder(ids);
                    var disassemblyOrderResult = reporsitory.Get<disassembly_order>(n => n.DISASSEMBLY_ID == disassemblyOrder.DISASSEMBLY_ID);
                    // Partial execution is reversed all the way back. The order's execution is
                    // cancelled first, then the picks, then the allocation, and the order is
                    // closed.
                    if (disassemblyOrderResult.DISASSEMBLY_STATUS == DisassemblyOrderStatus.PartDisassemlby)
                    {
                        disassemblyOrderService.CancelDisassemblyOrder(ids);
                        var pickList = reporsitory.GetByQuery<disassembly_pick_detail>(d => d.DISASSEMBLY_ID == disassemblyOrder.DISASSEMBLY_ID);
                        if (pickList == null || !pickList.Any())
                        {
                            throw new BusinessException("拣货数据不存在");
                        }
                        disassemblyOrderService.CancelDisassemblyPick(pickList.Select(a => a.DISASSEMBLY_PICK_ID).ToList());
                        var cancelAllocateResult = disassemblyOrderService.CancelAllocateDisassembly(pickList.Select(a => a.DISASSEMBLY_PICK_ID).ToList());
                        if (!string.IsNullOrEmpty(cancelAllocateResult))
                        {
                            throw new BusinessException(cancelAllocateResult ?? "");
                        }
                        disassemblyOrderService.DisassemblyOrderClose(ids);
                        return null;
                    }
                    else if(disassemblyOrderResult.DISASSEMBLY_STATUS == DisassemblyOrderStatus.Picked)
                    {
                        // Picked after execution means execution did not advance the order, so
                        // picks and allocation are undone as in the partial-pick branch.
                        var pickList = reporsitory.GetByQuery<disassembly_pick_detail>(d => d.DISASSEMBLY_ID == disassemblyOrder.DISASSEMBLY_ID);
                        if (pickList == null || !pickList.Any())
                        {
                            throw new BusinessException("拣货数据不存在");
                        }
                        disassemblyOrderService.CancelDisassemblyPick(pickList.Select(a => a.DISASSEMBLY_PICK_ID).ToList());
                        var cancelAllocateResult = disassemblyOrderService.CancelAllocateDisassembly(pickList.Select(a => a.DISASSEMBLY_PICK_ID).ToList());
                        if (!string.IsNullOrEmpty(cancelAllocateResult))
                        {
                            throw new BusinessException(cancelAllocateResult ?? "");
                        }
                        disassemblyOrderService.DisassemblyOrderClose(ids);
                        return null;
                    }
                    // Reached only when execution moved the order past Picked without a partial
                    // status; the generated order id is returned with the inputs.
                    return new { WHID = whid , SKUID = skuid, LOTS = lots, Qty = qty, disassemblyOrder.DISASSEMBLY_ID };
                }
            }
        }

        /// <summary>
        /// 采集面单
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="waybillNoList"></param>
        public void CollectWaybillNo(string shippingOrderId, List<string> waybillNoList)
        {
            // Added to TOTAL_CARTON_COUNT once per inserted carton, so the count grows by the
            // number of new waybills.
            int waybillNopushCount = 1;
            if (string.IsNullOrEmpty(shippingOrderId))
            {
                throw new BusinessException(C.R("ReviewService_000008"));
            }
            if (waybillNoList == null || !waybillNoList.Any())
            {
                throw new BusinessException(C.R("CustomizationWebApiService_000153"));
            }
            var crudService = unity.Resolve<CrudRepositoryBase>();
            var scmwmsContext = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            var _outboundCommonService = unity.Resolve<OutboundCommonMethod>();
            var shippingOrderModel = crudService.Get<shipping_order>(p => p.SHIPPING_ORDER_ID == shippingOrderId);
            var autoCode = unity.Resolve<NextNumGenService>();
            DTO_LOGIN_USER_INFO userInfo = UserContext.GetLoginUser();
            var reviewService = unity.Resolve<ReviewService>();
            if (shippingOrderModel == null)
            {
                throw new BusinessException(C.R("VAS_000265"));
            }
            List<string> newWayBillNoList = null;
            // WAYBILL_NO holds the order's waybills as one comma-joined string.
            if (!string.IsNullOrEmpty(shippingOrderModel.WAYBILL_NO))
            {
                var oldWayBillNoList = shippingOrderModel.WAYBILL_NO.Split(",").ToList();
                // Except drops numbers already on the order and also removes repeats within the
                // input. If nothing new remains, the method returns without writing anything.
                newWayBillNoList = waybillNoList.Except(oldWayBillNoList).ToList();
                if (newWayBillNoList == null || !newWayBillNoList.Any())
                {
                    return;
                }
                oldWayBillNoList.AddRange(newWayBillNoList);
                // Logs the change in waybill count. For example, existing "A,B" with input [B,C,D]
                // gives new [C,D] and the text "{1}2 -> 4", and WAYBILL_NO becomes "A,B,C,D".
                _outboundCommonService.ShippingOrderOperationNew(shippingOrderModel.SHIPPING_ORDER_ID
                        , string.Empty
                        , "Outbound_000112"
                        , "{1}" + shippingOrderModel.WAYBILL_NO.Split(',').ToList().Count().ToString() + " -> " + oldWayBillNoList.Count().ToString(),
                        "OutboundInfoService_000392"
                        , unity
                        , _unitofWork
                        );
                shippingOrderModel.WAYBILL_NO = string.Join(",", oldWayBillNoList);
            }
            else
            {
                // With no existing waybills the input list is used as is, so repeated numbers in
                // it are kept and each gets its own carton.
                newWayBillNoList = waybillNoList;
                shippingOrderModel.WAYBILL_NO = string.Join(",", newWayBillNoList);
            }
            // The joined length is checked after merging and before the transaction starts, so an
            // over-long list leaves the shipping order row unchanged.
            if (shippingOrderModel.WAYBILL_NO.Length > 500)
            {
                throw new BusinessException(C.R("CustomizationWebApiService_000155"));
            }
            // Every write below runs inside this transaction; an exception rolls it back and is
            // rethrown as a BusinessException carrying only the message.
            var trans = scmwmsContext.DataContext.Database.BeginTransaction();
            try
            {
                crudService.Update(shippingOrderModel);
                // Pushes the WAYBILL_NO update through _unitofWork before the packing header is
                // looked up.
                this._unitofWork.Commit();

                //新增包装表 装车使用
                var pack = crudService.Get<shipping_packing>(p => p.SHIPPING_ORDER_ID == shippingOrderId);
                var tradePartner = crudService.Get<shipping_trade_partner>(p => p.SHIPPING_ORDER_ID == shippingOrderId);
                // One packing header per shipping order is created on first use. Its customer and
                // carrier come from the order's trade-partner row, and its totals start at zero.
                if (pack == null)
                {
                    pack = new shipping_packing();
                    pack.SHIPPING_PACKING_ID = autoCode.GenNextNumStr("SHIPPING_PACKING");
                    pack.PACKING_STATUS_SC = OrderStatus.New;
                    pack.PACKING_TYPE_SC = "";
                    pack.SHIPPING_ORDER_ID = shippingOrderModel.SHIPPING_ORDER_ID;
                    pack.EXTERNAL_ORDER_ID = shippingOrderModel.EXTERNAL_ORDER_ID;
                    pack.OWNER_ID = shippingOrderModel.OWNER_ID;
                    pack.CUSTOMER_ID = tradePartner.CUSTOMER_ID;
                    pack.CUSTOMER_NAME = tradePartner.CUSTOMER_NAME;
                    pack.CARRIER_ID = tradePartner.CARRIER_ID;
                    pack.CARRIER_NAME = tradePartner.CARRIER_NAME;
                    pack.TOTAL_PACKING_QTY = 0;
                    pack.TOTAL_CARTON_COUNT = 0;
                    this.AutoFillModelData<shipping_packing>(pack);
                    crudService.Insert(pack);

                }
                this._unitofWork.Commit();
                // Cartons default to Complete, but become Weight when the order has a process-list
                // row with EXECUTE_OPSTEP_SC 90.
                var packageCarton = CartonStatus.Complete;
                var shippingProcessList = crudService.Get<shipping_process_list>(s => s.ORDER_ID == shippingOrderModel.SHIPPING_ORDER_ID && s.EXECUTE_OPSTEP_SC == 90);
                if(shippingProcessList != null)
                {
                    packageCarton = CartonStatus.Weight;
                }
                // Only the newly added waybills get cartons, each with its own CARTON_NO from the
                // SHIPPING_PACKING_DETAIL sequence. The header is updated after each insert, so in
                // the example above two details are added and TOTAL_CARTON_COUNT rises by 2.
                foreach (var item in newWayBillNoList)
                {
                    shipping_packing_detail model = new shipping_packing_detail();
                    model.SHIPPING_PACKING_ID = pack.SHIPPING_PACKING_ID;
                    model.CARTON_NO = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_PACKING_DETAIL");
                    model.SHIPPING_ORDER_ID = pack.SHIPPING_ORDER_ID;
                    model.EXTERNAL_ORDER_ID = pack.EXTERNAL_ORDER_ID;
                    model.WAYBILL_NO = item;
                    model.CARTON_TYPE = "";
                    model.CARTON_QTY = 0;
                    model.IS_ACTIVE = "Y";
                    model.CARTON_STATUS = packageCarton;
                    model.THEORY_WEIGHT = 0;
                    model.REVIEW_BY = userInfo.UserID;
                    model.REVIEW_DATE = DateTime.Now;
                    this.AutoFillModelData<shipping_packing_detail>(model);
                    crudService.Insert(model);
                    pack.TOTAL_CARTON_COUNT = pack.TOTAL_CARTON_COUNT + waybillNopushCount;
                    this.AutoFillModelData<shipping_packing>(pack);
                    crudService.Update(pack);
                }
                // The scmwmsContext unit of work is committed before the database transaction
                // itself.
                scmwmsContext.Commit();
                trans.Commit();
            }
            catch (Exception ex)
            {
                // Rollback covers the whole try block, including the packing header inserted
                // earlier in it.
                trans.Rollback();
                throw new BusinessException(ex.Message);
            }
            finally
            {
                if (trans != null)
                {
                    trans.Dispose();
                }
            }
        }

        /// <summary>
        /// 查询商品: the skus of the search, in the warehouse of wh.
        /// </summary>
        public List<SkuQueryDTO> GetSkuList(SearchParameters searchParameters, SCM.RoleManage.DTO.WHConfigQueryDTO wh)
        {
            // The SkuService comes from the container that UnityTool returns for wh, not from this
            // service's own container. wh is passed by ref, so that call may replace it.
            return SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref wh).Resolve<SkuService>().GetSkuQueryByParam(searchParameters);
        }

        /// <summary>
        /// 查询商品关联供应商
        /// </summary>
        public List<SkuRelatedVendorQueryDTO> GetSkuRelatedVendorList(SearchParameters searchParameters)
        {
            // Unlike GetSkuList, this query uses this service's own container.
            return unity.Resolve<SkuService>().GetSkuRelatedVendorList(searchParameters);
        }
    }
    #endregion
}
