/*
 * Confirms picks on value-added-service orders and reports the outcome of cancelled pick checks
 * back to other services. SaveCancelPickConfirm handles each incoming pick row in its own child
 * container and transaction, so every row succeeds or fails alone. ConfirmPick(dto) loads the
 * order and checks its status, then handles drive-in locations. It spreads the requested quantity
 * over the matching pick rows, hands them to Picks, and then reloads the details and sets the
 * order status. CancelAllocate releases allocation per order line and records negative inventory
 * transactions, and ConfirmPick(string) turns every outcome into SyncResult rows instead of
 * throwing.
 */
using Dapper;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameworkWeb;
using Quantum.FrameworkWeb.WORK;
using Quantum.Framework.WEB.Abstractions.Conventions;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.LabelPrint;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Rcv;
using SCM.WMS7.Service.Server;
using SCM.WMS7.Service.Server.DTO;
using SCM.WMS7.Service.TakeOut;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.VAS;
using SCM.WMS7.Service.WebApiHelper;
using SCM.WMS7.Service.WebApiHelper.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using SCM.WMS7.Model.Common;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using System.Linq;
using Quantum.FrameWorkCore.NPOI;
using Quantum.FrameWorkCore.WEB.Model.Enum;
using Microsoft.EntityFrameworkCore;
using System.Data.Common;
using Quantum.FrameWorkCore.DapperEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.VAS.DriveInLocMethod.Class;
using SCM.WMS7.Service.VAS.DriveInLocMethod.Service;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WebWork.HttpServer;
using Quantum.FrameWorkCore.Tools;
using Microsoft.AspNetCore.Http;
using SCM.WMS7.Service.AdditionalDataToSave;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameworkWeb.CacheWork;
using Quantum.FrameWorkCore.Tools.Cache;
using SCM.WMS7.Service.CommonMethodClass;
using Quantum.FrameWorkCore.WebUI.Common;
using SCM.Contract.RoleManage;
using SCM.WMS7.Service.Tools.SequenceId;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using VasOrderStatus = SCM.WMS7.DTO.Enum.VasStatus;
using static Quantum.FrameWorkCore.WebUI.C;
namespace SCM.WMS7.Service
{
    public partial class VasOrderService : BaseVasService, IVasOrderService
    {
        #region  回传提货复核结果

        /// <summary>
        /// 提货复核跨服务传输
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="loginUser"></param>
        /// <param name="userssid"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<SyncResult> SaveCancelPickConfirm(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            // One SyncResult is added per input row, success or failure, so callers can match
            // results to rows by VAS_ORDER_ID and LINE_ID.
            List<SyncResult> syncResult = new List<SyncResult>();
            // The as-cast gives null when obj is not a List<vas_pick_detail>, so callers must pass
            // exactly that type.
            List<vas_pick_detail> models = obj as List<vas_pick_detail>;

            // The login user is set before the loop so that work resolved in each child container
            // runs as this user.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            foreach (vas_pick_detail data in models)
            {
                // Each row gets its own child scope, disposed at the end of the iteration, so its
                // repositories and unit of work are separate from the other rows.
                using var scope = UnityTool.GetCreateChildContainer(ref wh);
                IWmsWorkContext _unity = scope.WorkContext as IWmsWorkContext;
                var orderRepo = _unity.Resolve<CrudRepository<SCM.WMS7.Model.Models.vas_order>>();
                var orderDetailRepo = _unity.Resolve<CrudRepository<SCM.WMS7.Model.Models.vas_order_detail>>();
                var pickRepo = _unity.Resolve<CrudRepository<SCM.WMS7.Model.Models.vas_pick_detail>>();
                var invCommon = _unity.Resolve<InvCommonMethod>();
                var invTransRecord = _unity.Resolve<InvTransRecord>();
                var _db = _unity.Resolve<UnitOfWork<scmwmsContext>>();
                // The transaction is opened on the child scope's context, so rolling back one row
                // leaves rows already committed untouched.
                var tran = _db.DataContext.Database.BeginTransaction();
                try
                {
                    // The child scope, its unit of work and the warehouse config are passed in so
                    // the cancel work writes through the same context that holds the transaction.
                    ExecuteVasCancelPickConfirm(_unity, _db, data, loginUser.UserID, wh);

                    // The unit of work is committed before the transaction so its writes fall
                    // inside the transaction and are made durable by tran.Commit.
                    _db.Commit(true);
                    tran.Commit();

                    syncResult.Add(new SyncResult()
                    {
                        WH_ID = data.WH_ID,
                        DATA_ID = data.VAS_ORDER_ID,
                        DATA_LINE_ID = data.LINE_ID.ToString(),
                        IS_OK = "Y",
                        ERROR_MSG = ""
                    });
                }
                catch (Exception ex)
                {
                    // Rollback has its own try so a rollback failure is only logged and does not
                    // hide the original exception.
                    try
                    {
                        tran.Rollback();
                    }
                    catch (Exception rollBackEx)
                    {
                        LogEx.LogError(rollBackEx);
                    }

                    LogEx.LogError(ex);
                    // A failed row is reported with IS_OK "N" and the exception message, and the
                    // loop goes on to the next row.
                    syncResult.Add(new SyncResult()
                    {
                        WH_ID = data.WH_ID,
                        DATA_ID = data.VAS_ORDER_ID,
                        DATA_LINE_ID = data.LINE_ID.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
                finally
                {
                    // Runs on both paths so the transaction is released before the scope is
                    // disposed.
                    tran.Dispose();
                }
            }
            return syncResult;
        }


        #endregion
        #region calcuCarton
        /// <summary>
        /// 检查业务单是否存在
        /// </summary>
        public void CheckExist()
        {
            // Depends on Init having set _vasOrder, so it must be called after Init; a missing
            // order throws VAS_000007.
            if (_vasOrder == null)
            {
                throw new BusinessException(C.R("VAS_000007"));
            }
        }

        /// <summary>
        /// An empty pick list is treated as a business error (VAS_000019).
        /// </summary>
        private void CheckPicks(List<vas_pick_detail> picks)
        {
            if (picks.Count == 0)
            {
                throw new BusinessException(C.R("VAS_000019"));
            }
        }
        #endregion
        #region 业务方法

        /// <summary>
        /// Sets the order that CheckExist and the status checks read, then calls Reset.
        /// </summary>
        private void Init(vas_order vasOrder)
        {
            _vasOrder = vasOrder;
            Reset();
        }

        /// <summary>
        /// 执行拣货确认
        /// </summary>
        /// <param name="pickDto"></param>
        /// <returns></returns>
        public WebApiResult ExecConfirmPick(VasPickDetailEditDTO pickDto)
        {
            // Wraps ConfirmPick in a transaction on the service's own unit of work and turns any
            // exception into a result instead of throwing.
            var _tran = _unitOfWork.DataContext.Database.BeginTransaction();
            try
            {
                ConfirmPick(pickDto);
                // ConfirmPick also commits the unit of work at its end; both commits happen before
                // the transaction commit, so all of it stays atomic.
                _unitOfWork.Commit();

                _tran.Commit();

                return new WebApiResult()
                {
                    EXEC_RESULT = "Y",
                    ERROR_MSG = C.R("VAS_000056")
                };
            }
            catch (Exception ex)
            {
                try
                {
                    _tran.Rollback();
                }
                catch (Exception rollBackEx)
                {
                    // A rollback failure is logged only at debug level, and the original error is
                    // still returned.
                    LogEx.LogDebug(rollBackEx.Message);
                }
                LogEx.LogError(ex);
                return new WebApiResult()
                {
                    EXEC_RESULT = "N",
                    ERROR_MSG = string.Format(C.R("VAS_000057"), ex.Message)
                };
            }
            finally
            {
                _tran.Dispose();
            }
        }
        /// <summary>
        /// 拣货确认
        /// </summary>
        /// <param name="pickDto"></param>
        /// <returns></returns>
        public void ConfirmPick(VasPickDetailEditDTO pickDto)
        {
            // An order id is required before anything is loaded (VAS_000049).
            if (string.IsNullOrEmpty(pickDto.VAS_ORDER_ID))
            {
                throw new BusinessException(C.R("VAS_000049"));
            }
            Init(pickDto.VAS_ORDER_ID);
            CheckExist();
            //将可拣货状态的放在一起，方便判断
            List<int> methodStatus = new List<int>() {
                VasStatus.PartAllocated,
                VasStatus.Allocated,
                VasStatus.PartPicked,
                VasStatus.PartVas,
                VasStatus.PartPutaway
            };

            // The order itself must be in one of these five statuses; New is added only after this
            // check, so New is accepted for pick rows but not for the order.
            CheckOrderStatus(methodStatus.ToArray<int>());
            var wh = _unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>();

            methodStatus.Add(VasStatus.New);
            // Runs before pick rows are read and may rewrite pickDto.LOC to its stored value,
            // which the later filter built from the DTO then uses.
            DriveInLocMethod(pickDto);

            #region 修改增值已拣货数量和状态
            // Tracked pick rows of the order in any pickable status including New; passed to Picks
            // with the rows being confirmed.
            List<vas_pick_detail> pickEnd = _repo.GetByQuery<vas_pick_detail>(s => s.VAS_ORDER_ID == _vasOrder.VAS_ORDER_ID && methodStatus.Contains(s.VAS_STATUS_SC));
            // Read with AsNoTracking, so later changes to ALLOCATED_QTY on these rows are not
            // saved by the context on their own; they only carry the quantities to Picks.
            var picks = _unitOfWork.DataContext.vas_pick_detail.AsNoTracking().Where(s => s.VAS_ORDER_ID == _vasOrder.VAS_ORDER_ID).ToList();
            var details = _unitOfWork.DataContext.vas_order_detail.AsNoTracking().Where(q => q.VAS_ORDER_ID == _vasOrder.VAS_ORDER_ID).ToList();

            var ls = picks.Where(s => methodStatus.Contains(s.VAS_STATUS_SC)).ToList();

            if (!ls.Any())
            {
                throw new BusinessException(C.R("VAS_000058"));
            }
            // cloneDto holds the requested pick quantity that the loop below spreads over the
            // rows.
            var cloneDto = pickDto.PICKED_QTY;
            pickDto.PICKED_QTY = 0; //清空，否则无法从库存匹配数据
            SearchParameters searchParameter111 = new SearchParameters();
            // Builds a query from the DTO's fields and applies it in memory to the pickable rows,
            // narrowing them to the ones that match the scanned location, SKU, LPN and similar
            // values.
            CommonMethod.GetSqlWhereByModel<VasPickDetailEditDTO, vas_pick_detail>(searchParameter111, pickDto);
            ls = ls.AsQueryable().Where(searchParameter111.QueryModel).ToList();
            if (ls.Any())
            {
                // The request may not exceed the total allocated on the matching rows, else
                // VAS_000050 is thrown.
                if (cloneDto > ls.Sum(s => s.ALLOCATED_QTY))
                {
                    throw new BusinessException(C.R("VAS_000050"));
                }

                var refreshList = new List<vas_pick_detail>();
                // Rows are used in list order. Example: request 15 over rows allocated 10 and 8:
                // the first keeps 10 and 5 is left; the second gets ALLOCATED_QTY set to 5 and the
                // loop stops, so ALLOCATED_QTY now means the quantity to pick now.
                foreach (var pick in ls)
                {
                    if (cloneDto > pick.ALLOCATED_QTY)
                    {
                        // A row that is fully covered keeps its whole allocation, and only the
                        // rest of the request goes on to later rows.
                        cloneDto = CommonMethod.GetDecReduce(cloneDto, pick.ALLOCATED_QTY);
                    }
                    else
                    {
                        // The last row used is cut down to what is left of the request, which may
                        // be less than its allocation.
                        pick.ALLOCATED_QTY = cloneDto;
                        cloneDto = 0;
                    }

                    //刷新实际地点和外部地码
                    if (!string.IsNullOrEmpty(pickDto.TO_CASE_ID)) { pick.TO_CASE_ID = pickDto.TO_CASE_ID; }
                    if (!string.IsNullOrEmpty(pickDto.TO_LPN_ID)) { pick.TO_LPN_ID = pickDto.TO_LPN_ID; }
                    if (!string.IsNullOrEmpty(pickDto.TO_LOC)) { pick.TO_LOC = pickDto.TO_LOC; }

                    CommonMethod.CheckQty(pick);

                    refreshList.Add(pick);
                    // Stops once the request is used up, so later matching rows are not touched.
                    if (cloneDto == 0)
                    {
                        break;
                    }
                }
                #region 拣货执行库存计算

                // Picks does the inventory movement for the collected rows, using the tracked
                // pickable rows and the order details loaded above.
                Picks(refreshList, pickEnd, details);
                #endregion

            }
            else
            {
                throw new BusinessException(C.R("VAS_000058"));
            }

            // Details are reloaded from the database so they show the quantities that Picks wrote,
            // not stale tracked values.
            List<vas_order_detail> details0 = GetVasOrderDetails(pickDto.VAS_ORDER_ID);
            foreach (var detail1 in details0)
            {
                _repo.Reload<vas_order_detail>(detail1);
            }

            var sumd1 = details0.Sum(p => p.VAS_PICKED_QTY + p.VASED_QTY);
            var sumd2 = details0.Sum(p => p.VAS_QTY);
            // Moves the order status toward Picked after all pick rows are applied.
            UpdateOrderStatus(VasStatus.Picked);

            // The operation log is written before the final commit so it is saved in the same unit
            // of work.
            _operationLogProcessor.Log(new OperationInfo()
                                       {
                                           BussnessId = pickDto.VAS_ORDER_ID,
                                           OperationModule = OperationModule.VAS,
                                           Operation = Operation.ConfirmPicking,
                                       });
            _unitOfWork.Commit();


            #endregion
        }

        /// <summary>
        /// Wms7.3的增值侧位法修改
        /// </summary>
        private void DriveInLocMethod(VasPickDetailEditDTO pickDto)
        {
            // Drive-in handling runs only when a location is given; the location is converted to
            // its stored form before lookup.
            if (!string.IsNullOrEmpty(pickDto.LOC))
            {
                pickDto.LOC = CommonMethod.CoventLoc2DbValue(pickDto.LOC,_unity);
                var detail = _repo.GetByID<location>(pickDto.LOC);
                // Only locations whose category is DriveIn go through the VasOrder routine; other
                // locations leave the DTO's LOC converted but otherwise untouched.
                if (detail != null && detail.LOC_CATEGORY_SC == "DriveIn")
                {
                    // The VasOrder instance is set up in order: inventory query, business query,
                    // pick LPN and quantity, entity type, and only then Execute.
                    VasOrder  innerController = _unity.Resolve<VasOrder>();

                    //InvSearchView库存信息
                    QueryModel model1 = new QueryModel()
                    {
                        Items = new List<ConditionItem>()
                        {
                            new ConditionItem("LOC",QueryMethod.Equal,pickDto.LOC),
                            new ConditionItem("OWNER_ID",QueryMethod.Equal,pickDto.OWNER_ID),
                            new ConditionItem("SKU_ID",QueryMethod.Equal,pickDto.SKU_ID),
                        }
                    };

                    innerController.SetInvQuery(model1);
                    //YardStickView参考信息
                    QueryModel model2 = new QueryModel()
                    {
                        Items = new List<ConditionItem>()
                        {
                            new ConditionItem("LOC",QueryMethod.Equal,pickDto.LOC),
                            new ConditionItem("OWNER_ID",QueryMethod.Equal,pickDto.OWNER_ID),
                            new ConditionItem("SKU_ID",QueryMethod.Equal,pickDto.SKU_ID),
                            new ConditionItem("VAS_ORDER_ID",QueryMethod.Equal,pickDto.VAS_ORDER_ID),
                        }
                    };
                    // The business query adds VAS_ORDER_ID to the inventory conditions, so it
                    // matches only this order's pick rows at the location.
                    innerController.SetBusinessQuery(model2);

                    // A null picked quantity is passed as 0.
                    innerController.SerPickInfo(pickDto.LPN_ID, pickDto.PICKED_QTY.GetValueOrDefault());
                    innerController.SetType<vas_pick_detail>();
                    innerController.Execute();
                }

            }
        }
        #endregion
        #region 取消拣货
        /// <summary>
        /// 取消分配，释放库存
        /// </summary>
        /// <param name="picklist"></param>
        /// <param name="detils"></param>
        private void CancelAllocate(List<vas_pick_detail> picklist, List<vas_order_detail> detils)
        {
            var loginUser = UserContext.GetLoginUser();
            InvTransRecord invTransRecord = _unity.Resolve<InvTransRecord>();
            try
            {
                if (picklist.Any())
                {
                    // Grouping by LINE_ID lets the released quantity of each order line be summed
                    // and taken off that line's detail once.
                    foreach (var grpItem in picklist.GroupBy(g => g.LINE_ID))
                    {
                        var allocatedQty = 0M;
                        foreach (var pickDetail in grpItem.ToList())
                        {
                            //释放库存
                            if (pickDetail.ALLOCATED_QTY != 0)
                            {
                                //计算撤销的拣货数量
                                allocatedQty = CommonMethod.GetDecPlus(allocatedQty, pickDetail.ALLOCATED_QTY);

                                vas_pick_detail cloneDetail= null;
                                 
                                // The current row is read again by GUID. Example: stored
                                // allocation 10 with nothing picked, releasing 10, deletes the
                                // row; releasing 4 leaves allocation 6.
                                cloneDetail = _repo.Get<vas_pick_detail>(s => s.VAS_PICK_GUID == pickDetail.VAS_PICK_GUID);
                                if (cloneDetail.PICKED_QTY <= 0 && cloneDetail.ALLOCATED_QTY <= pickDetail.ALLOCATED_QTY)
                                {
                                    _repo.Delete<vas_pick_detail>(cloneDetail);
                                }
                                else
                                {
                                    cloneDetail.ALLOCATED_QTY = CommonMethod.GetDecReduce(cloneDetail.ALLOCATED_QTY, pickDetail.ALLOCATED_QTY);
                                    _repo.Update(cloneDetail);
                                }

                                // Records an Allocate inventory transaction with the released
                                // quantity made negative (0 minus ALLOCATED_QTY), giving that
                                // quantity back to inventory.
                                invTransRecord.ExecuteSpInventory(_unitOfWork, 
                                                                cloneDetail, //这里的数据更新在上面的行
                                                                "vas_pick_detail", 
                                                                "N", 
                                                                InvOperationType.Allocate, 
                                                                CommonMethod.GetDecReduce((decimal?)0, pickDetail.ALLOCATED_QTY),
                                                                null, 
                                                                false);
                            }
                        }

                        // The line's status is worked out again and its allocated quantity is
                        // reduced by the group total after all its picks are released.
                        var order = detils.FirstOrDefault(f => f.LINE_ID == grpItem.Key);
                        order.VAS_STATUS_SC = GetVasOrderDetailStatus(_vasOrder.VAS_ORDER_ID, grpItem.Key.ToString(), _unity, order);
                        order.VAS_ALLOCATED_QTY = CommonMethod.GetDecReduce(order.VAS_ALLOCATED_QTY, allocatedQty);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        /// <summary>
        /// Batch form of pick confirmation that returns SyncResult rows and never throws to the
        /// caller.
        /// </summary>
        public List<SyncResult> ConfirmPick(string vasOrderId)
        {
            List<SyncResult> ResList = new List<SyncResult>();
            try
            {
                var o = GetVasOrderById(vasOrderId);
                Init(vasOrderId);
                // Checks the order status against Picked before any rows are confirmed.
                CheckVasOrderStatus(vasOrderId, VasOrderStatus.Picked);
                List<SyncResult> res1 = ComfirmPickCommon(vasOrderId, null, null);
                ResList.AddRange(res1);
                // When the shared routine returns no results at all, a single failure row
                // (VAS_000283) is added so the caller always gets an outcome.
                if (ResList.Count == 0)
                {
                    ResList.Add(new SyncResult() { DATA_ID = vasOrderId, IS_OK = "N", ERROR_MSG = R("VAS_000283") });
                }

                // The reload, status update and log run inside Commit, which reports failure
                // through errMsg; a non-empty errMsg becomes an extra failure row.
                Commit(() =>
                {
                    var vasOrderDetails = GetVasOrderDetails(vasOrderId);
                    vasOrderDetails.ForEach(m =>
                    {
                        _repo.Reload(m);//重新从数据库中加载加过单据明细
                    });
                    var VAS_QTY = vasOrderDetails.Sum(p => p.VAS_QTY);
                    var PICKED_QTY = vasOrderDetails.Sum(p => p.VAS_PICKED_QTY);
                    var VASED_QTY = vasOrderDetails.Sum(p => p.VASED_QTY);
                    var ALLOCATED_QTY = vasOrderDetails.Sum(p => p.VAS_ALLOCATED_QTY);
                    // The order status is updated from the freshly reloaded details.
                    UpdateOrderStatus(VasOrderStatus.Picked, true);
                    //业务日志
                    var st = CommonMethod.ConvertOperationStatus(ResList.Where(w => w.IS_OK == "Y").Count(),
                    ResList.Where(w => w.IS_OK == "N").Count());
                    this._operationLogProcessor.UdfLog(new UdfOperationInfo()
                    {
                        BussnessId = vasOrderId,
                        OperationModule = OperationModule.VAS,
                        Status = st,
                        OperationLog = $"#VAS_000289#:{ResList.Where(w => w.IS_OK == "Y").Count()},#VAS_000276#{ResList.Where(w => w.IS_OK == "N").Count()}",
                    });
                }, out var errMsg);
                //写总结果
                if (!string.IsNullOrEmpty(errMsg))
                {
                    ResList.Add(new SyncResult()
                    {
                        DATA_ID = vasOrderId,
                        IS_OK = "N",
                        ERROR_MSG = R("VAS_000273") + "," + R("VAS_000274") + ":" + errMsg
                    });
                }
            }
            catch (Exception ex)
            {

                // Any exception becomes one more failure row; rows already in the list are kept
                // and returned.
                LogEx.LogError(ex);
                ResList.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = vasOrderId,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = R("VAS_000288") + ":" + ex.Message
                });
            }
            return ResList;
        }
    }
}
