/*
 * Intercepts a shipping order: under a lock keyed on the order id it cancels the order's review,
 * pick and allocation steps and then the order itself. Afterwards it can also create and process a
 * two-leg inventory move for goods already picked. InterceptOrder drives every step; its pick
 * lines come from a pluggable generate process, which defaults to the intercept pick process, and
 * an optional pre-process runs before any check. The options passed to InterceptOrder are kept in
 * a field, because GenerateInvMoveDetails reads IsReturnOriginalLoc from it. Commits are held back
 * with ProhibitCommit until the single Commit at the end, after which event logs are sent on a
 * background task.
 */
using Dapper;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.WebSearch;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.LocationManage;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;
using ReviewProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReviewProcessor;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// Settings for one interception; a blank ToLoc falls back to a system setting, and
    /// IsReturnOriginalLoc picks where the second move leg ends.
    /// </summary>
    public  class OrderInterceptOptions
    {
        public string ToLoc { get; set; }
        public bool IsReturnOriginalLoc { get; set; }
        /// <summary>
        /// 是否生成移动单，默认是true
        /// </summary>
        public bool IsGenerateInvMove { get; set; } = true;
    }
    public partial class ShippingOrderInterceptAppService : ShippingOrderAppService
    {
        /// <summary>The resource text of the key.</summary>
        private static string R(string key) => Quantum.FrameWorkCore.WebUI.C.R(key);

        /// <summary>
        /// Besides the base wiring, resolves the CRUD repository that every lookup in this class
        /// uses.
        /// </summary>
        public ShippingOrderInterceptAppService(IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> unitOfWork, SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this._repo = unity.Resolve<CrudRepositoryBase>();
        }

        private CrudRepositoryBase _repo;
        private IGenerateShippingPickDetailProcess generateProcess;
        private ICommandProcessor preProcess;
        private bool? isSplitPickDetail;
        private OrderInterceptOptions _orderInterceptOptions;
        private PickProcessor processor;
        /// <summary>
        /// Runs first inside InterceptOrder, after the lock and ProhibitCommit, so its changes are
        /// committed or dropped together with the interception.
        /// </summary>
        public void SetPreProcess(ICommandProcessor preProcess)
        {
            this.preProcess = preProcess;

        }
        /// <summary>
        /// Replaces the default source of pick lines; when none is set, InterceptOrder resolves the
        /// intercept pick process and keeps it in this field for later calls.
        /// </summary>
        public void SetGenerateProcess(IGenerateShippingPickDetailProcess generateProcess)
        {
            this.generateProcess = generateProcess;
        }
        /// <summary>
        /// An explicit non-blank location wins; otherwise the system setting keyed SYS-10014 is
        /// used, which may itself be blank and is rejected by CheckToLocEmpty.
        /// </summary>
        private string GetToLoc(string toLoc)
        {
            if (!string.IsNullOrWhiteSpace(toLoc)) return toLoc;
            return CacheSysSetting.GetSettingValue(Unity, "SYS-10014");
        }
        private void CheckToLocEmpty(string toLoc)
        {
            if (string.IsNullOrWhiteSpace(toLoc))
            {
                throw new BusinessException(R("ReviewService_000031"));
            }
        }
        /// <summary>
        /// GenerateInvMoveDto stamps the order id into EXTERNAL_MOVE_ID, so a move found by that id
        /// means the order has already been intercepted and a second run is refused.
        /// </summary>
        private void CheckInvMoveHasExists(inv_move move)
        {
            if (move != null)
            {
                throw new BusinessException(R("订单已生成移动单,请检查!"));
            }
        }
        public void InterceptOrder(string shippingOrderId,OrderInterceptOptions interceptOptions)
        {
            ReviewProcessor reviewProcessor = Unity.Resolve<ReviewProcessor>();
            ShippingPackingServiceNew packService = Unity.Resolve<ShippingPackingServiceNew>();
            Processor.OrderProcessor.AllocationProcessor allocationProcessor = Unity.Resolve<Processor.OrderProcessor.AllocationProcessor>();
            PickProcessor pickProcessor = Unity.Resolve<PickProcessor>();
            CacheShippingOrderRelatedData cacheRelate = Unity.Resolve<CacheShippingOrderRelatedData>();
            ShippingOrderCancelProcessor cancelProcessor = Unity.Resolve<ShippingOrderCancelProcessor>();
            InvMoveServiceNew moveService = Unity.Resolve<InvMoveServiceNew>();
            cacheRelate.Register(shippingOrderId);
            // The lock is keyed on the operation name plus the order id, so two interceptions of
            // the same order cannot overlap; it is disposed in the finally block whether the run
            // succeeds or fails.
            var quantumLock = FunctionStatusProxyService
                                .QuantumLockManagerProxy
                                .GetQuantumLockManager( "RevertPickAllocateMove", shippingOrderId);
            try
            {
                quantumLock.SetWhId(CommonMethod.GetWhGid(Unity));
                quantumLock.Lock();

                // Blocks intermediate commits by the processors below, so all cancellations and
                // the move are saved only by AppServiceCommon.Commit at the end.
                UnitOfWorkWrap.ProhibitCommit();

                if (preProcess != null)
                {
                    preProcess.Exceute();
                }


                // Stored before GenerateInvMoveDetails runs, because that method reads
                // IsReturnOriginalLoc from this field.
                _orderInterceptOptions = interceptOptions;

                string toLoc=GetToLoc(interceptOptions.ToLoc);
                CheckToLocEmpty(toLoc);
                LocationService locService = Unity.Resolve<LocationService>();
                locService.Init(toLoc);
                locService.CheckExists();//检查目标货位是否存在
                // Order and existing-move checks run before any data changes, so a failure here
                // leaves nothing to undo.
                var order = _repo.Get<shipping_order>(p => p.SHIPPING_ORDER_ID == shippingOrderId);
                order.CheckExists();

                var move = _repo.Get<inv_move>(p => p.EXTERNAL_MOVE_ID == order.SHIPPING_ORDER_ID);
                CheckInvMoveHasExists(move);
                // Unless a caller set another process, every pick line of the order is intercepted with its
                // picked quantity (InterceptOrderPickGenerateDataProcess, the intercept's own pick process).
                if (generateProcess == null)
                {
                    var interceptPicks = Unity.Resolve<Processor.GenerateShippingPickProcess.InterceptOrderPickGenerateDataProcess>();
                    interceptPicks.Init(shippingOrderId);
                    generateProcess = interceptPicks;
                }
                // The result maps each pick line to a quantity; its keys are the pick lines that
                // every later step works on.
                var picks = generateProcess.GetProcessData();
                var pickList = picks.Keys.ToList();
                // Throws if any pick line has shipped quantity; a null list passes.
                CheckPicksShpping(pickList);
                InvMoveEditDTO invMove = null;
                List<decimal> lineIds=new List<decimal>();
                List<InvMoveDetailEditDTO> moveDetailList = null;
                List<vinventory> inventoryList=new List<vinventory>();
                

                // Only picks with PICKED_QTY above zero get move lines; a null picked quantity
                // fails the comparison and is left out. With no such picks, moveDetailList ends up
                // empty and no move is created, though a move number was already drawn in
                // GenerateInvMoveDto.
                if (interceptOptions.IsGenerateInvMove)
                {
                    invMove = GenerateInvMoveDto(order);
                    List<shipping_pick_detail> tempPicks =
                        pickList.Where(p => p.PICKED_QTY > 0).ToList();
                    // lineIds receives the line ids of the first legs only, which later separates
                    // them from the second legs.
                    moveDetailList = GenerateInvMoveDetails(tempPicks, invMove.MOVE_ID, toLoc, out lineIds);
                    inventoryList = GenerateInvsByPicks(tempPicks, toLoc);
                }



                // The same options object serves review, pick and cancel; ProhibitUpdateOrder is
                // set to false only after the review processor has been initialised with it.
                var options1=InitOptions();
                options1.IsExecuteDetailTimestamp = false;
                InitProcess(reviewProcessor, options1);
                options1.ProhibitUpdateOrder = false;
                InitProcess(pickProcessor, options1);
                // Allocation reuses the pick lines already loaded and records the inventory it
                // releases.
                var options2= new ShippingOrderAllocationOptions()
                {
                    IsNotReloadDetail = true,
                    IsRecordAlreadyAllocateInvs=true
                };
                InitProcess(allocationProcessor, options2);
                InitProcess(cancelProcessor, options1);

                // Cancellation runs in the reverse order of fulfilment: review, container
                // contents, pick, allocation, then the order.
                if(IsCancelReview(pickList))
                {

                    // Only lines with reviewed quantity are passed to the review cancel, each
                    // mapped to its reviewed quantity; a null quantity counts as zero.
                    var tempPickList = picks.Keys.Where(p => p.REVIEWED_QTY > 0).ToList();
                    reviewProcessor.SetProcessData(tempPickList.ToDictionary(x=>x, x => x.REVIEWED_QTY.GetValueOrDefault()));
                    reviewProcessor.Cancel(shippingOrderId);

                    // The order's packing record, if any, is deleted once review is cancelled.
                    var packing= _repo.Get<shipping_packing>(n => n.SHIPPING_ORDER_ID == shippingOrderId);
                    if (packing != null)
                    {
                        packService.Init(packing.SHIPPING_PACKING_ID);
                        packService.Delete();
                    }



                    LogSuccess(shippingOrderId, "取消复核");

                }

                // Runs even when nothing was picked; pick lines with no container rows simply
                // match nothing.
                DeleteShppingContainerDetail(pickList);
                if (IsCancelPick(pickList))
                {
                    // The pick cancel gets the full line-to-quantity map from the generate
                    // process, not only the lines with picked quantity.
                    pickProcessor.SetProcessData(picks);


                    pickProcessor.Cancel(shippingOrderId);
                    LogSuccess(shippingOrderId, "取消拣货");
                }
               
                if (IsCancelAllocate(pickList))
                {
                    allocationProcessor.SetProcessData(pickList);
                    allocationProcessor.Cancel(shippingOrderId);
                    LogSuccess(shippingOrderId, "取消分配");
                }
                
                // The order itself is cancelled whether or not any review, pick or allocation step
                // ran.
                cancelProcessor.Cancel(shippingOrderId);

                LogSuccess(shippingOrderId, "取消订单");


                if (interceptOptions.IsGenerateInvMove && moveDetailList != null && moveDetailList.Any())
                {
                    // The header is created before the details, which carry its MOVE_ID.
                    moveService.Create(invMove);
                    LogSuccess(shippingOrderId, "生成移动单" + invMove.MOVE_ID);
                    moveService.CreateDetails(moveDetailList);
                    LogSuccess(shippingOrderId, "生成移动明细");




                    // First legs, from each pick location to the target location, are allocated
                    // and confirmed before the second legs are touched.
                    moveService.SetInvMoveDetailFilter(p => lineIds.Contains(p.LINE_ID));
                    moveService.Allocate(inventoryList);
                    LogSuccess(shippingOrderId, "移动明细从来源货位到虚拟货位分配");

                    moveService.Confirm();
                    LogSuccess(shippingOrderId, "移动明细从来源货位到虚拟货位确认");

                    List<decimal> toLineIds = moveDetailList
                        .Select(p => p.LINE_ID).Distinct().ToList().Where(p => !lineIds.Contains(p)).ToList();

                    moveService.SetInvMoveDetailFilter(p => toLineIds.Contains(p.LINE_ID));
                    // The move is part confirmed by now (its first legs), which the New/PartAllocated check of
                    // Allocate refuses; its second legs are allocated without it.
                    moveService.Allocate(inventoryList, true);
                    LogSuccess(shippingOrderId, "移动明细从虚拟货位到目标货位分配");
                }
                


                AppServiceCommon.Commit(this);
                // Event logs are sent on a background task only after the commit has succeeded.
                MultiTaskFactory.RunTask(Unity, taskUnity =>
                {
                    taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                });
            }
            catch (Exception exc)
            {

                // The failure is logged with the serialized exception and rethrown, so the caller
                // still sees it; nothing was committed, because commits were held back.
                LogEx.LogInfo(R($"订单{shippingOrderId}订单拦截失败,失败原因:{JsonEx.JsonConvert.JsonSerializer(exc)}"));
                throw;
            }
            finally {
                if(quantumLock!=null)
                    quantumLock.Dispose();

            }
        }
        private void LogSuccess(string orderId, string operation)
        {
            LogEx.LogInfo(R($"出库单" + orderId + operation + "成功"));
        }
        /// <summary>
        /// For each pick it builds two inventory rows with the same keys, one at the pick's
        /// location and one at the target location. Both rows take their available quantity from
        /// GetDecPlus of the allocated and picked quantities. The same list serves both Allocate
        /// calls: the first legs draw on the source rows and the second legs on the target-location
        /// rows.
        /// </summary>
        private List<vinventory> GenerateInvsByPicks(List<shipping_pick_detail> picks,string toLoc)
        {
            var list = new List<vinventory>();
            var groupByPicks = picks;


            foreach (var p in groupByPicks)
            {
                var fromInv = new vinventory()
                {
                    OWNER_ID = p.OWNER_ID,
                    SKU_ID = p.SKU_ID,
                    LOT = p.LOT,
                    LOC = p.LOC,
                    LPN_ID = p.LPN_ID,
                    CASE_ID = p.CASE_ID,
                    KEY_LOT = p.KEY_LOT,
                    AVAILABLE_QTY = CommonMethod.GetDecPlus(p.ALLOCATED_QTY,p.PICKED_QTY)
                };
                list.Add(fromInv);
                var tofInv = new vinventory()
                {
                    OWNER_ID = p.OWNER_ID,
                    SKU_ID = p.SKU_ID,
                    LOT = p.LOT,
                    LOC = toLoc,
                    LPN_ID = p.LPN_ID,
                    CASE_ID = p.CASE_ID,
                    KEY_LOT = p.KEY_LOT,
                    AVAILABLE_QTY = CommonMethod.GetDecPlus(p.ALLOCATED_QTY, p.PICKED_QTY)
                };
                list.Add(tofInv);
            }
            return list;
        }
        public List<InvMoveDetailEditDTO> GenerateInvMoveDetails(List<shipping_pick_detail> picks,string moveId, string toLoc, out List<decimal> lineIds)
        {
            var list = new List<InvMoveDetailEditDTO>();
            lineIds =new List<decimal>();
            int i = 1;
            foreach (var pick in picks)
            {
                

                var dto = new InvMoveDetailEditDTO()
                {
                    WH_ID = pick.WH_ID,
                    MOVE_ID = moveId,
                    MOVE_STATUS_SC = InvMoveStatus.New,
                    OWNER_ID = pick.OWNER_ID,
                    SKU_OWNER_ID = pick.SKU_OWNER_ID,
                    KEY_LOT = pick.KEY_LOT,
                    SKU_ID = pick.SKU_ID,
                    SKU_NAME = pick.SKU_NAME,
                    MOVE_QTY = pick.ALLOCATED_QTY + pick.PICKED_QTY,
                    LOT = pick.LOT,
                    LOC = pick.LOC,
                    CASE_ID = pick.CASE_ID,
                    LPN_ID = pick.LPN_ID,
                    TO_LOC = toLoc,
                    TO_CASE_ID = pick.CASE_ID,
                    TO_LPN_ID = pick.LPN_ID,
                    LINE_ID=i
                };
                list.Add(dto);
                lineIds.Add(dto.LINE_ID);
                i++;
            }

            foreach (var pick in picks)
            {
                var dto = new InvMoveDetailEditDTO()
                {
                    WH_ID = pick.WH_ID,
                    MOVE_ID = moveId,
                    MOVE_STATUS_SC = InvMoveStatus.New,
                    OWNER_ID = pick.OWNER_ID,
                    SKU_OWNER_ID = pick.SKU_OWNER_ID,
                    KEY_LOT = pick.KEY_LOT,
                    SKU_ID = pick.SKU_ID,
                    SKU_NAME = pick.SKU_NAME,
                    MOVE_QTY = pick.ALLOCATED_QTY + pick.PICKED_QTY,
                    LOT = pick.LOT,
                    LOC = toLoc,
                    CASE_ID = pick.CASE_ID,
                    LPN_ID = pick.LPN_ID,
                    TO_CASE_ID = pick.CASE_ID,
                    TO_LPN_ID = pick.LPN_ID,
                    LINE_ID = i
                };
                // Returning to the original location sends the goods back to the pick's own LOC;
                // otherwise the SKU's putaway suggestion is used, with "UNKNOWN" when none is
                // found.
                if (_orderInterceptOptions.IsReturnOriginalLoc)
                {
                    dto.TO_LOC = pick.LOC;
                }
                else
                {
                    string suggestLoc = GetSuggestToLoc(pick, toLoc, moveId);
                    dto.TO_LOC = string.IsNullOrEmpty(suggestLoc) ? "UNKNOWN" : suggestLoc;
                }
                list.Add(dto);
            
                i++;
            }

            return list;
        }

        /// <summary>The move document (New, RF move) that takes the intercepted order's goods back (as the customer copy in DalvavexService builds it).</summary>
        private InvMoveEditDTO GenerateInvMoveDto(shipping_order order)
        {
            var invMove = new InvMoveEditDTO
            {
                WH_ID = order.WH_ID,
                OWNER_ID = order.OWNER_ID,
                SKU_OWNER_ID = order.SKU_OWNER_ID,
                MOVE_ID = Unity.Resolve<NextNumGenService>().GenNextNumStr("INV_MOVE"),
                EXTERNAL_MOVE_ID = order.SHIPPING_ORDER_ID,
                EXTERNAL_MOVE_ID2 = order.EXTERNAL_ORDER_ID,
                MOVE_STATUS_SC = InvMoveStatus.New,
                MOVE_MODE_SC = "RFMove",
                MOVE_TYPE_SC = "Normal",
                MOVE_REASON_SC = "Optimize",
                MOVE_DATE = DateTime.Now
            };
            CommonMethod.AutoFillModelData(invMove, Unity);
            return invMove;
        }

        /// <summary>Removes the picks' quantities from the shipping containers they were sown into, container by container.</summary>
        private void DeleteShppingContainerDetail(List<shipping_pick_detail> picks)
        {
            var pickIds = picks.Select(n => n.PICK_ID).ToList();
            var details = _repo.GetByQuery<shipping_container_detail>(n => pickIds.Contains(n.PICK_ID));
            // Rows are grouped by container so each container service is initialised once. Each
            // row is removed with its full container quantity, a null quantity counting as zero.
            foreach (var container in details.GroupBy(n => n.SHIPPING_CONTAINER_ID))
            {
                var containerService = Unity.Resolve<SCM.WMS7.Service.IService.IShippingContainerServiceNew>();
                containerService.Init(container.Key);
                containerService.DeleteDetails(container.ToDictionary(n => n, n => n.SCONTAINER_QTY.GetValueOrDefault()), picks);
            }
        }

        /// <summary>The first location the SKU's putaway rule suggests for the goods taken back; null when it suggests none.</summary>
        private string GetSuggestToLoc(shipping_pick_detail pick, string toLoc, string moveId)
        {
            return new SCM.WMS7.Service.Common.Processor.PutawayProcessor(Unity).CalcSuggestLoc(pick.OWNER_ID, pick.SKU_OWNER_ID, pick.SKU_ID, null).FirstOrDefault();
        }

        /// <summary>
        /// A putaway line for the pick's allocated plus picked quantity at the given location,
        /// keeping its SKU, pack, unit, LPN and case.
        /// </summary>
        public putaway_detail GenerateMovePutawayDetail(shipping_pick_detail shippingpickdetail,  string toLoc)
        {
            return new putaway_detail()
            {
                OWNER_ID = shippingpickdetail.OWNER_ID,
                SKU_OWNER_ID = shippingpickdetail.SKU_OWNER_ID,
                SKU_ID = shippingpickdetail.SKU_ID,
                SKU_NAME = shippingpickdetail.SKU_NAME,
                PACK_ID = shippingpickdetail.PACK_ID,
                UOM_ID = shippingpickdetail.UOM_ID,
                EA_UOM_ID = shippingpickdetail.EA_UOM_ID,
                PACK_QTY = shippingpickdetail.PACK_QTY,
                PUTAWAY_QTY = shippingpickdetail.ALLOCATED_QTY + shippingpickdetail.PICKED_QTY,
                LOC = toLoc,
                LPN_ID = shippingpickdetail.LPN_ID,
                CASE_ID = shippingpickdetail.CASE_ID
            };
        }


        /// <summary>
        /// True when at least one line has reviewed quantity above zero; a null or empty list, or
        /// only null or non-positive quantities, give false. IsCancelPick and IsCancelAllocate
        /// apply the same rule to picked and allocated quantity.
        /// </summary>
        private bool IsCancelReview(List<shipping_pick_detail> picks)
        {
            if (picks == null || !picks.Any() || picks.All(p => p.REVIEWED_QTY.GetValueOrDefault() <= decimal.Zero))
            {
                return false;
            }
            return true;
        }

        private bool IsCancelPick(List<shipping_pick_detail> picks)
        {
            if (picks == null || !picks.Any() || picks.All(p => p.PICKED_QTY.GetValueOrDefault() <= decimal.Zero))
            {
                return false;
            }

            return true;
        }
        private bool IsCancelAllocate(List<shipping_pick_detail> picks)
        {
            if (picks == null || !picks.Any() || picks.All(p => p.ALLOCATED_QTY.GetValueOrDefault() <= decimal.Zero))
            {
                return false;
            }

            return true;
        }
        private void CheckPicksShpping(List<shipping_pick_detail> picks)
        {
            if (picks == null) return;

            if (picks.Any(p => p.SHIPPED_QTY > 0))
            {
                throw new BusinessException("订单已发货,请检查!");
            }
        }
        private void CheckHasPicks(Dictionary<shipping_pick_detail, decimal> picks)
        {
            if (!picks.Any())
            {
                throw new BusinessException("没有需要拣货的分配数据");
            }
        }



        /// <summary>
        /// Sends a personal message to the user, addressed by userName when given and otherwise by
        /// userId, saying the order was cancelled by interception; the sender is the current login
        /// user and session.
        /// </summary>
        public void SendPersonMessage(string shippingOrderId, string userId, string userName = null)
        {
            var info = UserContext.GetLoginUser();
            var us = UserContext.GetUserSessionID();
            MessageTool.SendMessage((string.IsNullOrEmpty(userName) ? userId : userName) + " 您好,发货拦截:出库单号[" + shippingOrderId + "]已取消;", null, null, info, us, false, userId, "个人消息");
        }
    }
}
