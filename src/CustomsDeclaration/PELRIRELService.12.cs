/*
 * Supports warehouse flows for the roughcast stacker store and for return orders. It groups pick
 * lines for display, confirms picks for a pallet, asks automated equipment to move a pallet out or
 * in, builds return receipts from shipped orders, and ships, receives by case or confirms putaway.
 * Public entry points load rows through _repo and run private Check* guards, each of which throws
 * BusinessException when its rule is broken. They then hand the prepared data to processors or app
 * services resolved from _unity. Writes are committed through an explicit transaction under a
 * lock, through UnitOfWorkWrap.Commit, or through this.Commit followed by asynchronous work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Models;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO;
using SCM.WMS7.Proxy.ThirdParty.message;
using Quantum.Framework;
using System.Transactions;
using SCM.WMS7.Service.Common;
using Quantum.Framework.WebApp;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Repository;
using FunctionStatusProxyService;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.DTO.Enum;
using Enum = System.Enum;
using SCM.WMS7.Proxy.ThirdParty.mdc;
using CMethod = SCM.WMS7.Service.Common.CommonMethod;
using Convert = System.Convert;
using DynamicSearch = Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Data;
using SCM.WMS7.DTO.Query;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework.Infrastructure.Logging;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.SystemIntegrationDTO;
using Newtonsoft.Json;
using JsonConvert = Quantum.FrameWorkCore.JsonEx.JsonConvert;
using Quantum.Framework.Infrastructure;
using SCM.WMS7.Repository.Exceptions;
using Task = System.Threading.Tasks.Task;
using SCM.WMS7.DTO.Attributes;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using DataTable = System.Data.DataTable;
using SCM.WMS7.DTO.CustomsDeclaration;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.CustomsDeclaration.PELRIREL;
using static Dapper.SqlMapper;
using SCM.WMS7.Service.Common.WapAdaper;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Tools;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 海关服务
    /// </summary>
    public partial class PELRIRELService : BaseService, ICYTJFService, IAppService, ICustomizedAllocateStrategy
    {
        /// <summary>
        /// 毛坯立库拣货查询
        /// </summary>
        /// <param name="sodUdf13"></param>
        /// <param name="locCategorySc"></param>
        /// <param name="queryModel"></param>
        /// <param name="groupFields"></param>
        /// <returns></returns>
        public List<PickDetailGroupDTO> GetHorizontalWarehousePicks(List<string> sodUdf13, List<string> locCategorySc, QueryModel queryModel, List<string> groupFields)
        {
            // The filtered picks serve only as a source of PICK_IDs. A null or empty result
            // returns an empty list, so callers never receive null.
            var shippingPickDetails = GetFilterPicks(sodUdf13, locCategorySc, queryModel);
            if (shippingPickDetails == null || !shippingPickDetails.Any())
            {
                return new List<PickDetailGroupDTO>();
            }
            var pickIds = shippingPickDetails.Select(p => p.PICK_ID).Distinct().ToList();

            // Rows of the view for those picks are merged when GenerateUniqueKey gives them the
            // same key for groupFields. The quantities of merged rows are summed; for example,
            // allocated 2 and 3 become 5. The groups are sorted by PK_LOGICAL_LOC, then LOC, then
            // newest ASSIGN_DATE first.
            var result = _repo.GetByQuery<v_shipping_pick_list>(p => pickIds.Contains(p.PICK_ID))
                .Select(n => new { Key = n.GenerateUniqueKey(groupFields.ToArray()), Obj = n })
                .GroupBy(n => n.Key).Select(n =>
                {
                    // Fields that are not summed are copied from the first row of the group. For
                    // fields outside the key, the value shown is whichever row came first.
                    var shippingPickDetail = n.First().Obj;
                    var detailGroupDTO = new PickDetailGroupDTO();
                    detailGroupDTO.Extend(shippingPickDetail);
                    // Every distinct pick in the group is kept, so an action on the grouped line
                    // can reach all of its underlying picks.
                    detailGroupDTO.PICK_IDS = n.Select(p => p.Obj.PICK_ID).Distinct().ToList();
                    detailGroupDTO.ALLOCATED_QTY = n.Sum(m => m.Obj.ALLOCATED_QTY);
                    detailGroupDTO.PICKED_QTY = n.Sum(m => m.Obj.PICKED_QTY);
                    detailGroupDTO.SHIPPED_QTY = n.Sum(m => m.Obj.SHIPPED_QTY);
                    detailGroupDTO.REVIEWED_QTY = n.Sum(m => m.Obj.REVIEWED_QTY);
                    return detailGroupDTO;
                }).OrderBy(o => o.PK_LOGICAL_LOC).ThenBy(t => t.LOC).ThenByDescending(t => t.ASSIGN_DATE).ToList();
            return result;
        }

        /// <summary>
        /// 检查拣货数量
        /// </summary>
        /// <param name="pickQty"></param>
        /// <param name="unPickedQty"></param>
        private void CheckPickQty(decimal pickQty, decimal unPickedQty)
        {
            // Only exact equality passes. With 10 unpicked, a pick of 10 succeeds and 9.5 throws,
            // so partial picking through this check is impossible.
            if (pickQty != unPickedQty)
            {
                throw new BusinessException((C.R($"拣货数量不等于{pickQty}待拣货数量{unPickedQty},请检查!")));
            }
        }

        /// <summary>
        /// 检查入库单货主唯一一致
        /// </summary>
        /// <param name="receips"></param>
        private void CheckOwnerUnqiue(List<receipt> receips)
        {
            // More than one distinct OWNER_ID throws. An empty list or a single owner passes.
            if (receips.Select(n => n.OWNER_ID).Distinct().ToList().Count > 1)
            {
                throw new BusinessException(string.Format(C.R("入库单存在多个货主")));
            }
        }

        /// <summary>
        /// 检查入库单合同类型唯一一致
        /// </summary>
        /// <param name="receipUdfs"></param>
        private void CheckConcractTypeUnqiue(List<receipt_udf> receipUdfs)
        {
            // R_UDF10 holds the contract type. A null value counts as its own distinct value, so
            // one null row and one filled row throw.
            if (receipUdfs.Select(n => n.R_UDF10).Distinct().ToList().Count > 1)
            {
                throw new BusinessException("入库单存在多个合同类型");
            }
        }

        /// <summary>
        /// 检查有可收货明细存在?
        /// </summary>
        /// <param name="rdhs"></param>
        /// <param name="receiptId"></param>
        private void CheckHasRdhs(List<ReceiptDetailHistoryEditDTO> rdhs, string receiptId = null)
        {
            // When a receiptId is given, "{0}[{1}]" is prefixed so the message names the
            // RECEIPT_ID label and the id. Without an id, the Format arguments find no
            // placeholders.
            if (!rdhs.Any())
            {
                string tips = "没有可收货明细数据";
                if (!string.IsNullOrEmpty(receiptId))
                {
                    tips = "{0}[{1}]" + tips;
                }
                throw new BusinessException(string.Format(C.R(tips), C.R("RECEIPT_ID"), receiptId));
            }
        }

        /// <summary>
        /// Rejects a transfer confirmation made by the transfer's creator. It returns silently when
        /// the transfer is missing, when no user matches transferConfirmBy, or when that user is a
        /// system user.
        /// </summary>
        public void InvConfirmCheck(string transferId, string transferConfirmBy)
        {
            var inv_transfer = _repo.Get<inv_transfer>(p => p.TRANSFER_ID == transferId);
            if (inv_transfer == null)
            {
                return;
            }
            var searchParameters = CMethod.BuildSearchParameters(
                new ConditionItem { Field = "UserID", Method = QueryMethod.EqualTo, Value = transferConfirmBy }
                );
            // The user is looked up by an exact UserID match, and only the first match is used.
            var userInfos = SCMRoleManageClinet.GetInstance().GetUsers(searchParameters);
            if (userInfos == null || !userInfos.Any())
            {
                return;
            }
            var userInfo = userInfos.First();
            // A user flagged IsSys "Y" may confirm transfers they created.
            if (userInfo.IsSys == "Y")
            {
                return;
            }
            if (inv_transfer.CREATED_BY == userInfo.UserID)
            {
                throw new BusinessException(C.R($"库存转移单[{transferId}]创建人和确认人不能是同一人,请检查!"));
            }
        }



        /// <summary>
        /// Accepts two pallet formats: "ZP" plus any five characters (length 7), or exactly eight
        /// digits. For example, "ZP12345" and "12345678" pass, while "ZP1234" and "1234567A" throw.
        /// The blank check uses GetRealString, but the format checks use the raw lpnId.
        /// </summary>
        private void CheckLpnLegal(string lpnId)
        {
            if (string.IsNullOrWhiteSpace(CMethod.GetRealString(lpnId)))
            {
                throw new BusinessException($"托盘号为空,请检查！");
            }
            if (lpnId.StartsWith("ZP") && lpnId.Length == 7)
            {
                return;
            }
            // The pattern is anchored only at the start. Combined with the length-8 test below, it
            // requires all eight characters to be digits.
            Regex reg = new Regex(@"^[0-9]{8}");
            if (lpnId.Length == 8 && reg.IsMatch(lpnId))
            {
                return;
            }
            throw new BusinessException($"托盘号[{lpnId}]错误,请检查！");
        }



        /// <summary>
        /// 获取下架货位
        /// </summary>
        /// <param name="lpnId"></param>
        /// <returns></returns>
        private device_interactive_task GetShippingPort(string lpnId)
        {
            // Only detail rows created in the last three days are considered.
            var date = DateTime.Now.AddDays(-3);
            var taskIds = _repo.GetQueryableByQuery<device_interactive_task_detail>(p => p.LPN_ID == lpnId && p.CREATED_DATE >= date).Select(o => o.DEVICE_INTERACTIVE_TASK_ID).Distinct().ToList();
            if (taskIds == null || !taskIds.Any())
            {
                return null;
            }
            var module = Module.DeviceTask.ToString();
            // Returns the newest RoughcastWarehourseRep task in the DeviceTask module that touched
            // the pallet, or null. ReplenishmentLpnCallInRoughcastWarehourse reuses its port and
            // device fields.
            return _repo.GetQueryableByQuery<device_interactive_task>(p => taskIds.Contains(p.DEVICE_INTERACTIVE_TASK_ID) && p.MODULE == module && p.TASK_TYPE == "RoughcastWarehourseRep").OrderByDescending(o => o.CREATED_DATE).FirstOrDefault();
        }

        /// <summary>
        /// Runs the same checks as SaveProductionReturnOrder, in the same order, but creates
        /// nothing.
        /// </summary>
        public void CheckReturnFromOrder(string id, ReturnFromOrderType fromOrderType)
        {
            var order = _repo.Get<v_shipping_list>(p => p.SHIPPING_ORDER_ID == id);
            order.CheckExists(SCM.WMS7.DTO.Enum.Tips.CONTRACT);
            CheckReturnOrderInfo(order);
            CheckOrderStatus(order.ORDER_STATUS_SC, OrderStatus.Closed, OrderStatus.Shipped, OrderStatus.PartShipped);
            CheckReturnOrderType(order.ORDER_TYPE_SC, fromOrderType);
        }

        private void CheckReturnOrderInfo(v_shipping_list order)
        {
            // Both SO_UDF6 and SO_UDF2 must be non-blank. They are copied into R_UDF6 and R_UDF2
            // of the return receipt.
            if (string.IsNullOrWhiteSpace(order.SO_UDF6) || string.IsNullOrWhiteSpace(order.SO_UDF2))
            {
                throw new BusinessException(C.R("产成品编码/生产计划为空，不能生成退料单据,请检查!"));
            }
        }

        private void CheckReturnOrderType(string orderType, ReturnFromOrderType fromOrderType)
        {
            // The order type must belong to the group that fromOrderType maps to. Any other
            // fromOrderType maps to an empty group, so it always throws here.
            if (!(GetReturnFromOrderTypeGroups(fromOrderType).Contains(orderType)))
            {
                var oc = orderType;
                // The message describes the order's own type. orderType is parsed to
                // ReturnFromOrderType, falling back to the enum default when it does not parse.
                // The wording then depends on whether the description contains "委外".
                var str = oc.ToEnum<ReturnFromOrderType>().GetValueOrDefault().GetDescription();
                var type = str.Contains("委外") ? "委外" : "生产";
                throw new BusinessException(C.R($"单据类型为非{str},不能关联生成{type}退料单据,请检查!"));
            }
        }

        private List<string> GetReturnFromOrderTypeGroups(ReturnFromOrderType fromOrderType)
        {
            // Groups are compared as enum name strings, so ORDER_TYPE_SC must hold the exact name,
            // such as "RePurchasePart".
            if (fromOrderType == ReturnFromOrderType.RePurchase || fromOrderType == ReturnFromOrderType.RePurchasePart)
            {
                return new List<string>() { ReturnFromOrderType.RePurchase.ToString(), ReturnFromOrderType.RePurchasePart.ToString() };
            }
            else if (fromOrderType == ReturnFromOrderType.ReProcess || fromOrderType == ReturnFromOrderType.ReProcessPart)
            {
                return new List<string>() { ReturnFromOrderType.ReProcess.ToString(), ReturnFromOrderType.ReProcessPart.ToString() };
            }
            return new List<string>();
        }


        /// <summary>
        /// The purchase-return pair maps to "RWWTK" and the process-return pair to "RSCTK". Any
        /// other value gives an empty string, which becomes RECEIPT_TYPE_SC.
        /// </summary>
        private string GetReceiptTypeSc(ReturnFromOrderType fromOrderType)
        {
            string type = "";
            switch (fromOrderType)
            {
                case ReturnFromOrderType.RePurchase:
                case ReturnFromOrderType.RePurchasePart:
                    type = "RWWTK";
                    break;
                case ReturnFromOrderType.ReProcess:
                case ReturnFromOrderType.ReProcessPart:
                    type = "RSCTK";
                    break;
                default:
                    type = "";
                    break;
            }
            return type;
        }




        /// <summary>
        /// Loads the listed picks and groups them per order through OrganizationPickDetail. It
        /// locks the affected order lines, then sets TO_LPN_ID and runs PickProcessor per order
        /// inside one ReadCommitted transaction. Only after both commits does it look up the
        /// outbound device task, possibly execute it, and send the confirmation message.
        /// </summary>
        public void LpnPickRoughcastWarehourse(string fromLpnId, string toLpnId, string outboundLpnStatus, string lpnStatus, string inboundPosition, List<ShippingPickDetailEditDTO> pickList)
        {
            var orderIds = pickList.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
            var pickIds = pickList.Select(p => p.PICK_ID).Distinct().ToList();
            var picks = _repo.GetByIDs<Model.Models.shipping_pick_detail>(p => p.PICK_ID, pickIds);
            CheckPickDetailExists(picks);
            // ORDER_LINE_ID.Value throws on any pick without an order line.
            var lineIds = picks.Select(p => p.ORDER_LINE_ID.Value).Distinct().ToList();
            var groups = OrganizationPickDetail(picks, pickList);

            // One lock action is built per order, carrying the distinct line ids of its picks. The
            // "Pick" lock is taken before the transaction opens.
            var orderDetailActions = groups.Select(x => new OrderDetailAction
            {
                OrderId = x.Key,
                LineIds = x.Value.Keys.Select(n => n.ORDER_LINE_ID.Value).Distinct().ToList()
            }).ToList();

            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("Pick", orderDetailActions))
            {
                // The warehouse id must be set before Lock is called.
                lockManager.SetWhId(CMethod.GetWhGid(_unity));
                lockManager.Lock();
                using (var trans = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        var pickProcessor = _unity.Resolve<PickProcessor>();
                        var shippingOrderOptions = new ShippingOrderOptions()
                        {
                            IsNotReloadDetail = true
                        };
                        // IsNotReloadDetail is set once, and the same processor instance is reused
                        // for every order group.
                        pickProcessor.SetOptions(shippingOrderOptions);
                        foreach (var group in groups)
                        {
                            foreach (var pick in group.Value.Keys)
                            {
                                // A blank toLpnId is stored as the placeholder "N/A".
                                if (!string.IsNullOrEmpty(toLpnId))
                                {
                                    pick.TO_LPN_ID = toLpnId;
                                }
                                else
                                {
                                    pick.TO_LPN_ID = "N/A";
                                }

                                _repo.Update(pick);
                            }
                            // Each group's value is keyed by pick rows and is processed against
                            // its order id, group.Key.
                            pickProcessor.SetProcessData(group.Value);
                            pickProcessor.Exceute(group.Key);
                        }

                        // Applies the same TO_LPN_ID to every loaded pick, including any that
                        // OrganizationPickDetail did not place in a group.
                        foreach (var pick in picks)
                        {
                            if (!string.IsNullOrEmpty(toLpnId))
                            {
                                pick.TO_LPN_ID = toLpnId;
                            }
                            else
                            {
                                pick.TO_LPN_ID = "N/A";
                            }
                            _repo.Update(pick);
                        }
                        // The unit of work is committed first, then the transaction. Both must
                        // succeed before any device or message call below.
                        _unitofWork.Commit(true);
                        trans.Commit();
                        var deviceTask = GetDeviceTask(fromLpnId);

                        // Only a full-pallet status executes the outbound device task; a half
                        // pallet leaves it pending.
                        if (outboundLpnStatus == LPN_STATUS.满盘.ToString())
                        {
                            if (deviceTask != null)
                            {
                                _unity.Resolve<DeviceTaskAppService>().ExecuteDeviceTask(deviceTask.DEVICE_INTERACTIVE_TASK_ID);
                            }
                        }

                        // A half pallet sends load status "30"; every other status sends "31".
                        var loadStatus = outboundLpnStatus == LPN_STATUS.半盘.ToString() ? "30" : "31";

                        // Location data comes from the first pick. SourceWarehouse is formatted as
                        // WH_ID.ZONE_ID, for example "W01.Z2". A missing location row throws here.
                        var localtion = _repo.Get<location>(p => p.LOC == picks.First().LOC);
                        // The message key is WH_GID and fromLpnId joined by "|". DestLocation
                        // stays null when no device task was found.
                        SendMessage("毛坯库拣货确认",
                            JsonConvert.JsonSerializer(new
                            {
                                BillNumberStr = string.Join(",", orderIds),
                                LpnNumber = fromLpnId,
                                LoadStatus = loadStatus,
                                SourceWarehouse = $"{_wh.WH_ID}.{localtion.ZONE_ID}",
                                DestLocation = deviceTask?.SHIPPING_PORT_LOC,
                                SourceLocation = picks.First().LOC,
                                SourceId = _wh.WH_GID
                            }, false), _wh.WH_GID + "|" + fromLpnId, fromLpnId ?? "", "");
                    }
                    catch (Exception exception)
                    {
                        // The whole exception is serialized into the log before rollback is
                        // attempted.
                        LogEx.LogInfo("LPN【" + fromLpnId + "】出库拣货失败,原因:" + JsonConvert.JsonSerializer(exception, false));
                        try
                        {
                            // The unit of work is reset before rolling back. Failures during
                            // cleanup are logged at debug level and swallowed, so the original
                            // exception is what propagates.
                            _unitofWork.Reset();
                            trans.Rollback();
                        }
                        catch (Exception exception1)
                        {
                            LogEx.LogDebug(exception1.Message);
                        }
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// 获取下架设备任务
        /// </summary>
        /// <param name="lpnId"></param>
        /// <returns></returns>
        private device_interactive_task GetDeviceTask(string lpnId)
        {
            // Finds the newest SCM-module RoughcastOutbound task in execute status 20 or 25 for
            // the pallet. Only detail rows from the last seven days count, and rows whose
            // EXECUTE_STATUS is 170, 30 or 160 are excluded. It returns null when nothing matches.
            var module = Module.SCM.Code();
            var executeStatus = new List<int> { 20, 25 };
            var date = DateTime.Now.AddDays(-7);
            var taskIds = _repo.GetQueryableByQuery<device_interactive_task_detail>(p => p.LPN_ID == lpnId && !(new List<int>() { 170, 30, 160 }).Contains(p.EXECUTE_STATUS) && p.CREATED_DATE >= date).Select(p => p.DEVICE_INTERACTIVE_TASK_ID).Distinct().ToList();
            if (taskIds == null || !taskIds.Any())
            {
                return null;
            }
            return _repo.GetQueryableByQuery<device_interactive_task>(p => p.MODULE == module && p.TASK_TYPE == "RoughcastOutbound" && executeStatus.Contains(p.EXECUTE_STATUS) && taskIds.Contains(p.DEVICE_INTERACTIVE_TASK_ID)).OrderByDescending(o => o.CREATED_DATE).FirstOrDefault();
        }

        /// <summary>
        /// Validates the pallet and requires positive stock on it. It then sends one
        /// RoughcastWarehourseRep device task moving the pallet to outboundPosition and commits.
        /// GetShippingPort later finds tasks of this type.
        /// </summary>
        public void ReplenishmentLpnCallOutRoughcastWarehourse(string lpnId, string outboundPosition)
        {
            int priority = 1;//优先级
            CheckLpnLegal(lpnId);
            var invo = _repo.GetByQuery<vinventory_std>(p => p.LPN_ID == lpnId && p.INV_QTY > 0);
            if (invo == null || !invo.Any()) { throw new BusinessException("【" + lpnId + "】库存不存在,请检查！"); }
            //设备互动调用
            var task = this._unity.Resolve<DeviceInteractiveTaskBase>(Module.Out.ToString());
            var reqData = new DeviceInteractiveTaskRequestDTO()
            {
                Operation = "RoughcastWarehourseRep",//传入任务类型
                Options = new DeviceInteractiveTaskOptions()
            };
            reqData.Options.Priority = priority;
            reqData.Options.Udf = new UDFSettingDTO();
            var detailInfo = new device_interactive_task_detail();
            // The detail takes SKU, owner and name from the first inventory row only, even when
            // the pallet holds several rows.
            detailInfo.SKU_ID = invo.First().SKU_ID;
            detailInfo.OWNER_ID = invo.First().OWNER_ID;
            detailInfo.SKU_NAME = invo.First().SKU_NAME;
            detailInfo.LPN_ID = lpnId;
            // The task carries no quantity.
            detailInfo.TASK_QTY = 0;
            detailInfo.LOC = string.IsNullOrWhiteSpace(invo.First().LOC) ? "" : invo.First().LOC;
            detailInfo.TO_LOC = outboundPosition;
            // The device type comes from the first equipment row with type "10" and state "10". It
            // is null when no such row exists.
            string deviceType = _repo.Get<equipment_management>(p => p.EQUIPMENT_TYPE == "10" && p.EQUIPMENT_STATE == "10")?.EQUIPMENT_CODE;
            //发送
            task.RegisterTaskInfo(reqData.Operation, reqData.Options);
            task.SendTask(reqData.Operation, new device_interactive_task() { DEVICE_TYPE = deviceType }, detailInfo);
            UnitOfWorkWrap.Commit();
        }

        /// <summary>
        /// 创建生产退料单
        /// </summary>
        /// <param name="shippingOrderId"></param> 
        /// <returns></returns>
        public List<string> SaveProductionReturnOrder(string shippingOrderId, string returnReasonSc, string orderFeature,string remark, ReturnFromOrderType fromOrderType)
        {
            var order = _repo.Get<v_shipping_list>(p => p.SHIPPING_ORDER_ID == shippingOrderId);
            order.CheckExists(Tips.DATA);
            CheckReturnOrderInfo(order);
            CheckOrderStatus(order.ORDER_STATUS_SC, OrderStatus.Closed, OrderStatus.Shipped, OrderStatus.PartShipped);
            CheckReturnOrderType(order.ORDER_TYPE_SC, fromOrderType); 
            var receiptOrder = new ReceiptEditDTO();
            receiptOrder.OWNER_ID = order.OWNER_ID;
            receiptOrder.SKU_OWNER_ID = order.SKU_OWNER_ID;
            var receiptTypeSc = GetReceiptTypeSc(fromOrderType);
            receiptOrder.RECEIPT_TYPE_SC = receiptTypeSc;//收货类型
            receiptOrder.RECEIPT_FROM_SC = "FromManual"; 
            receiptOrder.RECEIPT_STATUS_SC = "10";
            receiptOrder.EXTERNAL_RECEIPT_ID2 = order.EXTERNAL_ORDER_ID;
            receiptOrder.R_UDF2 = order.SO_UDF2;
            receiptOrder.R_UDF6 = order.SO_UDF6;
            receiptOrder.R_UDF7 = order.SO_UDF7;
            receiptOrder.R_UDF32 = shippingOrderId;
            // Matched case-insensitively: "CWWLL" sets R_UDF33 to "LLTH" and "CWWBL" sets it to
            // "BLTH". Any other type leaves R_UDF33 unset.
            if (order.ORDER_TYPE_SC.ToUpper() == "CWWLL")
            {
                receiptOrder.R_UDF33 = "LLTH";
            }
            else if (order.ORDER_TYPE_SC.ToUpper() == "CWWBL")
            {
                receiptOrder.R_UDF33 = "BLTH";
            }
            receiptOrder.ORDER_FEATURE = orderFeature;
            receiptOrder.RETURN_REASON_SC = returnReasonSc;
            receiptOrder.R_REMARK = remark;
            receiptOrder.ReceiptDetailList = new List<ReceiptDetailEditDTO>();
            // Only order lines whose ORDER_STATUS_SC is 55, 60 or 150 become receipt lines.
            List<int> orderStatusSc = new List<int>() { 55, 60, 150 };
            foreach (var item in _repo.GetByQuery<v_shipping_detail_list>(x => x.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID && orderStatusSc.Contains(x.ORDER_STATUS_SC)))
            {
                var receiptOrderDetail = new ReceiptDetailEditDTO();
                receiptOrderDetail.OWNER_ID = order.OWNER_ID;
                receiptOrderDetail.SKU_OWNER_ID = order.SKU_OWNER_ID;
                receiptOrderDetail.SKU_ID = item.SKU_ID;
                // The expected quantity is the ordered quantity. A null ORDER_QTY throws.
                receiptOrderDetail.EXPECTED_QTY = item.ORDER_QTY.Value;
                receiptOrderDetail.RECEIPT_STATUS_SC = "10";

                receiptOrderDetail.LOT_ATTR01 = item.LOT_ATTR01;
                receiptOrderDetail.LOT_ATTR10 = item.LOT_ATTR10;
                // Blank LOT_ATTR05 and LOT_ATTR09 are replaced with fixed defaults; other lot
                // attributes are copied as they are.
                receiptOrderDetail.LOT_ATTR05 = string.IsNullOrWhiteSpace(item.LOT_ATTR05) ? "业务组织" : item.LOT_ATTR05;
                receiptOrderDetail.LOT_ATTR09 = string.IsNullOrWhiteSpace(item.LOT_ATTR09) ? "100" : item.LOT_ATTR09;
                receiptOrder.ReceiptDetailList.Add(receiptOrderDetail);
            }
            var result = _unity.Resolve<ReceiptAppService>().CreateReceiptAsPossible(new List<ReceiptEditDTO>() { receiptOrder }, "new");
            // The first result with IS_OK "N" aborts the call with its ERROR_MSG.
            var fail = result?.FirstOrDefault(p => p.IS_OK == "N");
            if (fail != null)
            {
                throw new BusinessException(fail.ERROR_MSG.R());
            }
            // Returned ids are distinct, with nulls removed.
            return result.Select(p => p.DATA_ID).Distinct().RemoveNull().ToList();
        }

        /// <summary>
        /// Mirrors the call-out flow with the Inbound module and the RoughcastWarehourseInbound
        /// operation. The receipt id is attached to both the options and the detail.
        /// </summary>
        public void ReplenishmentLpnCallInRoughcastWarehourse(string lpnId, string receiptId)
        {
            int priority = 1;//优先级
            CheckLpnLegal(lpnId);
            var invo = _repo.GetByQuery<vinventory_std>(p => p.LPN_ID == lpnId && p.INV_QTY > 0);
            if (invo == null || !invo.Any()) { throw new BusinessException("【" + lpnId + "】库存不存在,请检查！"); }
            //设备互动调用
            var task = this._unity.Resolve<DeviceInteractiveTaskBase>(Module.Inbound.ToString());
            var reqData = new DeviceInteractiveTaskRequestDTO()
            {
                Operation = "RoughcastWarehourseInbound",//传入任务类型
                Options = new DeviceInteractiveTaskOptions()
            };
            reqData.Options.Priority = priority;
            reqData.Options.Udf = new UDFSettingDTO();
            reqData.Options.OrderId = receiptId;
            var detailInfo = new device_interactive_task_detail();
            detailInfo.SKU_ID = invo.First().SKU_ID;
            detailInfo.OWNER_ID = invo.First().OWNER_ID;
            detailInfo.SKU_NAME = invo.First().SKU_NAME;
            detailInfo.LPN_ID = lpnId;
            detailInfo.TASK_QTY = 0;
            detailInfo.LOC = string.IsNullOrWhiteSpace(invo.First().LOC) ? "" : invo.First().LOC;
            // The target location is read from the system setting SYS-PELRIREL-10001 rather than
            // passed in.
            var toLoc = CacheSysSetting.GetSettingValue(_unity, "SYS-PELRIREL-10001");
            detailInfo.TO_LOC = toLoc;
            detailInfo.ORDER_ID = receiptId;

            // Port and device fields come from the newest replenishment task for this pallet in
            // the last three days. All three are null when none exists.
            var toLocInfo = GetShippingPort(lpnId);
            //发送
            task.RegisterTaskInfo(reqData.Operation, reqData.Options);
            task.SendTask(reqData.Operation, new device_interactive_task()
            {
                SHIPPING_PORT_LOC = toLocInfo?.SHIPPING_PORT_LOC,
                DEVICE_TYPE = toLocInfo?.DEVICE_TYPE,
                SHIPPING_PORT_TYPE = toLocInfo?.SHIPPING_PORT_TYPE
            },
            detailInfo);
            UnitOfWorkWrap.Commit();
        }

        /// <summary>
        /// 通过拣货单拣货
        /// </summary>
        /// <param name="pickIds"></param>
        public void ShippedByPick(string ownerId, string skuId, string loc, List<string> pickIds, decimal pickQty)
        {
            var pickDetails = _repo.GetByQuery<shipping_pick_detail>(p => pickIds.Contains(p.PICK_ID) && p.ALLOCATED_QTY > 0 && p.PICK_UDF9 == "Y");
            pickDetails.CheckListExists(Tips.PICK_DATA_NOT_EXIST);
            CheckPickQty(pickQty, pickDetails.Sum(p => p.ALLOCATED_QTY ?? 0));

            PickToShipped(pickDetails);
        }

        /// <summary>
        /// One processor instance is reused. For each detail, Init and SetRelatedData must run
        /// before GenerateRDH, which is called with no fixed quantity and the given pallet.
        /// </summary>
        private List<ReceiptDetailHistoryEditDTO> GetProcessData(ReceiptRelatedData relatedData, string lpnId)
        {
            var processor = _unity.Resolve<SCM.WMS7.Service.Common.Processor.DetailProcessor.ReceivingProcessor>();
            List<ReceiptDetailHistoryEditDTO> result = new List<ReceiptDetailHistoryEditDTO>();
            foreach (var item in relatedData.GetDetails())
            {

                processor.Init(item);
                processor.SetRelatedData(relatedData);
                result.AddRange(processor.GenerateRDH(qty: null, lpnId: lpnId));
            }
            return result;
        }

        /// <summary>
        /// 根据箱号收货
        /// </summary>
        /// <param name="lpnId">LPNID</param>
        public void ReceivingMulitPOByCases(string lpnId, List<ReceivingProcessData> receivingProcessData)
        {
            var processor = _unity.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor>();
            var cache = _unity.Resolve<CacheReceiptRelatedData>();


            ReceiptOptions options = null;
            using (var functionStatusProxy = QuantumLockManagerProxy.GetQuantumLockManager("Receiving", lockCondition: QuantumLockManagerProxy.LockCondition.NoWait))
            {
                functionStatusProxy.SetWhId(_unity.GetWhGid());
                //检查箱号是否已被收货，若已收货的根据箱号不允许收货
                foreach (var item in receivingProcessData)
                {
                    foreach (var cse in item.CaseIds ?? new List<string>())
                    {
                        // The same proxy is re-initialised and locked once per case. Because the
                        // condition is NoWait, a case already locked elsewhere is not waited for.
                        functionStatusProxy.Init(item.ReceiptId, null, QuantumLockManagerProxy.LockCondition.NoWait, otherInfoStr: cse);
                        functionStatusProxy.Lock();
                    }
                }
                var allCasesIds = receivingProcessData.SelectMany(n => n.CaseIds ?? new List<string>()).ToList();
                var receiptIds = receivingProcessData.Select(n => n.ReceiptId).ToList();
                // Any single case with positive stock rejects the whole call.
                CheckInv(caseIds: allCasesIds);
                processor.InitProcess(options: options);

                List<receipt> receipts = new List<receipt>();
                List<receipt_udf> receipUdfs = new List<receipt_udf>();
                List<receipt_process> receiptProcesses = new List<receipt_process>();
                List<receipt_process_list> receiptProcessLists = new List<receipt_process_list>();
                // The cache is filled for all receipts first, so the owner and contract-type
                // checks cover every receipt together.
                cache.Fill(receiptIds, receipts, null, null, null, receipUdfs, receiptProcesses, receiptProcessLists, null, null);
                CheckOwnerUnqiue(receips: receipts);
                CheckConcractTypeUnqiue(receipUdfs: receipUdfs);

                // Commits are prohibited before processing; the writes are committed once by
                // this.Commit below.
                UnitOfWorkWrap.ProhibitCommit();

                var volidStatus = new List<int> { ReceiptStatus.New, ReceiptStatus.PartReceived };

                var doNextRdhs = new List<receipt_detail_history>();
                foreach (var item in receivingProcessData)
                {
                    // A null CaseIds becomes an empty list. The filter below then admits no
                    // detail, so CheckHasRdhs throws for that receipt.
                    if (item.CaseIds == null)
                    {
                        item.CaseIds = new List<string>();
                    }
                    // Only details whose case is listed and whose status is New or PartReceived
                    // are received.
                    cache.Register(item.ReceiptId, detailFilter: n => item.CaseIds.Contains(n.CASE_ID) && volidStatus.Contains(n.RECEIPT_STATUS_SC));
                    var rdhs = GetProcessData(cache, lpnId);
                    CheckHasRdhs(rdhs, item.ReceiptId);
                    processor.SetProcessData(rdhs);
                    processor.Exceute(id: item.ReceiptId);
                    // The processor's output rows are gathered across all receipts for the
                    // post-commit step.
                    doNextRdhs.AddRange(processor.Data);

                }

                this.Commit(() =>
                {
                    // Runs after commit on a warehouse-bound context. Rows are grouped per receipt
                    // and passed to ReceivingDoNextAutoExecFlowSync, and the event log is sent
                    // once at the end.
                    TaskContextExtensions.RunAsync(new TaskContextWithWh(_unity), (taskUnity) =>
                    {
                        foreach (var item in doNextRdhs.GroupBy(n => n.RECEIPT_ID))
                        {
                            CommonMethod.ReceivingDoNextAutoExecFlowSync(taskUnity, item.Key, item.ToList(), null);//用于收货自动主单指令刷新功能
                        }

                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity, null);
                    });
                });
            }

        }

        /// <summary>
        /// 根据LPN确认上架
        /// </summary>
        public void ConfirmPutawayByLpnId(string lpnId, string suggestLoc)
        {
            // Delegates to the LPN putaway service with a zero quantity and no further options.
            _unity.Resolve<ReceiptPutawayAppService>().ConfirmPutawayByLpn(lpnId, suggestLoc, decimal.Zero, null, null, null);

        }

        /// <summary>
        /// 多个箱号，指定箱号码验证
        /// </summary>
        /// <param name="caseIds"></param>
        /// <returns></returns>
        private void CheckInv(List<string> caseIds)
        {
            // The query is repeated only when a match exists, to list the offending case ids in
            // the message.
            bool isExist = _repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(n => caseIds.Contains(n.CASE_ID) && n.INV_QTY > 0).Any();
            if (isExist)
            {
                var cases = _repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(n => caseIds.Contains(n.CASE_ID) && n.INV_QTY > 0).Select(n => n.CASE_ID).Distinct().ToList();
                throw new BusinessException($"箱号{string.Join(",", cases)}已收货，不可用");
            }
        }
    }
}
