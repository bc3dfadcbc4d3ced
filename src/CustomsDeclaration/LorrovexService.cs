/*
 * Holds part of a tally and pick service that works on receipt history, shipping picks and tally
 * packing records through a shared repository and unit of work. ModifyReceiptHistoryData copies
 * weights and volume from each input row onto the stored receipt history rows with the same
 * receipt and case, and reports one result per input. PickConfirmAndCreateContainer locks on the
 * LPN and checks the customer. It then runs the pick processor for each order inside one database
 * transaction, builds a shipping container from all the picked lines, commits, and afterwards
 * updates each affected wave's status. The private helpers recompute packing plan status from
 * actual packing rows, turn scanned quantities into actual packing rows spread over plan lines,
 * and derive each work order line's tally status from its plan lines.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using AutoMapper;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Extended;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Calculate;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Hd;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Mobile.Inbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Prescription.ProblemProcess;
using SCM.WMS7.Service.ProductTrace;
using SCM.WMS7.Service.IService.ITallyWorkOrderService;
using SCM.WMS7.Service.IService.CustomsDeclaration;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private UnitOfWork<Model.Models.scmwmsContext> _unitofWork;
        private string _customerId;
        /// <summary>
        /// Not assigned in the constructor; BuildShippingContainer reads CUSTOMER_ID and
        /// CUSTOMER_NAME from it, so it must be filled before that runs.
        /// </summary>
        private Model.Models.customer _customer;
        private WHConfigQueryDTO _whModel;
        private NextNumGenService _nextNumberGenService;
        private CacheOwnerInfo _cacheOwnerInfo;
        private BaseService _baseService;
        /// <summary>
        /// Captured once when the service is built; CalculationState stamps PACKING_BY from this
        /// user rather than reading LoginUser again.
        /// </summary>
        private DTO_LOGIN_USER_INFO _user;

        private tally_work_order _tallyWorkOrder;
        private List<tally_work_order_detail> _tallyWorkOrderDetails;
        private List<tally_work_packing_plan> _tallyWorkPackingPlans;
        private List<tally_work_status> _tallyWorkStatus;
        private List<tally_packing_actual_detail> _tallyPackingActualDetails;
        private List<tally_packing_plan_detail> _tallyPackingPlanDetails;
        private ITallyWorkPackingPlanService _iTallyWorkPackingPlanService;
        private ITallyWorkPackingPlanDetailService _iTallyWorkPackingPlanDetailService;
        private LoadOrderService _loadOrderService;
        private InboundInfoService _inboundInfoService;
        private string _workOrderId;
        private decimal? _processQty;
        private List<ShippingPickDetailQueryDTO> _nowPickDatas;
        private shipping_order _nowShippinpOrder;

        private BaseInfoService _baseInfoService;
        private InvInfoService _invInfoService;
        private CommonMethod _commonMethod;
        private InvCommonMethod _invCommonMethod;
        private UnitOfWorkWrap<Model.Models.scmwmsContext> _unitOfWorkWrap;

        private decimal _stockupPickQty;

        private tally_work_packing_plan _packingPlan;
        private List<tally_work_packing_plan> _packingPlans;
        private List<tally_packing_actual_detail> _actualDetails;
        private List<tally_packing_actual_detail> _allActualDetails;

        private string _caseId;
        private string _sn;
        private decimal? _reviewQty;
        private List<string> _serialNos;
        private string _reveiewType;
        // 复核类型: the scanned code types, as SN_TYPE holds them.
        private const string serialNo = "SERIAL_NO", nineCode = "NINE_CODE", childCase = "CHILD_CASE";
        /// <summary>
        /// Calls Utility.GetLoginUser on every access; the constructor copies the result into
        /// _user.
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser => Utility.GetLoginUser();

        /// <summary>
        /// Takes the work context, repository, unit of work, warehouse and user that the fields above hold (nothing set them),
        /// and starts the list of this call's picks (StockupPick adds to it, GetNextNewShipping reads it).
        /// </summary>
        public LorrovexService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            _unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<Model.Models.scmwmsContext>>();
            _whModel = unity.Resolve<WHConfigQueryDTO>();
            _user = LoginUser;
            _nextNumberGenService = NextNumGenService.GetInstance();
            _cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            _baseService = unity.Resolve<BaseService>();
            _iTallyWorkPackingPlanDetailService = unity.Resolve<ITallyWorkPackingPlanDetailService>();
            _iTallyWorkPackingPlanService = unity.Resolve<ITallyWorkPackingPlanService>();
            _loadOrderService = unity.Resolve<LoadOrderService>();
            _inboundInfoService = unity.Resolve<InboundInfoService>();
            _invCommonMethod = unity.Resolve<InvCommonMethod>();
            _nowPickDatas = new List<ShippingPickDetailQueryDTO>();
        }
        /// <summary>
        /// Returns one SyncResult per input row, in input order, with IS_OK "Y" or "N". A row with
        /// no matching history, or one whose update throws, is reported as "N" without stopping the
        /// others. Changes are made on the loaded rows and saved by the single Commit after the
        /// loop.
        /// </summary>
        public List<SyncResult> ModifyReceiptHistoryData(List<ReceiptDetailHistoryEditDTO> datas)
        {
            var successDatas = new List<SyncResult>();

            // Loads all candidates in one query, which can also return cross pairs such as receipt
            // R1 with case C2 when the inputs were (R1,C1) and (R2,C2); the pairwise filter below
            // removes those.
            var histories = SearchReceiptHistory(datas);

            foreach (var data in datas)
            {
                try
                {
                    // Several history rows can share one receipt and case pair, and every one of
                    // them is updated.
                    var ss = histories.Where(s => s.RECEIPT_ID == data.RECEIPT_ID && s.CASE_ID == data.CASE_ID).ToList();

                    if (!ss.Any())
                    {
                        successDatas.Add(new SyncResult()
                        {
                            DATA = data,
                            IS_OK = "N",
                            ERROR_MSG = string.Format(C.R("单据{0}中没有container号{1}"), data.RECEIPT_ID, data.CASE_ID)
                        });
                        continue;
                    }

                    ss.ForEach(f =>
                    {
                        f.GROSS_WGT = data.GROSS_WGT;
                        f.VOLUME = data.VOLUME;
                        f.NET_WGT = data.NET_WGT;
                        // Weights and volume are always overwritten, even with null or zero, while
                        // RDH_UDF1 changes only when the input holds a non-blank value.
                        f.RDH_UDF1 = !string.IsNullOrWhiteSpace(data.RDH_UDF1) ? data.RDH_UDF1 : f.RDH_UDF1;
                    });


                    successDatas.Add(new SyncResult()
                    {
                        DATA = data,
                        IS_OK = "Y"
                    });
                }
                catch (Exception e)
                {
                    successDatas.Add(new SyncResult()
                    {
                        DATA = data,
                        IS_OK = "N",
                        ERROR_MSG = e.Message
                    });
                }
            }

            // Runs even when every row failed, so the successful rows are saved together once.
            _unitofWork.Commit();
            return successDatas;
        }

        private List<receipt_detail_history> SearchReceiptHistory(List<ReceiptDetailHistoryEditDTO> datas)
        {
            // Each distinct id list turns into an IN-style filter on the query, one per column.
            var receiptIds = datas.Select(s => s.RECEIPT_ID).Distinct();
            var caseIds = datas.Select(s => s.CASE_ID).Distinct();
            return _repo
                .GetQueryableByQuery<receipt_detail_history>(s =>
                    receiptIds.Contains(s.RECEIPT_ID) && caseIds.Contains(s.CASE_ID)).ToList();
        }


        /// <summary>
        /// Returns the value from CreateShippingContainer for the container built over every picked
        /// line of the given orders.
        /// </summary>
        public string PickConfirmAndCreateContainer(List<string> orderIds, List<string> pickIds, string lpn,
            int caseQty, decimal weight)
        {
            // The lock is keyed on "Pick" plus the LPN and retries up to three times; the using
            // declaration holds it until the method ends, including the wave updates and any
            // exception path.
            using var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                "Pick", lpn,
                condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
            quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
            quantumLockManager.Lock();
            var result = string.Empty;

            var pickProcessor = _unity.Resolve<PickProcessor>();
            var shippingContainerService = _unity.Resolve<ShippingContainerService>();

            // The customer checks run before any pick data is loaded or changed.
            CheckCustomerIsDiff(orderIds);

            SetCustomer();


            CheckExistCustomer();

            // The SKU_OWNER_ID of the first matching order is used as the id passed to
            // CacheOutboundSkuInfos; First throws if none of the order ids exists.
            var whId =
                _repo.GetQueryableByQuery<shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID))
                    .Select(n => n.SKU_OWNER_ID).First();


            var cacheOrderInfo = _unity.Resolve<CacheShippingOrderRelatedData>();
            // Caches only orders with ALLOCATED_QTY above zero and only picks that are both in
            // pickIds and still allocated.
            cacheOrderInfo.Fill(orderIds, new List<shipping_order>(), new List<shipping_process>(),
                new List<shipping_process_list>(), new List<shipping_order_detail>(), null, null, null, null, null,
                new List<shipping_pick_detail>(), null,
                o => o.ALLOCATED_QTY > 0,
                s => pickIds.Contains(s.PICK_ID) && s.ALLOCATED_QTY > 0);
            // Narrows the order list to orders that actually have a qualifying pick, so a passed
            // order without one is skipped rather than reported.
            orderIds = cacheOrderInfo.Picks
                .Select(s => s.SHIPPING_ORDER_ID)
                .Distinct()
                .ToList();

            var cacheOwnerInfo = _unity.Resolve<CacheOwnerInfo>();
            cacheOwnerInfo.CacheOutboundSkuInfos(whId, cacheOrderInfo.GetDetailSkuIds());

            var outboundCommonMethod = _unity.Resolve<OutboundCommonMethod>();

            var pickedListFinal = new List<shipping_pick_detail>();
            var needUpdateWaveStatusIdList = new List<string>();

            // Opened after the cache loads, so those reads happen outside the ReadCommitted
            // transaction.
            using var transaction =
                _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                foreach (var orderId in orderIds)
                {
                    // Register selects the current order, which GetOrder and GetPicks then return.
                    cacheOrderInfo.Register(orderId);
                    var waveOrder = cacheOrderInfo.GetOrder();
                    var tmpPicks = cacheOrderInfo.GetPicks();
                    if (!tmpPicks.Any())
                        throw new BusinessException(C.R($"找不到可拣货的拣货数据，订单号：{orderId}"));

                    // The single processor instance is fed this order's cache, owner data and
                    // picks for every order, and its PickDetails are appended after each run.
                    pickProcessor.SetRelatedData(cacheOrderInfo);
                    pickProcessor.SetOwnerData(cacheOwnerInfo);
                    pickProcessor.IsUsedNewUpdateOrder = true;
                    pickProcessor.SetProcessData(tmpPicks);
                    pickProcessor.Exceute(waveOrder.SHIPPING_ORDER_ID);
                    pickedListFinal.AddRange(pickProcessor.PickDetails);

                    // Each non-empty wave id is collected once, however many of its orders are
                    // picked.
                    if (!string.IsNullOrEmpty(waveOrder.WAVE_ID) && !needUpdateWaveStatusIdList.Contains(waveOrder.WAVE_ID))
                        needUpdateWaveStatusIdList.Add(waveOrder.WAVE_ID);
                }

             
                // All orders' picked lines go into one container under the same LPN.
                result = CreateShippingContainer(pickedListFinal, lpn, isLpnPickReview: true,weight:weight);

                // Pending changes are saved into the open transaction first, and only then is the
                // transaction committed.
                _unitofWork.Commit();
                transaction.Commit();

                // Runs after the commit, so the wave status updates are not part of the pick
                // transaction.
                foreach (var workId in needUpdateWaveStatusIdList)
                    outboundCommonMethod.UpdateWaveStatus(string.Empty,
                        workId,
                        CommonMethod.GetWh(_unity),
                        _unity, true);
            }
            catch (Exception e)
            {
                // Discards the unit of work's pending changes, rolls back the database transaction
                // and rethrows, so neither picks nor the container persist.
                _unitofWork.Reset();
                transaction.Rollback();
                throw e;
            }

            return result;
        }

        /// <summary>
        /// Mutates the container passed in and returns the same object. Gross weight is case weight
        /// plus LPN weight, and net weight is case weight alone; for example, 12.5 and 2 give gross
        /// 14.5, net 12.5 and CONTAINER_WGT 2. The weight argument is stored as text in
        /// SCONTAINER_UDF2.
        /// </summary>
        private shipping_container UpdateContainerQty(shipping_container shippingContainerOrder, string lpn, int caseQty,
            decimal weight)
        {
            var caseGroosWeight = GetCaseWeight(lpn);
            var containerWeight = LpnWeight(lpn);

            shippingContainerOrder.TOTAL_GROSS_WGT = caseGroosWeight + containerWeight;
            shippingContainerOrder.TOTAL_NET_WGT = caseGroosWeight;
            shippingContainerOrder.WHOLE_CASE_QTY = caseQty;
            shippingContainerOrder.CONTAINER_WGT = containerWeight;
            shippingContainerOrder.SCONTAINER_UDF2 = weight.ToString();

            return shippingContainerOrder;
        }

        /// <summary>
        /// The container type defaults to "LPN" and the creation mode is always RFPick; _customer
        /// must already be set or this dereference fails.
        /// </summary>
        private ShippingContainerEditDTO BuildShippingContainer(string lpn, string containerType = "LPN")
        {
            return new ShippingContainerEditDTO
            {
                LPN_NO = lpn,
                SHIPPING_CONTAINER_TYPE = containerType,
                CONTAINER_CREATION_MODE = ShippingContainerCreateMode.RFPick,
                CUSTOMER_ID = _customer.CUSTOMER_ID,
                CUSTOMER_NAME = _customer.CUSTOMER_NAME
            };
        }

        /// <summary>
        /// 更新 装箱计划表和订单表的状态
        /// </summary>
        /// <param name="Plan"></param>
        private void CalculationState(Model.Models.tally_work_packing_plan Plan, bool IsDelete = false)
        {
            #region 需要更新父级箱子
            var ParentQuery = new List<Model.Models.tally_work_packing_plan>();
            decimal ActualQty = 0m;

            List<string> guids = new List<string>();
            // For a parent case, the GUIDs summed are those of its child plans plus the plan GUIDs
            // of detail lines packed straight into the case with no child case. Any other
            // IS_CHILD_CASE_ID value, including null, uses only the plan's own GUID.
            if (Plan.IS_CHILD_CASE_ID == "N")
            {
                var tally_work_packing_plans = _repo.GetByQuery< Model.Models.tally_work_packing_plan>(x => x.PARENT_CASE_ID == Plan.CASE_ID);
                if (tally_work_packing_plans != null && tally_work_packing_plans.Any())
                {
                    guids = tally_work_packing_plans.Select(x => x.GUID).ToList();
                }
                var tally_packing_plan_details = _repo.GetByQuery< Model.Models.tally_packing_plan_detail>(x =>x.CASE_ID == Plan.CASE_ID && string.IsNullOrEmpty(x.CHILD_CASE_ID));
                if (tally_packing_plan_details != null && tally_packing_plan_details.Any())
                {
                    guids.AddRange(tally_packing_plan_details.Select(x => x.PACKING_PLAN_GUID).ToList());
                }
                // ParentQuery holds the child plans of this case; it stays empty for a child plan,
                // so the check further down is skipped.
                ParentQuery = tally_work_packing_plans;
            }
            else
            {
                guids.Add(Plan.GUID);
            }
            #endregion
            var Details = _repo.GetByQuery<Model.Models.tally_packing_actual_detail>(x => guids.Contains(x.PACKING_PLAN_GUID));
            if (Details != null && Details.Any())
            {
                // Sums PACKING_QTY over the actual rows; with PLAN_QTY 10, rows of 4 and 3 give 7
                // and PartTally, while a total of 10 or more gives Tally.
                ActualQty = Convert.ToDecimal(Details.Sum(x => x.PACKING_QTY));
                Plan.ACTUAL_QTY = ActualQty;
                // A zero total resets the plan to New and clears the packer and date, just as
                // having no actual rows does below.
                if (ActualQty == 0)
                {
                    Plan.WORK_STATUS = DTO.Enum.TallyWorkStatus.New;
                    Plan.PACKING_BY = null;
                    Plan.PACKING_DATE = null;
                }
                else
                {
                    Plan.WORK_STATUS = Plan.PLAN_QTY > Plan.ACTUAL_QTY ? DTO.Enum.TallyWorkStatus.PartTally : DTO.Enum.TallyWorkStatus.Tally;
                    Plan.PACKING_BY = _user.UserID;
                    Plan.PACKING_DATE = DateTime.Now;
                }
            }
            else
            {
                Plan.ACTUAL_QTY = ActualQty;
                Plan.WORK_STATUS = DTO.Enum.TallyWorkStatus.New;
                Plan.PACKING_BY = null;
                Plan.PACKING_DATE = null;
            }
            if (ParentQuery.Any())
            {
                // A Tally result is lowered to PartTally while any child plan still has IS_PACKING
                // "N" or empty.
                if (Plan.WORK_STATUS == DTO.Enum.TallyWorkStatus.Tally)
                {
                    var IsTally = ParentQuery.FirstOrDefault(x => x.IS_PACKING == "N" || string.IsNullOrEmpty(x.IS_PACKING));
                    if (IsTally != null)
                    {
                        Plan.WORK_STATUS = DTO.Enum.TallyWorkStatus.PartTally;
                    }
                }

            }
            // Applied after the status is worked out, so the delete flag does not affect it.
            if (IsDelete)
            {
                Plan.IS_PACKING = "N";
            }
            _repo.Update(Plan);
            // Saves each plan as soon as it is recalculated.
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// Spreads each scanned quantity over matching plan detail lines that still have room,
        /// writes one actual packing row per line used, and raises those lines' TALLY_QTY. A null
        /// or empty list does nothing and commits nothing.
        /// </summary>
        private void BatchInsert(List<DTO.CustomsDeclaration.LORROVEX.TallyPackingConfirmDTO> SerialNos, string OrderId)
        {
            if (SerialNos != null && SerialNos.Any())
            {
                // Larger scans are placed first, so they take the remaining capacity before
                // smaller ones.
                SerialNos = SerialNos.OrderByDescending(x => x.SCANNING_QTY).ToList();
                #region   重新查询数据 补充
                // Each field is filtered on its own, so rows with mixed combinations can load; the
                // per-scan filter below matches the exact case, child case and SKU.
                var Query = _repo.GetByQuery<Model.Models.tally_packing_plan_detail>(x => 
                        SerialNos.Select(c=>c.CASE_ID).Distinct().Contains(x.CASE_ID) 
                        && SerialNos.Select(c => c.CHILD_CASE_ID).Distinct().Contains(x.CHILD_CASE_ID) 
                        && SerialNos.Select(c => c.SKU_ID).Distinct().Contains(x.SKU_ID) 
                        && x.WORK_ORDER_ID == OrderId && x.PACKING_QTY > x.TALLY_QTY, true, false);
                var Inserts = new List<Model.Models.tally_packing_actual_detail>();
                #endregion
                foreach (var item in SerialNos)
                {
                    #region 对箱子 和SKU排序
                    // Lines with the least room are filled first; with room of 2 and 5 and a scan
                    // of 4, the first line takes 2 and the second takes 2, leaving it 3.
                    var Details = Query.Where(x =>
                           x.CASE_ID == item.CASE_ID
                           && x.CHILD_CASE_ID == item.CHILD_CASE_ID
                           && x.SKU_ID == item.SKU_ID
                           && x.PACKING_QTY - x.TALLY_QTY > 0
                           ).OrderBy(x => x.PACKING_QTY - x.TALLY_QTY).ToList();
                    #endregion
                    #region 分拣复核数据为 空 则抛异常
                    // Also fires when earlier scans in the same batch have used up the room,
                    // because they change the same objects held in Query; the throw happens before
                    // anything is written.
                    if (Details == null || !Details.Any())
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("该箱号:{0},商品:{1}无需分拣！",item.CASE_ID, item.SKU_ID));
                    }
                    #endregion
                    foreach (var detail in Details)
                    {
                        // Stops once the scan is used up; any quantity still left after the last
                        // line is not recorded.
                        if (item.SCANNING_QTY <= 0)
                        {
                            break;
                        }
                        var CanQty = detail.PACKING_QTY - detail.TALLY_QTY;
                        decimal? Qty = item.SCANNING_QTY > CanQty ? CanQty : item.SCANNING_QTY;
                        var Data = new Model.Models.tally_packing_actual_detail()
                        {
                            GUID = Guid.NewGuid().ToString("N"),
                            CASE_ID = detail.CASE_ID,
                            CHILD_CASE_ID = detail.CHILD_CASE_ID,
                            CHILD_CASE_TYPE = detail.CHILD_CASE_TYPE,
                            SKU_ID = detail.SKU_ID,
                            SKU_NAME = detail.SKU_NAME,
                            REVIEW_QTY = 0,
                            SERIAL_NO = item.SN_TYPE.Equals("SERIAL_NO") ? item.SN : "",
                            NINE_CODE = item.SN_TYPE.Equals("NINE_CODE") ? item.SN : "",
                            PKG_NO = item.SN_TYPE.Equals("NINE_CODE") ? item.PKG_NO ?? "" : "",
                            PACKING_QTY = Qty,
                            IS_REVIEW = "N",
                            PACKING_PLAN_GUID = detail.PACKING_PLAN_GUID,
                            PACKING_DETAIL_GUID = detail.GUID,
                            ORDER_LINE_ID = detail.ORDER_LINE_ID,
                            WORK_ORDER_ID = detail.WORK_ORDER_ID,
                        };
                        // A non-empty NINE_CODE on the scan overrides the value chosen from SN.
                        if (!string.IsNullOrEmpty(item.NINE_CODE))
                        {
                            Data.NINE_CODE = item.NINE_CODE;
                        }
                        #region 填充默认值
                        this.AutoFillModelData(Data);
                        #endregion
                        Inserts.Add(Data);
                        // Decreasing the scan and increasing the line's tally in memory is what
                        // makes later scans see less room.
                        item.SCANNING_QTY -= Convert.ToDecimal(Qty);
                        detail.TALLY_QTY += Qty;
                    }


                }
                // Updates every loaded line with TALLY_QTY above zero, including lines whose tally
                // came from earlier batches.
                foreach (var item in Query)
                {
                    if (item.TALLY_QTY > 0)
                    {
                        #region 补充默认值
                        this.AutoFillModelData(item);
                        #endregion
                        _repo.Update(item);
                    }
                }
                if (Inserts.Any())
                {
                    _repo.BatchInsert(Inserts.ToArray());
                }
                // The updates and inserts are saved together in one commit.
                _unitofWork.Commit(true);
            }
        }

        /// <summary>
        /// 更新订单明细的理货状态
        /// </summary>
        /// <param name="OrderId"></param>
        private void UpdateOrderDetailTallyStatus(string OrderId)
        {
            var OrderDetails = _repo.GetQueryableByQuery<Model.Models.tally_work_order_detail>(x => x.WORK_ORDER_ID == OrderId, false);
            var Details = _repo.GetByQuery< Model.Models.tally_packing_plan_detail>(x => x.WORK_ORDER_ID == OrderId);
            var PackingPlans = _repo.GetByQuery< Model.Models.tally_work_packing_plan>(x => x.WORK_ORDER_ID == OrderId);
            foreach (var item in OrderDetails)
            {
                var LineDetails = Details.Where(x => x.ORDER_LINE_ID == item.LINE_ID);
                // Order lines with no plan detail lines keep their current status.
                if (LineDetails != null && LineDetails.Any())
                {
                    var PackingQty = LineDetails.Sum(x => x.PACKING_QTY);
                    var TallyQty = LineDetails.Sum(x => x.TALLY_QTY);
                    // With nothing tallied, the status is Order when ORDER_QTY equals
                    // COMPLETE_PACKING_QTY, otherwise New when CAN_PACKING_QTY is 0 and PartOrder
                    // when it is not.
                    if (TallyQty == 0)
                    {
                        if (item.ORDER_QTY == item.COMPLETE_PACKING_QTY)
                        {
                            item.WORK_STATUS = DTO.Enum.TallyWorkStatus.Order;
                        }
                        else
                        {
                            item.WORK_STATUS = item.CAN_PACKING_QTY == 0 ? DTO.Enum.TallyWorkStatus.New : DTO.Enum.TallyWorkStatus.PartOrder;
                        }
                    }
                    else if (PackingQty > TallyQty)
                    {
                        item.WORK_STATUS = DTO.Enum.TallyWorkStatus.PartTally;
                    }
                    else
                    {
                        // Fully tallied but packed below the order, for example order 12 with
                        // packing and tally both 10, is still PartTally.
                        if (PackingQty < item.ORDER_QTY)
                        {
                            item.WORK_STATUS = DTO.Enum.TallyWorkStatus.PartTally;
                        }
                        else
                        {
                            item.WORK_STATUS = DTO.Enum.TallyWorkStatus.Tally;
                            var spuIds = LineDetails.Select(c=>c.CASE_ID).Distinct().ToList();
                            // Lowers the status when any non-child plan in one of this line's
                            // cases still has WORK_STATUS equal to CommonStatus.New.
                            var IsScanjiban = PackingPlans.Any(c=>spuIds.Contains(c.CASE_ID) && c.IS_CHILD_CASE_ID != "Y" && c.WORK_STATUS == DTO.Enum.CommonStatus.New);

                            if (IsScanjiban)
                            {
                                item.WORK_STATUS = DTO.Enum.TallyWorkStatus.PartTally;
                            }
                        }
                    }
                    this.AutoFillModelData(item);
                    _repo.Update(item);
                }
            }
            // All line status changes are saved in one commit after the loop.
            _unitofWork.Commit(true);
        }
    }
}
