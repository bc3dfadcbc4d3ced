/*
 * Allocates stock to VAS order lines and cancels those allocations, one line per database
 * transaction, and lists stock rows that a line could be allocated from by hand.
 * AutoAllocateCommon picks the lines that still have open quantity and groups them by SKU. Each
 * group goes through CommonMethod.ThreadExecLimit and MultiTaskFactory.GetResult into
 * SaveAllocate, which gives every line its own child container, unit of work and transaction, so a
 * failing line leaves the other lines as they are. DetailCancelAllocate does the same for pick
 * lines through SaveCancelAllocate and ExecuteVasCancelAllocate. Then, in the service's own unit
 * of work, ResetVasAllocate recounts each line's allocated quantity from the remaining pick lines
 * and ResetVasOrderStatus works out the order status again. Both return one SyncResult per line,
 * with IS_OK set to "Y" or "N".
 */
using System;
using System.Security;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WebWork;
using Quantum.Framework.WebApp.Mapping;
using System.Net.Http;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.VAS;
using System.Runtime.Serialization.Json;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Json;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.WebUI.Models;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools.FrameWork;

namespace SCM.WMS7.Service
{
    /// <summary>
    ///退备件单上架/下架/主表/明细/检验 增（修改备注同..）；删；查；类
    /// </summary>
    public partial class VasOrderService : BaseVasService, IVasOrderService
    {
        #region 备件分配
        /// <summary>
        /// 备件分配
        /// </summary>
        /// <param name="vasOrderId">主键ID</param>
        /// <returns></returns>
        public List<SyncResult> AutoAllocateCommon(string vasOrderId,List<decimal> lineIds, WHConfigQueryDTO wh = null)
        {
            // This list is returned only when no line qualifies; otherwise the gathered worker
            // results are returned.
            var ResList = new List<SyncResult>();
            List<vas_order_detail> vasDetailList = null;
            // A null or empty lineIds takes every line of the order. A line qualifies only while
            // VAS_QTY minus allocated, picked and vased quantities, with nulls counted as 0, is
            // above zero: 10−4−3−0=3 is taken, and 10−4−3−3=0 is skipped.
            if (lineIds == null || lineIds.Count <= 0)
            {
                vasDetailList = _repo.GetByQuery<vas_order_detail>(q => q.VAS_ORDER_ID == vasOrderId&&
                                                                  ((q.VAS_QTY??0) - (q.VAS_ALLOCATED_QTY??0 ) - (q.VAS_PICKED_QTY ?? 0) - (q.VASED_QTY ?? 0))>0 );
            }
            else
            {
                vasDetailList = _repo.GetByQuery<vas_order_detail>(q => q.VAS_ORDER_ID == vasOrderId && lineIds.Contains(q.LINE_ID) &&
                                                                 ((q.VAS_QTY ?? 0) - (q.VAS_ALLOCATED_QTY ?? 0) - (q.VAS_PICKED_QTY ?? 0) - (q.VASED_QTY ?? 0)) > 0);
            }
            // With nothing left to allocate, a single failed result is returned that carries the
            // order ID but no line ID.
            if (vasDetailList == null || vasDetailList.Count <= 0)
            {
                ResList.Add(new SyncResult() { DATA_ID = vasOrderId, IS_OK = "N", ERROR_MSG = C.R("VAS_000281") });
                return ResList;
            }
            // Lines are batched per distinct SKU, so all lines of one SKU are handled together in
            // a single SaveAllocate call.
            List<string> listSku = vasDetailList.Select(s => s.SKU_ID).Distinct().ToList();
            var listControllerCase = new List<SaveDelegate>();
            var listObj = new List<object>();
            List<IAsyncResult> ls = new List<IAsyncResult>();
            foreach (string skuId in listSku)
            {
                List<vas_order_detail> deatilList = vasDetailList.Where(d => d.SKU_ID == skuId).OrderByDescending(o => o.VAS_ORDER_ID + o.LINE_ID.ToString()).ToList();
                //多线程处理
                SaveDelegate method = SaveAllocate;
                listObj.Add(deatilList);
                listControllerCase.Add(method);
            }
            // The current logical login user and session ID are passed into each SaveAllocate
            // call, so that the worker can set them again before it resolves any services.
            var result = MultiTaskFactory.GetResult(CommonMethod.ThreadExecLimit<vas_order_detail>(listObj), (s, i) =>
            {
                return SaveAllocate(s, CommonMethod.GetLogicalLoginUser(), Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID(), wh);
            });
            return result;
        }

        /// <summary>
        /// Handles one SKU batch. Each line is committed or rolled back on its own, and each line
        /// yields exactly one SyncResult.
        /// </summary>
        private List<SyncResult> SaveAllocate(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid,
            WHConfigQueryDTO wh)
        {
            List<SyncResult> ResList = new List<SyncResult>();
            // obj is the per-SKU List<vas_order_detail> that AutoAllocateCommon built.
            List<vas_order_detail> deatilList = obj as List<vas_order_detail>;
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            // One dictionary per batch is handed to every ExecuteVasAllocate call in the loop.
            // Whatever one line stores there is seen by the later lines of the same SKU, but never
            // by other batches.
            Dictionary<string,List<shipping_stockup_detail>> dicShippingStockupDetail = new Dictionary<string,List<shipping_stockup_detail>>() ;
            foreach (vas_order_detail detail in deatilList)
            {
                try
                {

                    // wh is passed by ref to the container factory. A new child container per line
                    // gives each line its own work context and data context.
                    using (var lifetimescope = UnityTool.GetCreateChildContainer(ref wh))
                    { 
                        IWmsWorkContext iwc = lifetimescope.WorkContext as IWmsWorkContext;
                        WMSUnitOfWork unitOfWork = iwc.Resolve<WMSUnitOfWork>();
                        // The transaction covers only this one line's allocation.
                        var transaction = unitOfWork.DataContext.Database.BeginTransaction();
                        try
                        { 
                            ExecuteVasAllocate(iwc, unitOfWork, detail, loginUser.UserID, wh, dicShippingStockupDetail);
                            // The unit of work is committed before the database transaction. An
                            // exception from either one falls into the catch below and rolls the
                            // line back.
                            unitOfWork.Commit();
                            transaction.Commit();
                            ResList.Add(new SyncResult()
                            {
                                WH_ID = detail.WH_ID,
                                DATA_ID = detail.VAS_ORDER_ID,
                                DATA_LINE_ID = detail.LINE_ID.ToString(),
                                IS_OK = "Y",
                                ERROR_MSG = ""
                            });
                        }
                        catch (Exception phaseError)
                        {
                            // The error is logged, the line is rolled back and reported as "N"
                            // with the exception message, and the loop goes on to the next line.
                            LogEx.LogError(phaseError);
                            transaction.Rollback();
                            ResList.Add(new SyncResult() { WH_ID = detail.WH_ID,
                                DATA_ID = detail.VAS_ORDER_ID,
                                DATA_LINE_ID = detail.LINE_ID.ToString(),
                                IS_OK = "N",
                                ERROR_MSG = phaseError.Message});
                        }
                        finally
                        {
                            // The transaction is disposed on both paths before the container scope
                            // closes.
                            transaction.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This outer catch covers failures in building the container or starting the
                    // transaction. Those failures are reported but not logged.
                    ResList.Add(new SyncResult() { WH_ID = detail.WH_ID,
                        DATA_ID = detail.VAS_ORDER_ID,
                        DATA_LINE_ID = detail.LINE_ID.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = ex.Message });
                } 
            }
            return ResList;
        }
        /// <summary>
        /// 获取库存详情
        /// </summary>
        /// <param name="vasAllocateDTO"></param>
        /// <returns></returns>
        public List<ShippingWhDetailQueryDTO> GetVasInvAllocateDetail(VasOrderDetailAllocateEditDTO vasAllocateDTO)
        {
            // Every returned row gets a pack quantity of 1.
            int num = 1;//默认的pack_qty
            List<ShippingWhDetailQueryDTO> listShippingWhDetail = new List<ShippingWhDetailQueryDTO>();
            // The order line supplies the owner and SKU for the query and the values copied onto
            // each row.
            vas_order_detail orderDetail = this._repo.GetByID<vas_order_detail>(vasAllocateDTO.VAS_ORDER_ID, vasAllocateDTO.LINE_ID);
            string sku_property = string.Empty;
            string whStrs = "";

            if (vasAllocateDTO != null)
            {
                // Search conditions from the DTO become SQL WHERE fragments for the
                // INV_LOT_LOC_LPN_CASE and LOT_ATTRIBUTE tables, and these fragments are appended
                // to the query.
                whStrs += vasAllocateDTO.GetDtoToSearchSqlWhere<VasOrderDetailAllocateEditDTO, inv_lot_loc_lpn_case>("INV_LOT_LOC_LPN_CASE");
                whStrs += vasAllocateDTO.GetDtoToSearchSqlWhere<VasOrderDetailAllocateEditDTO, lot_attribute>("LOT_ATTRIBUTE", true);
            }
            // sku_property is still empty at this point, so the SKU_PROPERTY condition is left
            // out. The query tail is just the DTO filters and an ordering by produce date, newest
            // lot first.
            DataTable dt = CommonMethod.GetDataDt(_unitOfWork.DataContext, DBSql.GetOutBoundSql("GETMANUALALLOCATE", _unitOfWork.DataContext.Database,
              orderDetail.OWNER_ID, //业主ID
              orderDetail.SKU_ID,   
              (string.IsNullOrEmpty(sku_property) ? " " + whStrs : " AND LOT_ATTRIBUTE.SKU_PROPERTY ='" + sku_property + "' " + whStrs) + " ORDER BY  LOT_ATTRIBUTE.PRODUCE_DATE DESC "));
            foreach (var item in _outboundCommonMethod.DataTableToList<ShippingWhDetailQueryDTO>(dt))
            {
                // Format "N" gives 32 hex digits with no dashes, which is a fresh key for each
                // candidate row.
                item.GUID = Guid.NewGuid().ToString("N");
                // Each stock row is shaped as a new, still unallocated line of this VAS order. It
                // uses standard pack and EA units, and its target case and LPN are the same as its
                // source case and LPN.
                item.ORDER_STATUS_SC = OrderStatus.New;
                item.WH_ID = orderDetail.WH_ID;
                item.SHIPPING_ORDER_ID = orderDetail.VAS_ORDER_ID;
                item.ALLOCATED_QTY = 0;
                item.ORDER_LINE_ID = orderDetail.LINE_ID;
                item.SKU_NAME = orderDetail.SKU_NAME;
                item.PACK_ID = "STD";
                item.PACK_QTY = num;
                item.UOM_ID = "EA";
                item.EA_UOM_ID = "EA"; 
                item.DOOR = "";
                item.STOP = "";
                item.ROUTE = "";
                item.TO_CASE_ID = item.CASE_ID;
                item.TO_LPN_ID = item.LPN_ID; 
                listShippingWhDetail.Add(item);
            }
            return listShippingWhDetail;
        }
        #endregion

        #region 取消备件分配
        /// <summary>
        /// 取消备件分配
        /// </summary>
        /// <param name="vasOrderId">主键ID</param>
        /// <returns></returns>
        public List<SyncResult> DetailCancelAllocate(string vasOrderId, List<string> listKey)
        {
            var ResList = new List<SyncResult>();
            // Any exception here, including a failed status check, adds one failed result prefixed
            // with VAS_000285. Results gathered before the exception stay in the list.
            try
            {
                // The order's status is checked against VasStatus.Allocated before any pick line
                // is read.
                CheckVasOrderStatus(vasOrderId, VasStatus.Allocated, true); 
                // listKey holds VAS_PICK_GUIDs, for example the list that GetVasPickIds returns.
                // Pick lines with no allocated quantity left are ignored.
                List<vas_pick_detail> vasPickList = _repo.GetByQuery<vas_pick_detail>(q => listKey.Contains(q.VAS_PICK_GUID)
                                                                                   && q.ALLOCATED_QTY > 0);
                if (vasPickList == null || vasPickList.Count <= 0)
                {
                    throw new BusinessException(C.R("VAS_000282")); 
                }
                //加载订单状态
                GetVasOrderById(vasOrderId);
                //初始化订单引擎
                Init(vasOrderId);
                // As in allocation, pick lines are batched per SKU and sorted by the text of order
                // ID plus line ID.
                List<string> listSku = vasPickList.Select(s => s.SKU_ID).Distinct().ToList();
                var listControllerCase = new List<SaveDelegate>();
                var listObj = new List<object>();
                List<IAsyncResult> ls = new List<IAsyncResult>();
                foreach (string skuId in listSku)
                {
                    List<vas_pick_detail> pickList = vasPickList.Where(w => w.SKU_ID == skuId).OrderByDescending(o => o.VAS_ORDER_ID + o.LINE_ID.ToString()).ToList();
                    //多线程处理
                    SaveDelegate method = SaveCancelAllocate; 
                    listObj.Add(pickList);
                    listControllerCase.Add(method);
                }
                List<object> resobj = CommonMethod.ThreadExecLimit<vas_pick_detail>(listObj);

                // SaveCancelAllocate receives only the login user here, so its session ID stays
                // null.
                ResList = MultiTaskFactory.GetResult(resobj, (s, i) => 
                {
                    return SaveCancelAllocate(s, CommonMethod.GetLogicalLoginUser());
                });
                // When no worker reported any line, one failed result is added so the caller still
                // sees an outcome.
                if (ResList.Count == 0)
                {
                    ResList.Add(new SyncResult()
                    {
                        DATA_ID = vasOrderId,
                        IS_OK = "N",
                        ERROR_MSG = C.R("VAS_000283")
                    });
                }

                // Commit runs the reconciliation in the service's own unit of work and hands back,
                // through redConn, the LINE_IDs whose stored quantity had to be reset.
                string redConn = "";
                Commit(() =>
                {
                    redConn = ResetVasAllocate();
                    ResetVasOrderStatus(); 
                }, out redConn);
                if (!string.IsNullOrEmpty(redConn))
                {
                    ResList.Add(new SyncResult()
                    {
                        DATA_ID = vasOrderId,
                        IS_OK = "N",
                        ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + redConn
                    });
                }
            }
            catch(Exception ex)
            {
                ResList.Add(new SyncResult()
                {
                    DATA_ID = vasOrderId,
                    IS_OK = "N",
                    ERROR_MSG = C.R("VAS_000285") + ":" + ex.Message
                });
            }
            return ResList;
        }

        /// <summary>
        /// 取消分配
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private List<SyncResult> SaveCancelAllocate(
            object obj,
            DTO_LOGIN_USER_INFO loginUser,
            string userssid=null,
            WHConfigQueryDTO wh = null)
        { 
            // Mirrors SaveAllocate for pick lines: one child container and one transaction per
            // pick line, and one result per pick line. Errors in the inner catch are rolled back
            // and reported but not logged.
            List<SyncResult> ResList = new List<SyncResult>();
            List<vas_pick_detail> pickList = obj as List<vas_pick_detail>;
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            foreach (vas_pick_detail pickdetail in pickList)
            {
                try
                {

                    using (var lifetimescope = UnityTool.GetCreateChildContainer(ref wh))
                    {
                        IWmsWorkContext iwc = lifetimescope.WorkContext as IWmsWorkContext;
                        var unitOfWork = iwc.Resolve<WMSUnitOfWork>();
                        var transaction = unitOfWork.DataContext.Database.BeginTransaction();
                        try
                        {
                            // Releases the pick line's allocation inside this line's transaction.
                            // The commits that follow make it permanent.
                            ExecuteVasCancelAllocate(iwc, unitOfWork, pickdetail, loginUser.UserID);
                            unitOfWork.Commit(); 
                            transaction.Commit();
                            ResList.Add(new SyncResult()
                            {
                                WH_ID = pickdetail.WH_ID,
                                DATA_ID = pickdetail.VAS_ORDER_ID,
                                DATA_LINE_ID = pickdetail.LINE_ID.ToString(),
                                IS_OK = "Y",
                                ERROR_MSG = ""
                            });
                        }
                        catch (Exception ex)
                        {
                            transaction.Rollback();
                            ResList.Add(new SyncResult()
                            {
                                WH_ID = pickdetail.WH_ID,
                                DATA_ID = pickdetail.VAS_ORDER_ID,
                                DATA_LINE_ID = pickdetail.LINE_ID.ToString(),
                                IS_OK = "N",
                                ERROR_MSG = ex.Message
                            });
                        }
                        finally
                        {
                            transaction.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    ResList.Add(new SyncResult()
                    {
                        WH_ID = pickdetail.WH_ID,
                        DATA_ID = pickdetail.VAS_ORDER_ID,
                        DATA_LINE_ID = pickdetail.LINE_ID.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }
            return ResList;
        }
        #endregion
        #region 备件拣货单明细

        #endregion

        #region 取得备件拣货单GUID
        /// <summary>
        /// 根据备件单号取得拣货明细GUID
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public List<string> GetVasPickIds(string id)
        {
            // Returns every pick line GUID of the order, whatever its allocated quantity.
            return _repo.GetQueryableByQuery<vas_pick_detail>(x => x.VAS_ORDER_ID == id).Select(x => x.VAS_PICK_GUID).ToList();
        }
        #endregion

        /// <summary>
        /// Cancels the allocation of the pick line pickDetail in the work context unity, the
        /// reverse of ExecuteVasAllocate: its allocated stock is released, the order line's
        /// VAS_ALLOCATED_QTY lowered by it and the line's status worked out again, and the pick
        /// line deleted. The caller commits.
        /// </summary>
        private void ExecuteVasCancelAllocate(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, vas_pick_detail pickDetail, string userID)
        {
            var repo = unity.Resolve<CrudRepositoryBase>();
            var invTransRecord = unity.Resolve<InvTransRecord>();
            // The pick line is read again through this context's repository, so the update and
            // delete act on an entity that this unit of work holds.
            var pick = repo.GetByID<vas_pick_detail>(pickDetail.VAS_PICK_GUID);
            var detail = repo.GetByID<vas_order_detail>(pick.VAS_ORDER_ID, pick.LINE_ID);
            detail.VAS_ALLOCATED_QTY = CommonMethod.GetDecReduce(detail.VAS_ALLOCATED_QTY, pick.ALLOCATED_QTY);
            // The status is worked out after the quantity change, so it is based on the lowered
            // allocation.
            detail.VAS_STATUS_SC = GetVasOrderDetailStatus(detail.VAS_ORDER_ID, detail.LINE_ID.ToString(), unity, detail);
            repo.Update(detail);
            // The inventory call receives the pick quantity with its sign flipped, for example 4
            // becomes −4, under the Allocate operation, which releases the stock.
            invTransRecord.ExecuteSpInventory(unitOfWork, pick, "vas_pick_detail", "N", InvOperationType.Allocate, CommonMethod.GetDecReduce(0, pick.ALLOCATED_QTY));
            // UPDATED_BY is set just before the delete, so the deleting user is recorded on the
            // pick line.
            pick.UPDATED_BY = userID;
            repo.Delete(pick);
        }

        /// <summary>
        /// Resets each order line's VAS_ALLOCATED_QTY to what its remaining pick lines still hold
        /// (the cancels ran in their own contexts) and saves it; gives the lines (LINE_IDs,
        /// comma-separated) whose stored quantity was out of step, empty when all agreed.
        /// </summary>
        private string ResetVasAllocate()
        {
            // The order's remaining pick lines are read once and used for all of its lines.
            var picks = _repo.GetByQuery<vas_pick_detail>(q => q.VAS_ORDER_ID == _vasOrder.VAS_ORDER_ID);
            var resetLines = new List<int>();
            foreach (var detail in Details)
            {
                // The line is reloaded because the cancels changed it through other contexts, and
                // the copy held here could be stale.
                _repo.Reload(detail);
                // Null pick quantities count as 0. Picks of 3 and 2 give 5, so a stored value of 9
                // is reset to 5 and that line is recorded.
                var allocatedQty = picks.Where(p => p.LINE_ID == detail.LINE_ID).Sum(p => p.ALLOCATED_QTY.GetValueOrDefault());
                if (detail.VAS_ALLOCATED_QTY.GetValueOrDefault() != allocatedQty)
                {
                    detail.VAS_ALLOCATED_QTY = allocatedQty;
                    _repo.Update(detail);
                    resetLines.Add(detail.LINE_ID);
                }
            }
            // All corrected lines are saved in a single SaveChanges call.
            _unitOfWork.SaveChanges();
            // The result is empty when every line already matched its pick lines.
            return string.Join(",", resetLines);
        }

        /// <summary>
        /// Re-reads the order and its lines after their allocations were cancelled (in their own
        /// contexts) and moves the order status back to what the quantities give.
        /// </summary>
        private void ResetVasOrderStatus()
        {
            // The order and all its lines are reloaded first, so the status is worked out from the
            // values stored after the per-line cancels.
            _repo.Reload(_vasOrder);
            Details.ForEach(d => _repo.Reload(d));
            UpdateOrderStatus(VasStatus.Allocated, false);
        }
    }
}
