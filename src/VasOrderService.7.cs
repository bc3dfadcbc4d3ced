/*
 * Moves finished VAS output onward, either straight to the linked shipping order's allocation and
 * pre-pick, or through putaway records. Manual putaway creates a Processing putaway row, books its
 * quantity into putaway-task inventory and adds it to the finished detail, all in one commit.
 * DetailPutawayConfirm later marks each row Complete and posts the normal putaway inventory, using
 * a separate commit per row, and then updates the order status. PutawayConfirm performs both
 * inventory stages at once for a single finished detail but commits nothing itself.
 * AutoAllocatePickToShipp reads _vasOrder, ManufacturePlan and Details from the base service, so
 * that state must already hold the current order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Infrastructure.EntityFramework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Contract.WMS7.IService;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.CommonModels;
using System.Data;
using Quantum.FrameWorkCore.Utils;
using SCM.Contract.Common.Models;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.QueryProcessor;
using SCM.WMS7.Service.Lib.EntityExtent;
using SCM.WMS7.DTO.VasFinishDetail;
using static Quantum.FrameWorkCore.CommonException;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Model.Extend;
using SCM.WMS7.DTO.Edit;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Extend;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.StockUP;
using SCM.WMS7.Service.Lib.Utility;
using SCM.WMS7.Service.ProductionProcessor;
using SCM.WMS7.Service.Common.EFEx;
using SCM.Contract.Log.Models;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.SNPool;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Contract.Message.Models;
using SCM.WMS7.DTO.Location;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Lib.UdfData;
using SCM.WMS7.Service.VAS;

namespace SCM.WMS7.Service
{
    public partial class VasOrderService : BaseVasService, SCM.WMS7.Service.IService.IVasOrderService
    {
        /// <summary>
        /// For each shipping order line reached through the finished details' VAS lines, this
        /// builds one allocation request per finished detail, carrying its quantity and its TO_
        /// location, lot, LPN and case. It allocates the line when it still has open quantity, then
        /// pre-picks.
        /// </summary>
        public void AutoAllocatePickToShipp(List<vas_finish_detail> finishList)
        {
            // Returns silently when there is no manufacture plan, when the VAS order has no
            // SHIPPING_ORDER_ID, or when the plan status is 40 or Closed. Only after these checks
            // pass is an empty finish list treated as an error.
            if (ManufacturePlan == null
                || string.IsNullOrEmpty(_vasOrder.SHIPPING_ORDER_ID)
                || ManufacturePlan.MANUFACTURE_PLAN_STATUS_SC == 40
                || ManufacturePlan.MANUFACTURE_PLAN_STATUS_SC == CommonStatus.Closed)
            {
                return;
            }
            if (finishList == null || finishList.Count <= 0)
            {
                throw new BusinessException(C.R("VAS_000309"));
            }
            //1，根据VAS成品表数据至shipping分配/捡货明细
            var allocationProcessor = _unity.Resolve<AllocationProcessor>();
            var pickProcessor = _unity.Resolve<PickProcessor>();
            // Finished details are mapped to VAS order lines by LINE_ID, and those lines to
            // shipping lines by ORDER_LINE_ID. Shipping lines are loaded only from this order's
            // SHIPPING_ORDER_ID, so an ORDER_LINE_ID not present there is skipped.
            var vasLineIdList = finishList.Select(p => p.LINE_ID).Distinct().ToList();
            var vasOrderLineList = Details.Where(p => vasLineIdList.Contains(p.LINE_ID)).ToList();
            var sodLineIdList = vasOrderLineList.Select(p => p.ORDER_LINE_ID).Distinct().ToList();
            var sodDetailList = _repo.GetByQuery<shipping_order_detail>(p => p.SHIPPING_ORDER_ID == _vasOrder.SHIPPING_ORDER_ID && sodLineIdList.Contains(p.LINE_ID)).ToList();
            foreach (var sodDetail in sodDetailList)
            {
                //指定订单行的VAS明细行
                var vodInSodLineList = vasOrderLineList.Where(p => p.SHIPPING_ORDER_ID == sodDetail.SHIPPING_ORDER_ID && p.ORDER_LINE_ID == sodDetail.LINE_ID).ToList();
                var vdLineIdList = vodInSodLineList.Select(p => p.LINE_ID).ToList();
                // Only finished details whose LINE_ID belongs to a VAS line of the current
                // shipping line feed its requests.
                var vfdInSodLineList = finishList.Where(p => vdLineIdList.Contains((int)p.LINE_ID)).ToList();//vas成品明细
                var shippingPickDetailQueryDTOList = new List<ShippingPickDetailQueryDTO>();//分配预捡入参
                foreach (var vas in vfdInSodLineList)
                {
                    // Null VASED_QTY and PACK_QTY fall back to 0. The location, lot, key lot, LPN
                    // and case come from the finished detail's TO_ fields, which is where the
                    // output was placed.
                    var allocatePickDetail = new ShippingPickDetailQueryDTO()
                    {
                        SHIPPING_ORDER_ID = sodDetail.SHIPPING_ORDER_ID,
                        ORDER_LINE_ID = sodDetail.LINE_ID,
                        ORDER_STATUS_SC = OrderStatus.New.ToString(),
                        OWNER_ID = vas.OWNER_ID,
                        SKU_ID = vas.SKU_ID,
                        SKU_NAME = vas.SKU_NAME,
                        ALLOCATED_QTY = vas.VASED_QTY ?? 0,//数量对应VAS成品明细 明细上的qty
                        PACK_ID = vas.PACK_ID,
                        PACK_QTY = vas.PACK_QTY ?? 0,
                        UOM_ID = vas.UOM_ID,
                        EA_UOM_ID = vas.EA_UOM_ID,
                        LOC = vas.TO_LOC,
                        LOT = vas.TO_LOT,
                        KEY_LOT = vas.TO_KEY_LOT,
                        LPN_ID = vas.TO_LPN_ID,
                        CASE_ID = vas.TO_CASE_ID,
                    };
                    shippingPickDetailQueryDTOList.Add(allocatePickDetail);
                }

                //2,指定订单行进行分配
                allocationProcessor.SetProcessData(sodDetail);
                // Open quantity is ORIGINAL - ALLOCATED - PICKED - SHIPPED. For example, 10
                // ordered with 4 allocated, 2 picked and 0 shipped leaves 4, so allocation runs.
                // Exactly 0 skips allocation; any other value, negative included, triggers it.
                var diffQty = (sodDetail.ORIGINAL_QTY - sodDetail.ALLOCATED_QTY) - sodDetail.PICKED_QTY - sodDetail.SHIPPED_QTY;
                if (diffQty != decimal.Zero)
                {
                    allocationProcessor.ManualExceute(shippingPickDetailQueryDTOList);
                }

                //3,分配后立即执行预捡//只允许预捡部分分配的数量，如果未分配执行预捡，继续向下分配捡货
                pickProcessor.SetProcessData(sodDetail);
                pickProcessor.HasStockup = false;//为真时可指定批次/效期等信息
                // When PickDetails is null, pre-pick runs on what NoAllicationQTY derives from the
                // requests and the line, with the last flag true. Otherwise it pre-picks exactly
                // the pick details that allocation produced, with the flag false.
                if (allocationProcessor.PickDetails == null)
                {
                    pickProcessor.ManualExceute(allocationProcessor.NoAllicationQTY(shippingPickDetailQueryDTOList, sodDetail), false, null, true);
                }
                else
                {
                    pickProcessor.ManualExceute(allocationProcessor.PickDetails, false, null, false);
                }
            }
        }

        /// <summary>
        /// VAS加工 查询加工上架明细
        /// </summary>
        /// <param name="searchParameters">搜索参数</param>
        public List<VasPutawayDetailQueryDTO> GetVasPutawayDetail(SearchParameters searchParameters)
        {
            // Returns what the generic query helper yields for vas_putaway_detail under the given
            // search parameters, projected to the query DTO.
            List<VasPutawayDetailQueryDTO> vasPutawayDetailQueryDTOList = _baseDataEx.GetQueryModeList<vas_putaway_detail, VasPutawayDetailQueryDTO>(searchParameters, "", null, "PC");
            return vasPutawayDetailQueryDTOList;
        }

        #region 私有方法
        /// <summary>
        /// 上架建立 进行全部上架/部分上架时，创建putaway 并周转
        /// </summary>
        /// <param name="finishDetail">加工成品明细</param>
        /// <param name="putawayQty">上架数量</param>
        /// <param name="putawayDto"></param>
        private void PutawayConfirm(vas_finish_detail finishDetail, decimal putawayQty, VasPutawayDetailEditDTO putawayDto)
        {
            //明细上架
            vas_putaway_detail vasPutawayDetail = CreateVasPutawayDetail(finishDetail, putawayQty, putawayDto);

            //周转扣减
            putaway_task_detail pre = WmsAutoMapper.Mapper.Map<vas_putaway_detail, putaway_task_detail>(vasPutawayDetail);
            // The mapped task row gets the putaway quantity, the detail's LOT and KEY_LOT as its
            // target lot, and OWNER_ID as SKU owner. Both inventory postings below use this same
            // row.
            pre.PUTAWAY_QTY = vasPutawayDetail.PUTAWAY_QTY;
            pre.TO_LOT = vasPutawayDetail.LOT;
            pre.TO_KEY_LOT = vasPutawayDetail.KEY_LOT;
            pre.SKU_OWNER_ID = vasPutawayDetail.OWNER_ID;
            // Posting happens in two stages on the same row: first flag "Y" with PutawayTask,
            // followed by a putaway transaction record, then flag "N" with Putaway, both for the
            // same quantity. There is no Commit here, so the caller's unit of work decides when
            // these changes and the insert persist.
            _invTransRecord.ExecuteSpInventory(_unitOfWork, pre, nameof(putaway_task_detail), "Y", InvOperationType.PutawayTask, vasPutawayDetail.PUTAWAY_QTY.GetDecValue());
            _invTransRecord.InsertPutawayInvTrans(_unity, _unitOfWork, pre, decimal.Zero);

            //正常库存扣减
            _invTransRecord.ExecuteSpInventory(_unitOfWork, pre, nameof(putaway_task_detail), "N", InvOperationType.Putaway, vasPutawayDetail.PUTAWAY_QTY.GetDecValue());

            //修改加工明细表已上架数量
            finishDetail.PUTAWAY_QTY = finishDetail.PUTAWAY_QTY + vasPutawayDetail.PUTAWAY_QTY.GetDecValue();
            // The status is Complete only when the accumulated PUTAWAY_QTY equals VASED_QTY
            // exactly. For example, VASED 10 with 6 already put away plus 4 now gives 10 and
            // Complete, while 6 plus 3 gives 9 and stays Processing.
            finishDetail.PT_STATUS_SC = (finishDetail.VASED_QTY == finishDetail.PUTAWAY_QTY) ? PutawayStatus.Complete : PutawayStatus.Processing;
            _repo.Update(finishDetail);

        }

        /// <summary>
        /// 根据loc_id获取库位
        /// </summary>
        /// <param name="locId"></param>
        private void CheckPutawayLoc(string locId)
        {
            location location = _repo.GetByID<location>(locId);
            // A missing location, one with an empty LOC, and one whose STATUS is "Maintain" are
            // all rejected with the same error.
            if (location == null || string.IsNullOrEmpty(location.LOC) || location.STATUS == "Maintain")
            {
                throw new BusinessException(C.R("VAS_000312"));
            }
        }

        /// <summary>
        /// 创建上架明细表
        /// </summary>
        /// <param name="finishDetail">加工成品明细</param>
        /// <param name="putawayQty">上架数量</param>
        /// <param name="putawayDto"></param>
        private vas_putaway_detail CreateVasPutawayDetail(vas_finish_detail finishDetail, decimal putawayQty, VasPutawayDetailEditDTO putawayDto)
        {
            // The new row is marked Complete at creation. Its source LOC, LOT, KEY_LOT, LPN and
            // case come from the finished detail's TO_ fields, and only TO_LOC comes from the DTO.
            // TO_LPN_ID and TO_CASE_ID repeat the source values, so only the location changes.
            vas_putaway_detail putawayDetailModel = new vas_putaway_detail();
            putawayDetailModel.WH_ID = finishDetail.WH_ID;
            putawayDetailModel.VAS_FINISH_GUID = finishDetail.VAS_FINISH_GUID;
            putawayDetailModel.VAS_ORDER_ID = finishDetail.VAS_ORDER_ID;
            putawayDetailModel.OWNER_ID = finishDetail.OWNER_ID;
            putawayDetailModel.SKU_ID = finishDetail.SKU_ID;
            putawayDetailModel.SKU_NAME = finishDetail.SKU_NAME;
            putawayDetailModel.VAS_PUTAWAY_GUID = Guid.NewGuid().ToString("N");
            putawayDetailModel.PUTAWAY_QTY = putawayQty;
            putawayDetailModel.TO_LOC = putawayDto.TO_LOC;
            putawayDetailModel.LINE_ID = finishDetail.LINE_ID;
            putawayDetailModel.PT_STATUS_SC = PutawayStatus.Complete.ToString();
            putawayDetailModel.LOC = finishDetail.TO_LOC;
            putawayDetailModel.LPN_ID = finishDetail.TO_LPN_ID;
            putawayDetailModel.CASE_ID = finishDetail.TO_CASE_ID;
            putawayDetailModel.LOT = finishDetail.TO_LOT;
            putawayDetailModel.KEY_LOT = finishDetail.TO_KEY_LOT;
            putawayDetailModel.TO_LPN_ID = finishDetail.TO_LPN_ID;
            putawayDetailModel.TO_CASE_ID = finishDetail.TO_CASE_ID;
            // ConvertNULL and AutoFillModelData run before Insert, so whatever they set is part of
            // the inserted row.
            CommonMethod.ConvertNULL(putawayDetailModel);
            AutoFillModelData(putawayDetailModel);
            _repo.Insert(putawayDetailModel);

            return putawayDetailModel;
        }

        /// <summary>
        /// 检查加工入库明细 上架数量
        /// </summary>
        /// <param name="finishDetailList">加工入库明细</param>
        /// <param name="putawayQty">上架数量</param>
        private void CheckFinishDetail(List<vas_finish_detail> finishDetailList, decimal? putawayQty)
        {
            // An empty list is rejected before any quantity is summed.
            if (finishDetailList.Count == 0)
            {
                throw new BusinessException(C.R("VAS_000313"));
            }

            //获取加工入库明细中未上架的总数量
            decimal totalQty = finishDetailList.Sum(p => p.VASED_QTY - p.PUTAWAY_QTY) ?? 0;

            // A null putawayQty makes this lifted comparison false, so it passes the check.
            if (putawayQty > totalQty)
            {
                throw new BusinessException(string.Format(C.R("VAS_000314"), putawayQty, totalQty));
            }
        }
        #endregion

        #region 明细功能
        /// <summary>
        /// VAS上架明细保存
        /// </summary>
        /// <param name="putawayDetailDTO">VAS上架实体</param>
        /// <returns></returns>
        public string VasManualPutaway(VasPutawayDetailEditDTO putawayDetailDTO)
        {
            string msg = string.Empty;

            #region 检查VAS单状态是否，立即上架按钮权限
            // The order is loaded by the DTO's id before the status check, and the returned entity
            // is not kept here.
            GetVasOrderById(putawayDetailDTO.VAS_ORDER_ID);
            CheckVasOrderStatus(putawayDetailDTO.VAS_ORDER_ID, VasStatus.Putaway, false);
            #endregion

            #region 检查加工明细是否已上架
            vas_finish_detail finishDetail = _repo.GetByID<vas_finish_detail>(putawayDetailDTO.VAS_FINISH_GUID);
            if (finishDetail == null)
            {
                throw new BusinessException(C.R("VAS_000315"));
            }

            // A finished detail whose VASED_QTY reduces to zero has nothing to put away.
            if (CommonMethod.GetDecReduce(finishDetail.VASED_QTY) == decimal.Zero)
            {
                throw new BusinessException(C.R("VAS_000316"));
            }

            // This guards against putting away more than was finished, by comparing VASED_QTY with
            // the already put-away quantity plus the request. For example, VASED 10 with 7 put
            // away: a request of 4 gives -1 and is rejected, while 3 gives 0 and passes.
            if (CommonMethod.GetDecReduce(finishDetail.VASED_QTY, CommonMethod.GetDecPlus(finishDetail.PUTAWAY_QTY, putawayDetailDTO.PUTAWAY_QTY)) < decimal.Zero)
            {
                throw new BusinessException(C.R("VAS_000317"));

            }
            #endregion

            #region 写入上架明细
            // Unlike CreateVasPutawayDetail, this row starts as Processing and also carries
            // SKU_OWNER_ID. It is only built here; the insert happens inside the Commit below.
            vas_putaway_detail putawayDetailModel = new vas_putaway_detail();
            putawayDetailModel.WH_ID = finishDetail.WH_ID;
            putawayDetailModel.VAS_PUTAWAY_GUID = Guid.NewGuid().ToString("N");
            putawayDetailModel.VAS_FINISH_GUID = finishDetail.VAS_FINISH_GUID;
            putawayDetailModel.VAS_ORDER_ID = finishDetail.VAS_ORDER_ID;
            putawayDetailModel.LINE_ID = finishDetail.LINE_ID;
            putawayDetailModel.PT_STATUS_SC = PutawayStatus.Processing.ToString();
            putawayDetailModel.OWNER_ID = finishDetail.OWNER_ID;
            putawayDetailModel.SKU_ID = finishDetail.SKU_ID;
            putawayDetailModel.SKU_NAME = finishDetail.SKU_NAME;
            putawayDetailModel.PUTAWAY_QTY = putawayDetailDTO.PUTAWAY_QTY;
            putawayDetailModel.LOC = finishDetail.TO_LOC;
            putawayDetailModel.LPN_ID = finishDetail.TO_LPN_ID;
            putawayDetailModel.CASE_ID = finishDetail.TO_CASE_ID;
            putawayDetailModel.LOT = finishDetail.TO_LOT;
            putawayDetailModel.KEY_LOT = finishDetail.TO_KEY_LOT;
            putawayDetailModel.TO_LOC = putawayDetailDTO.TO_LOC;
            putawayDetailModel.TO_LPN_ID = finishDetail.TO_LPN_ID;
            putawayDetailModel.TO_CASE_ID = finishDetail.TO_CASE_ID;
            putawayDetailModel.SKU_OWNER_ID = finishDetail.SKU_OWNER_ID;
            CommonMethod.ConvertNULL(putawayDetailModel);
            AutoFillModelData(putawayDetailModel);
            #endregion

            // Everything inside this Commit runs as one unit: the insert, the putaway-task
            // inventory posting (flag "Y" only), the finished-detail update and the log. Normal
            // inventory is posted later, when DetailPutawayConfirm confirms the row. msg receives
            // Commit's outcome text and is returned unchanged.
            Commit(() =>
            {
                _repo.Insert(putawayDetailModel);

                //周转表
                putaway_task_detail pre = WmsAutoMapper.Mapper.Map<vas_putaway_detail, putaway_task_detail>(putawayDetailModel);
                pre.PUTAWAY_QTY = putawayDetailModel.PUTAWAY_QTY;
                pre.TO_LOT = putawayDetailModel.LOT;
                pre.TO_KEY_LOT = putawayDetailModel.KEY_LOT;
                pre.SKU_OWNER_ID = putawayDetailModel.OWNER_ID;
                _invTransRecord.ExecuteSpInventory(_unitOfWork, pre, nameof(putaway_task_detail), "Y", InvOperationType.PutawayTask, putawayDetailModel.PUTAWAY_QTY.GetDecValue());

                //更新VAS加工明细上架状态
                finishDetail.PT_STATUS_SC = PutawayStatus.Processing;
                finishDetail.PUTAWAY_QTY = finishDetail.PUTAWAY_QTY + putawayDetailDTO.PUTAWAY_QTY.GetDecValue();
                _repo.Update(finishDetail);

                //日志写入
                _operationLogProcessor.Log(new OperationInfo
                {
                    BussnessId = putawayDetailDTO.VAS_ORDER_ID,
                    OperationModule = OperationModule.VAS,
                    Operation = Operation.CreatePutawayTask,
                });
            }, out msg);

            return msg;
        }

        /// <summary>
        /// 批量加工上架确认（加工上架单）
        /// </summary>
        /// <param name="putawayGuids">上架明细GUID集合</param>
        /// <returns></returns>
        public List<SyncResult> DetailPutawayConfirm(List<string> putawayGuids)
        {
            List<SyncResult> ResList = new List<SyncResult>();

            // GUIDs with no matching row are ignored, and finding no rows at all raises the same
            // error as an empty input.
            List<vas_putaway_detail> vasPutawayDetailList = _repo.GetByQuery<vas_putaway_detail>(p => putawayGuids.Contains(p.VAS_PUTAWAY_GUID)).ToList();
            if (putawayGuids == null || putawayGuids.Count <= 0 || vasPutawayDetailList == null || vasPutawayDetailList.Count <= 0)
            {
                throw new BusinessException(C.R("VAS_000320"));
            }

            // The order, Init and the status check all use only the first row's VAS_ORDER_ID. The
            // other rows' VAS_ORDER_ID values are not compared against it.
            vas_order order = GetVasOrderById(vasPutawayDetailList.First().VAS_ORDER_ID);
            Init(vasPutawayDetailList.First().VAS_ORDER_ID);
            CheckVasOrderStatus(order.VAS_ORDER_ID, VasStatus.Putaway, false);

            foreach (var putawayItem in vasPutawayDetailList)
            {
                try
                {
                    // Only New or Processing rows can be confirmed. Any other status throws, the
                    // catch below records a failed SyncResult, and the loop moves on to the next
                    // row.
                    if (putawayItem.PT_STATUS_SC != PutawayStatus.New.ToString() && putawayItem.PT_STATUS_SC != PutawayStatus.Processing.ToString())
                    {
                        throw new BusinessException(C.R("VAS_000072"));
                    }

                    // Each row gets its own Commit, so a failure in one row does not undo rows
                    // already confirmed. A non-empty res marks that row as failed.
                    vas_finish_detail finishDetail = _repo.GetByID<vas_finish_detail>(putawayItem.VAS_FINISH_GUID);
                    string res = string.Empty;
                    Commit(() =>
                    {
                        putawayItem.PT_STATUS_SC = PutawayStatus.Complete.ToString();
                        putawayItem.UPDATED_BY = _user.UserID;
                        putawayItem.UPDATED_DATE = DateTime.Now;
                        _repo.Update(putawayItem);

                        // The status is recomputed from quantities already added when the row was
                        // created. It is Complete only when PUTAWAY_QTY equals VASED_QTY.
                        finishDetail.PT_STATUS_SC = (finishDetail.VASED_QTY == finishDetail.PUTAWAY_QTY) ? PutawayStatus.Complete : PutawayStatus.Processing;
                        finishDetail.UPDATED_BY = _user.UserID;
                        finishDetail.UPDATED_DATE = DateTime.Now;
                        _repo.Update(finishDetail);

                        //周转
                        putaway_task_detail preput = WmsAutoMapper.Mapper.Map<vas_putaway_detail, putaway_task_detail>(putawayItem);
                        preput.PUTAWAY_QTY = putawayItem.PUTAWAY_QTY;
                        preput.TO_LOT = putawayItem.LOT;
                        preput.TO_KEY_LOT = putawayItem.KEY_LOT;
                        preput.SKU_OWNER_ID = preput.OWNER_ID;
                        // This is the second inventory stage. It records the putaway transaction,
                        // then posts Putaway with flag "N", following the "Y" task posting made
                        // when the row was created.
                        _invTransRecord.InsertPutawayInvTrans(_unity, _unitOfWork, preput, decimal.Zero);
                        _invTransRecord.ExecuteSpInventory(_unitOfWork, preput, nameof(putaway_task_detail), "N", InvOperationType.Putaway, preput.PUTAWAY_QTY.GetDecValue());

                    }, out res);
                    if (!string.IsNullOrEmpty(res))
                    {
                        // Each result names the order, not the putaway row, so several rows of one
                        // order produce entries with the same DATA_ID.
                        ResList.Add(new SyncResult()
                        {
                            WH_ID = order.WH_ID,
                            DATA_ID = order.VAS_ORDER_ID,
                            IS_OK = "N",
                            ERROR_MSG = string.Concat(C.R("VAS_000321"), ",", C.R("VAS_000274"), ":", res)
                        });
                    }
                    else
                    {
                        ResList.Add(new SyncResult()
                        {
                            WH_ID = order.WH_ID,
                            DATA_ID = order.VAS_ORDER_ID,
                            IS_OK = "Y"
                        });
                    }
                }
                catch (Exception ex)
                {
                    ResList.Add(new SyncResult()
                    {
                        WH_ID = order.WH_ID,
                        DATA_ID = order.VAS_ORDER_ID,
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }

            // This runs after every row has been attempted, whether or not any failed, and outside
            // any Commit shown here.
            UpdateOrderStatus(VasStatus.Putaway, true);

            Commit(() =>
            {

                // The log status and message both come from the counts of "Y" and "N" results. For
                // example, 3 confirmed and 1 failed gives "#VAS_000322#:3,#VAS_000276#1".
                OperationStatus? logStatus = CommonMethod.ConvertOperationStatus(ResList.Where(w => w.IS_OK == "Y").Count(), ResList.Where(w => w.IS_OK == "N").Count());
                _operationLogProcessor.UdfLog(new UdfOperationInfo
                {
                    BussnessId = order.VAS_ORDER_ID,
                    OperationModule = OperationModule.VAS,
                    Status = logStatus,
                    OperationLog = string.Format("#VAS_000322#:{0},#VAS_000276#{1}", ResList.Where(w => w.IS_OK == "Y").Count(), ResList.Where(w => w.IS_OK == "N").Count())
                }); ;
            });

            return ResList;
        }

        #endregion
    }
}
