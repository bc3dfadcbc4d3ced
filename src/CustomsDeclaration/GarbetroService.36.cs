/*
 * Holds several warehouse operations: matching a container's existing tally group and rules
 * against a target group, cancelling picks for one shipping order, closing inbound tally in the
 * background under a per-receipt lock, registering a container on the current pick task,
 * confirming a move order for one LPN, and batch-cancelling receipts. The write paths that open a
 * database transaction on the shared unit of work commit the unit of work before the transaction.
 * On failure they reset the unit of work before rolling back. The validation helpers stop an
 * operation by throwing BusinessException with a message naming the offending IDs.
 */
using SCM.WMS7.DTO;
using SCM.WMS7.Service.LocationManage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.CustomsDeclaration;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Message;
using SCM.WMS7.DTO.Request.CustomsDeclaration;
using SCM.WMS7.DTO.Request.CustomsDeclaration.Inb;
using SCM.WMS7.DTO.Request.Inbound;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.Contract.Configration.IService;
using Microsoft.EntityFrameworkCore.Query.Internal;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using FunctionStatusProxyService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 播种业务
    /// </summary>
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        #region 播种箱理货

        /// <summary>
        /// 是否入库单的相同理货规则
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="groupId"></param>
        /// <param name="existLpnModel"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        private bool IsSameTallyGroupRuleIds(string receiptId, string groupId, receipt_detail_lpn existLpnModel,
            IWmsWorkContext unity)
        {
            // The repository comes from the work context passed in, not the instance _repo, so
            // every query below runs in the caller's context.
            CrudRepositoryBase repo = unity.Resolve<CrudRepositoryBase>();

            //lpn有的理货组,是否存在入库单

            var existingRuleIds = repo.GetQueryableByQuery<SCM.WMS7.Model.Models.receipt_detail_lpn>(p =>
                p.RECEIPT_ID == existLpnModel.RECEIPT_ID && p.LPN_ID == existLpnModel.LPN_ID, false).Select(p => new
                {
                    p.TALLY_GROUP_ID,
                    p.RECEIPT_LINE_ID
                }).ToList();

            // These are the distinct non-null tally group IDs already on the LPN rows of the
            // existing LPN's own receipt.
            List<string> lpnRuleGids = existingRuleIds.Select(p => p.TALLY_GROUP_ID).Distinct().ToList().RemoveNull()
                .ToList();

            // These line IDs select the receipt_detail rows whose tally rules the LPN already
            // carries.
            List<decimal> existsLineIds = existingRuleIds.Select(p => p.RECEIPT_LINE_ID).Distinct().ToList();

            // Tally rule ids of the receipt lines the LPN already holds, with nulls dropped as in
            // the other three lists.
            List<string> lpnReceiptRuleGids = repo
                .GetQueryableByQuery<SCM.WMS7.Model.Models.receipt_detail>(
                    p => p.RECEIPT_ID == existLpnModel.RECEIPT_ID && existsLineIds.Contains(p.LINE_ID), false)
                .Select(p => p.TALLY_RULES_ID).Distinct().ToList().RemoveNull().ToList();

            //当前理货组

            var groupRuleIds = repo.GetQueryableByQuery<SCM.WMS7.Model.Models.receipt_detail>(p =>
                p.RECEIPT_ID == receiptId && p.TALLY_GROUP_ID == groupId, false).Select(p => new
            {
                p.TALLY_GROUP_ID,
                p.TALLY_RULES_ID
            }).ToList();

            // The query filters on TALLY_GROUP_ID == groupId, so this list is either empty or
            // holds only groupId.
            List<string> groupRuleGids = groupRuleIds.Select(p => p.TALLY_GROUP_ID).Distinct().ToList().RemoveNull()
                .ToList(); //当前理货组id

            // These are the distinct non-null rule IDs of all receipt lines in the target group.
            List<string> RuleGids = groupRuleIds.Select(p => p.TALLY_RULES_ID).Distinct().ToList().RemoveNull()
                .ToList(); //当前理货组中的理货规则id

            // Both the group and the rule sets must match. For example, an LPN in group G1 whose
            // lines use rules R1 and R2 matches target G1 with rules R1 and R2. It fails against
            // G1 with only R1 because the counts differ.
            return SameListString(lpnRuleGids, groupRuleGids) && SameListString(lpnReceiptRuleGids, RuleGids);
        }

        /// <summary>
        /// 判断两个字符类型的集合是否含有相同的元素且数量相同
        /// </summary>
        /// <param name="list1"></param>
        /// <param name="list2"></param>
        /// <returns></returns>
        private bool SameListString(List<string> list1, List<string> list2)
        {
            //相等的如果是对象则指向的是同一块内存
            if (list1 == null && list2 == null)
            {
                // Two null lists count as equal, and exactly one null list never matches.
                return true;
            }
            else if (list1 == null || list2 == null)
            {
                return false;
            }

            // Callers pass lists already made distinct, so equal counts plus every element of
            // list1 appearing in list2 means the same set, in any order.
            if (list1.Count != list2.Count || list1.All(list2.Contains) == false)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// This is a no-op for a seed wall. Otherwise it throws, naming the container and the
        /// receipt already using it.
        /// </summary>
        private void CheckCanBindLpn(bool isSeedWall, string lpn, string receiptId)
        {
            if (!isSeedWall)
            {
                throw new BusinessException(("容器" + lpn + "已被入库单" + receiptId + "使用,无法绑定!").R());
            }
        }

        #endregion

        #region 发货交接-箱拣货管理

        #region 分批发运-拣货取消

        /// <summary>
        /// 取消装车订单拣货-波次发运订单
        /// </summary>
        /// <param name="pickIdList"></param>
        public void CancelShippingContainerPick(List<string> pickIdList)
        {
            // Used only to turn the allowed status codes into display names for the error tip.
            SysCodeSetting sys = new SysCodeSetting(SysCodeSetting.ORDER_STATUS);
            List<int> statusList = new List<int>()
                { OrderStatus.Picked, OrderStatus.PartPicked }; //已拣货、部分拣货

            // Only picks among the given IDs whose status is Picked or PartPicked take part;
            // others are silently ignored.
            List<shipping_pick_detail> pickDetailList = _repo.GetByQuery<SCM.WMS7.Model.Models.shipping_pick_detail>(p =>
                pickIdList.Contains(p.PICK_ID) && statusList.Contains(p.ORDER_STATUS_SC));


            // Throws when no pick qualifies, listing the allowed status names in the message.
            CheckShippingPickDetailExists(pickDetailList, "Tips:" + string.Join(",", statusList.Select(n => { return sys.GetDetailName(n.ToString()); })));

            List<string> shippingOrderIds = pickDetailList.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();

            // All qualifying picks must belong to one shipping order. This is why the first pick
            // of each group below can supply the order ID.
            CheckShippingOrderSingle(shippingOrderIds);

            List<string> pickIds = pickDetailList.Select(p => p.PICK_ID).Distinct().ToList();


            // Container detail rows of the qualifying picks are grouped by container, so each
            // container's rows are deleted together.
            var containerCDict =
                _repo.GetByQuery<SCM.WMS7.Model.Models.shipping_container_detail>(p => pickIds.Contains(p.PICK_ID))
                    .GroupBy(p => p.SHIPPING_CONTAINER_ID)
                    .ToDictionary(k => k.Key, v => v.ToList());


            // Both services are resolved once and reused for every container and order line in the
            // loops.
            ShippingContainerService containerSvc = _unity.Resolve<ShippingContainerService>();
            PickProcessor pickProcessor = _unity.Resolve<PickProcessor>();
            using (IDbContextTransaction transaction = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    //处理容器里明细
                    foreach (var kp in containerCDict)
                    {
                        List<string> tempPickIds = kp.Value.Select(p => p.PICK_ID).Distinct().ToList();
                        List<shipping_pick_detail> tempPickDetailList =
                            pickDetailList.Where(p => tempPickIds.Contains(p.PICK_ID)).ToList();

                        // Turns off the container service's status check before its detail rows
                        // are deleted.
                        containerSvc.IsCheckStatus = false;
                        // The container's detail rows are mapped to query DTOs and passed with
                        // only the picks that sit in this container.
                        containerSvc.DeleteShippingContainerDetail(kp.Key,
                            WmsAutoMapper.Mapper.Map<List<shipping_container_detail>,
                                List<ShippingContainerDetailQueryDTO>>(kp.Value), tempPickDetailList);

                        // Picks are cancelled per order line. A null line ID becomes 0 through
                        // GetValueOrDefault.
                        var pickList = tempPickDetailList.GroupBy(p => p.ORDER_LINE_ID).ToDictionary(k => k.Key,
                            v => v.ToList());
                        foreach (var kpv in pickList)
                        {
                            pickProcessor.SetProcessData(kpv.Value.First().SHIPPING_ORDER_ID, kpv.Key.GetValueOrDefault(),
                                true, true);

                            pickProcessor.Cancel(kpv.Value);

                            // Drops the handled picks so the later block sees only picks in no
                            // container. pickList was built from the separate tempPickDetailList,
                            // so this removal does not disturb the loop.
                            pickDetailList.RemoveAll(p => tempPickIds.Contains(p.PICK_ID)); //移除已处理数据
                        }
                    }

                    //未绑定容器的拣货记录
                    if (pickDetailList.Any())
                    {
                        // Picks in no container are cancelled per order line in the same way,
                        // without any container deletion.
                        var pickList = pickDetailList.GroupBy(p => p.ORDER_LINE_ID).ToDictionary(k => k.Key,
                            v => v.ToList());
                        foreach (var kpv in pickList)
                        {
                            pickProcessor.SetProcessData(kpv.Value.First().SHIPPING_ORDER_ID, kpv.Key.GetValueOrDefault(),
                                true, true);

                            pickProcessor.Cancel(kpv.Value);
                        }
                    }

                    // The unit of work is committed before the database transaction, so its
                    // pending changes are written inside the transaction.
                    _unitofWork.Commit(true);
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // The error is logged and the rollback is attempted, then the exception is
                    // passed on to the caller.
                    LogEx.LogInfo(("取消容器明细拣货异常:拣货ID" + string.Join(",", pickIdList) + ",异常信息:" +
                                  JsonConvert.SerializeObject(ex)).R());
                    // A failing rollback is only logged at debug level, so the exception rethrown
                    // below is still the original one.
                    try
                    {
                        _unitofWork.Reset();
                        transaction.Rollback();
                    }
                    catch (Exception x)
                    {
                        LogEx.LogDebug(x.Message);
                    }

                    throw;
                }
            }
        }

        /// <summary>
        /// 检查装车单中是否包含容器
        /// </summary>
        /// <param name="loadIdList"></param>
        /// <param name="containerIds"></param>
        private void CheckContainerInLoadOrder(List<string> loadIdList, List<string> containerIds)
        {
            // Passes when the load list is null or empty. Any load ID makes it throw.
            if (loadIdList != null && loadIdList.Any())
            {
                throw new BusinessException(("容器[" + string.Join(",", containerIds) + "]存在装车订单中[" +
                                            string.Join(",", loadIdList) + "],请检查!").R());
            }
        }

        /// <summary>
        /// 校验容器是否存在
        /// </summary>
        /// <param name="containerList"></param>
        private void CheckShippingContainerExists(List<shipping_container> containerList)
        {
            // A null or empty container list throws.
            if (containerList == null || !containerList.Any())
            {
                throw new BusinessException("容器不存在或者不符合条件,请检查!".R());
            }
        }

        /// <summary>
        /// 拣货明细是否存在单个订单
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        private void CheckShippingOrderSingle(List<string> shippingOrderIds)
        {
            // An empty or single-order list passes, and two or more distinct orders throw.
            if (shippingOrderIds.Any() && shippingOrderIds.Count > 1)
            {
                throw new BusinessException(("不能操作多个订单[" + string.Join(",", shippingOrderIds) + "]").R());
            }
        }

        /// <summary>
        /// 拣货记录是否存在
        /// </summary>
        /// <param name="pickDetailList"></param>
        private void CheckShippingPickDetailExists(List<shipping_pick_detail> pickDetailList, string tips = "")
        {
            if (pickDetailList == null || !pickDetailList.Any())
            {
                // The tip is joined with a leading comma only when it is non-empty.
                if (!string.IsNullOrEmpty(tips))
                {
                    tips = "," + tips;
                }

                throw new BusinessException(("未查询到符合条件的拣货明细" + tips).R());
            }
        }

        #endregion

        #endregion

        #region 分批收货

        /// <summary>
        /// 入库理货批量关闭
        /// </summary>
        /// <param name="receiptId">单号</param>
        public void InReviewClose(string receiptId, SCM.RoleManage.DTO.WHConfigQueryDTO wh)
        {
            // User and SSID are read on the calling thread and handed to the background work,
            // which needs them for the result message.
            var user = LoginUser;
            var userssid = UserSSID;
            // The task context is created here and applied inside the background work through
            // SetTaskContext.
            var task = new Quantum.FrameWorkCore.CommonModels.TaskContext();
            // The work is started as a long-running task and not awaited, so InReviewClose returns
            // at once. Exceptions are only logged and never reach the caller.
            new ScopedTask(() =>
            {
                task.SetTaskContext();
                LogEx.LogInfo("[" + receiptId + "]理货关闭线程内开始");
                try
                {
                    AsycInReviewClose(receiptId, user, userssid, wh);
                }
                catch (Exception ex)
                {
                    LogEx.LogInfo($"[{receiptId}]理货关闭线程内异常:{JsonConvert.SerializeObject(ex)}");
                }

                LogEx.LogInfo("[" + receiptId + "]理货关闭线程内结束");
            }, CancellationToken.None, TaskCreationOptions.LongRunning).Start();
        }

        /// <summary>
        /// 路线：非单线程关闭，生成消息，关闭
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="user"></param>
        /// <param name="userssid"></param>
        /// <param name="wh"></param>
        private void AsycInReviewClose(string receiptId, DTO_LOGIN_USER_INFO user, string userssid,
            SCM.RoleManage.DTO.WHConfigQueryDTO wh)
        {
            // The lock is named "InReviewClose" and keyed by receipt ID, with the NoWait
            // condition. Its warehouse and expiry are set before Lock() is called.
            using (QuantumLockManagerProxy lockManager = QuantumLockManagerProxy.GetQuantumLockManager("InReviewClose", receiptId,
                       null, QuantumLockManagerProxy.LockCondition.NoWait))
            {
                lockManager.SetWhId(wh.WH_GID);
                lockManager.SetExpireTime(4800000);
                lockManager.Lock();
                // Services are resolved from a child container built for the warehouse, so this
                // work uses its own scope instead of the request's.
                using (var childContainer = UnityTool.GetCreateChildContainer(wh))
                {
                    var ucc = childContainer.WorkContext as IWmsWorkContext;
                    InboundInfoService svc = ucc.Resolve<InboundInfoService>();

                    var repo = ucc.Resolve<CrudRepositoryBase>();

                    #region 更改明细理货规则组 [bool]

                    LogEx.LogInfo($"[{receiptId}]理货关闭-更新播种理货数据开始");

                    var udf = repo.Get<receipt_udf>(p => p.RECEIPT_ID == receiptId);
                    // The tally flag update runs only when the receipt's UDF row exists and R_UDF3
                    // is "Y". A missing row skips it through the null-conditional.
                    if ("Y" == udf?.R_UDF3)
                    {
                        // Only LPN rows whose RDL_UDF5 is still empty are touched, so rows flagged
                        // earlier keep their value.
                        var lpnList = repo.GetByQuery<SCM.WMS7.Model.Models.receipt_detail_lpn>(p =>
                            p.RECEIPT_ID == receiptId && string.IsNullOrEmpty(p.RDL_UDF5));

                        // Rows in tally group Y1 or Y2 get "N" and every other row gets "Y". All
                        // of them are written in one batch update.
                        var groups = new List<string>() { "Y1", "Y2" };
                        foreach (var p in lpnList)
                        {
                            if (groups.Contains(p.TALLY_GROUP_ID))
                            {
                                p.RDL_UDF5 = "N";
                            }
                            else
                            {
                                p.RDL_UDF5 = "Y";
                            }
                        }

                        svc.BatchUpdateReceiptDetailLpn(ucc,
                            lpnList);
                    }

                    LogEx.LogInfo($"[{receiptId}]理货关闭-更新播种理货数据结束");

                    #endregion

                    #region 收货上架组

                    //批量收货 
                    LogEx.LogInfo($"[{receiptId}]理货关闭-批量收货开始");
                    // BatchReceiving returns one result per received item. Each result is logged
                    // before the outcome is decided.
                    var result = svc.BatchReceiving(receiptId, "", wh);
                    if (result != null && result.Count() > 0)
                    {
                        foreach (var r in result)
                        {
                            LogEx.LogInfo($"[{receiptId}]理货关闭-批量收货[" + r.IS_OK + "->" + r.ERROR_MSG + "]");
                        }
                    }

                    LogEx.LogInfo($"[{receiptId}]理货关闭-批量收货结束");

                    var errMsg = string.Empty;
                    // A single successful item is enough to close the receipt and report success,
                    // even when other items failed.
                    if (result.Any(s => s.IS_OK == "Y"))
                    {
                        string resultInfo = "理货关闭成功";
                        //完成收货
                        LogEx.LogInfo($"[{receiptId}]理货关闭-关单开始");
                        svc.CloseReceipt(new List<object[]>() { new object[] { receiptId } });
                        LogEx.LogInfo($"[{receiptId}]理货关闭-关单结束");
                        // The greeting uses the user name, or the user ID when the name is empty.
                        // The message goes to the user's own ID as a personal message.
                        SCM.WMS7.Service.Tools.MessageTool.SendMessage((string.IsNullOrEmpty(user.UserName)
                                ? user.UserID
                                : user.UserName) + " 您好，理货关闭,单号["
                            + receiptId + "],"
                            + resultInfo, null, null, user, userssid, false, user.UserID, "个人消息");
                        return;
                    }
                    else
                    {
                        // Collects the error messages of the failed items. An empty result list
                        // reaches this branch with an empty reason.
                        errMsg = string.Join(",", result.Where(s => s.IS_OK == "N").Select(s => s.ERROR_MSG));
                        var resultInfo = "理货关闭-收货上架失败，原因:" + errMsg;
                        SCM.WMS7.Service.Tools.MessageTool.SendMessage((string.IsNullOrEmpty(user.UserName) ? user.UserID : user.UserName) + " 您好，理货关闭,单号["
                            + receiptId + "],"
                            + resultInfo, null, null, user, userssid, false, user.UserID, "个人消息");
                        LogEx.LogError(resultInfo);
                        return;
                    }

                    #endregion
                }
            }
        }

        #endregion

        #region 容器检索

        /// <summary>
        /// 箱体检索数据提交
        /// </summary>
        /// <param name="containerId"></param>
        public void RegisterContainerId(string containerId)
        {
            // The update below works on _canPickTaskData, so that field must hold the current pick
            // task record once these checks have run.
            RegisterContainerIdValidate(containerId);

            CheckTaskDetailsExist();

            //相关数据校验
            CheckContainerId(containerId);

            //更新任务记录
            _canPickTaskData.CONTAINER_ID = containerId;
            // The container ID and a UDF6 value of "N" are saved together in one commit, with no
            // explicit transaction.
            _canPickTaskData.WAVE_PICK_TASK_UDF6 = "N";
            _repo.Update(_canPickTaskData);
            _unitofWork.Commit(true);
        }

        #endregion

        /// <summary>
        /// Confirms the New move details that go to one LPN, then sets the target location's
        /// status. Problems are reported as SyncResult entries rather than thrown.
        /// </summary>
        public List<SyncResult> MoveOrderConfirmByLpn(string moveId, string lpnId, string skuId, string locStatus)
        {

            var result = new List<SyncResult>();
            var moveService = _unity.Resolve<InvMoveService>();

            // Only details of this move bound for this LPN that are still New are confirmed. With
            // none, a single failure result is returned before any transaction starts.
            var pickDetails = _repo.GetByQuery<inv_move_pick_detail>(p => p.MOVE_ID == moveId && p.TO_LPN_ID == lpnId && p.MOVE_STATUS_SC == InvMoveStatus.New, true);
            if (pickDetails == null || !pickDetails.Any())
            {
                result.Add(new SyncResult { IS_OK = "N", DATA_ID = moveId, ERROR_MSG = C.R($"移动单[{moveId}]托盘[{lpnId}]未查询到符合条件的数据") });
                return result;
            }

            var locationSerive = _unity.Resolve<LocationService>();
            // The transaction is opened by hand and disposed in finally on every path.
            var tran = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                moveService.SetData(moveId);
                //设置可操作货位状态，防止po点的操作导致无法确认
                var roleValues = string.Join(",", pickDetails.Select(p => p.TO_LOC).ToList());
                var manageRole = _repo.Get<rc_role_manage>(p => p.ROLE_TABLE == "loc_info" && p.ROLE_COLUMN == "LOC_CTRL" && p.ROLE_FIELD == "STATUS" && p.ROLE_VALUE == roleValues && p.ROLE_CTRL == "AVA");
                if (manageRole != null)
                {
                    manageRole.ROLE_CTRL = "NFB";
                    _repo.Update(manageRole);
                }

                // Confirmation skips the location status check, and the rollback below also undoes
                // the role change.
                moveService.SetLocationOptions(new LocationOptions { IsNotCheckLocStauts = true });
                result = moveService.Confirm();
                // Only when every result is OK is the first detail's target location set to
                // locStatus and everything committed. Otherwise the work is reset and rolled back,
                // and the failed results are returned.
                if (result.All(p => p.IS_OK == "Y"))
                {
                    //修改拣货货位的状态
                    locationSerive.SetParam(pickDetails.First().TO_LOC);
                    locationSerive.SetParam(new LocationOptions { IsLocStatusExceipion = false });
                    locationSerive.UpdateLocationStatus(locStatus);
                    _unitofWork.Commit();
                    tran.Commit();
                }
                else
                {
                    _unitofWork.Reset();
                    tran.Rollback();
                }
            }
            catch (Exception ex)
            {
                // The exception becomes one more failure result instead of being thrown. Results
                // already returned by Confirm stay in the list.
                result.Add(new SyncResult { IS_OK = "N", DATA_ID = moveId, ERROR_MSG = C.R($"移动单[{moveId}]托盘[{lpnId}]货品[{skuId}]确认异常,{JsonConvert.SerializeObject(ex)}") });
                try
                {
                    _unitofWork.Reset();
                    tran.Rollback();
                }
                catch (Exception e)
                {
                    LogEx.LogDebug(e.Message);
                }
            }
            finally
            {
                tran.Dispose();
            }
            return result;
        }

        public void BatchCancelReceiving(List<string> receiptIdList, List<ReceiptDetailHistory2Dto> receiptDetailHistories)
        {
            var processor = _unity.Resolve<ReceivingProcessor>();

            // Distinct LPN and SKU pairs are built as anonymous objects. These compare by value,
            // so Contains below matches history rows by pair.
            var lpnSkuList = (from p in receiptDetailHistories select new { LPN_ID = p.LPN_ID, SKU_ID = p.SKU_ID }).Distinct().ToList();

            //获取收货历史记录
            var details = _repo.GetByQuery<receipt_detail_history>(p => receiptIdList.Contains(p.RECEIPT_ID), true)
                    ?.Where(q => lpnSkuList.Contains(new { LPN_ID = q.LPN_ID, SKU_ID = q.SKU_ID })).ToList();
            // Nothing matched, so the method returns without opening a transaction.
            if (details == null || !details.Any()) return;
            var detailDic = details.GroupBy(p => p.RECEIPT_ID).ToDictionary(k => k.Key, v => v.ToList());
            var tran = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                foreach (var keyValue in detailDic)
                {
                    // Cancellation runs per receipt and then per receipt line. The processor is
                    // pointed at each pair before cancelling that line's histories.
                    var subDic = keyValue.Value.GroupBy(p => p.RECEIPT_LINE_ID).ToDictionary(k => k.Key, v => v.ToList());
                    foreach (var item in subDic)
                    {
                        processor.SetProcessData(keyValue.Key, item.Key);
                        processor.Cancel(item.Value);
                    }
                }
                // Every line is cancelled before one commit, so a failure on any line undoes them
                // all.
                _unitofWork.Commit();
                tran.Commit();
            }
            catch (Exception ex) when (!(ex is BusinessException))
            {
                LogEx.LogError($"批量取消收货失败{JsonConvert.SerializeObject(ex)}");
                try
                {
                    _unitofWork.Reset();
                    tran.Rollback();
                }
                catch (Exception e)
                {
                    LogEx.LogDebug(e.Message);
                }
                throw;
            }
            catch (BusinessException)
            {
                try
                {
                    _unitofWork.Reset();
                    tran.Rollback();
                }
                catch (Exception e)
                {
                    LogEx.LogDebug(e.Message);
                }
                throw;
            }
            finally
            {
                tran.Dispose();
            }
        }
    }
}
