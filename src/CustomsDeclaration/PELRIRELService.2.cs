/*
 * Handles three pallet operations for one warehouse: sending out an empty pallet, taking an empty
 * pallet in, and returning a pallet to storage. EmptyPalletsOutOfStorage builds a one-line
 * shipping order for SKU KTP0002 under the user's default owner. It then runs allocation on that
 * order under a shipping lock, all inside one database transaction, and commits only once a pick
 * detail exists. EmptyPalletsInStorage refuses a pallet that still holds available stock, then
 * creates, receives and auto-puts-away a one-unit receipt and tags the newest putaway task with
 * priority or an AGV site. BackInStorage validates the pallet through CheckCanReturn, serializes a
 * request DTO and hands it to SendPutawayTaskMessage on a background task, which saves it as an
 * event log. The outbound method reports failure by throwing, while the two inbound-side methods
 * return the error text as their string result.
 */
using AutoMapper;
using Dapper;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.Core.CommonModels;
using Quantum.Framework.Core.Guard;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.BaseClass.DTO;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Cloud.DTO;
using SCM.Cloud.DTO.Edit;
using SCM.Configration.DTO;
using SCM.Configration.DTO.Query;
using SCM.Configration.IService;
using SCM.Contract.WebApi;
using SCM.Message.DTO.Edit;
using SCM.Mobile.DTO;
using SCM.TMS7.DTO.Query;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Bestow;
using SCM.WMS7.DTO.Api.Receiving;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Interface.Schedule;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.ExceptionHanding;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.ModelExchanger;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Algorithm;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.QtyMintor;
using SCM.WMS7.Service.Common.ValidationSpec;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Reality;
using SCM.WMS7.Service.Reports;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.AllocationProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 定制特殊服务
    /// </summary>
    public partial class PELRIRELService : BaseService, ICYTJFService
    {
        /// <summary>
        /// V834-空托盘出库
        /// </summary>
        /// <param name="outbound">仓库</param>
        /// <returns></returns>
        public string EmptyPalletsOutOfStorage(string outbound)
        {
            // One pallet per call: this becomes ORDER_QTY on the single detail line.
            int taskqty = 1;
            string result = string.Empty;
            // The warehouse check runs before any owner, SKU or order work, so it precedes
            // everything written to the database.
            CheckTheWarehouse(outbound);

            AllocationProcessor _allocationProcessor = _unity.Resolve<AllocationProcessor>();
            OutboundInfoService _serOutboundInfoService = _unity.Resolve<OutboundInfoService>();
            BaseInfoService _serBaseInfoService = _unity.Resolve<BaseInfoService>();
            CommonMethod.GetWhGid(_unity);
            #region 生成出库单
            //获取默认货主
            var loginUserOwnNow = Utility.GetLoginUser();
            // The default owner is the first owner right flagged IS_DEFAULT == "Y". The
            // null-conditionals turn a missing list or a missing default into null, which the next
            // check rejects.
            string ownerId = loginUserOwnNow.GetListOwnerRight()?.Find(x => x.IS_DEFAULT == "Y")?.OWNER_ID;
            if (string.IsNullOrWhiteSpace(ownerId))
            {
                throw new BusinessException($"请设置仓库默认货主");
            }

            //子产品类型
            string sonProformType =
                    this
                    .GetPrivateSysCodeList("CategoryPsc2")
                    .Where(p => p.CodeName == "托盘")
                    ?.First()
                    .CodeName;


            // The sub product type above filters on CodeName == "托盘" and then reads CodeName, so
            // when found it is always "托盘". First() throws if no such code exists, which stops the
            // call before any order is created. The SKU is looked up by owner and the fixed code
            // KTP0002.
            Model.Models.sku sku = _repo.GetByID<Model.Models.sku>(ownerId, "KTP0002");
            if (sku == null)
            {
                throw new BusinessException($"当前仓库下没有货主【{ownerId}】-货品【KTP0002】，请维护");
            }

            // Order header, detail and allocation all run between BeginTransaction and
            // dbTran.Commit, so a failure in any step reaches the catch that rolls back.
            using (var dbTran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    /*
                     step1:新建出库单
                     step2:新建出库单明细
                     step3:出库单进入分配运行
                     step4:由分配运行 ==》拣货单状态=分配成功
                     
                     */
                    var shippingOrderEditDTO = new ShippingOrderEditDTO
                    {
                        ORDER_TYPE_SC = "EmptyLpn",
                        OWNER_ID = ownerId,
                        SKU_OWNER_ID = ownerId,
                        ORDER_STATUS_SC = OrderStatus.New.ToString(),
                        IS_ACTIVE = "Y"
                    };

                    // The header is saved before the detail is built because the detail copies
                    // SHIPPING_ORDER_ID from this same DTO after the save.
                    _serBaseInfoService.Save("SHIPPING_ORDER", new List<object>() { shippingOrderEditDTO });
                    _unitofWork.Commit(true);

                    var detailEditDTO = new ShippingOrderDetailEditDTO();
                    //出库单头

                    detailEditDTO.SHIPPING_ORDER_ID = shippingOrderEditDTO.SHIPPING_ORDER_ID;
                    // Owner fields mirror the header, so header and line always share ownerId.
                    detailEditDTO.OWNER_ID = shippingOrderEditDTO.OWNER_ID;
                    detailEditDTO.SKU_OWNER_ID = shippingOrderEditDTO.SKU_OWNER_ID;
                    // ORDER_QTY is taskqty, so each call asks allocation for exactly one KTP0002
                    // unit.
                    detailEditDTO.ORDER_QTY = taskqty;
                    detailEditDTO.SKU_ID = sku.SKU_ID;
                    detailEditDTO.SKU_NAME = sku.SKU_NAME;
                    detailEditDTO.SOD_UDF10 = "1";//任务优先级  默认：1
                    detailEditDTO.SOD_UDF11 = sonProformType;//子产品类型  默认：托盘

                    // The line is saved and committed before the query below reads details back by
                    // order id and New status.
                    _serBaseInfoService.Save("SHIPPING_ORDER_DETAIL", new List<object>() { detailEditDTO });
                    _unitofWork.Commit(true);

                    //出库单进入分配运行

                    var shippingOrderDetails = _repo.GetByQuery<shipping_order_detail>(c => c.SHIPPING_ORDER_ID == shippingOrderEditDTO.SHIPPING_ORDER_ID && c.ORDER_STATUS_SC == OrderStatus.New,true,false).ToList();
                    // The lock is keyed by this order's id in Shipping mode with RetryOneTimes,
                    // and it stays held until the async hand-off below has been started.
                    using (var quantumLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(FunctionStatusProxyService.QuantumLockManagerProxy.LockModeType.Shipping, shippingOrderEditDTO.SHIPPING_ORDER_ID, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                    {
                        foreach (var s in shippingOrderDetails)
                        {
                            // SetProcessData must come before Exceute for each detail, since the
                            // processor works on the data set last.
                            _allocationProcessor.SetProcessData(s, true, true);
                            _allocationProcessor.Exceute();
                        }
                        // Allocation results are committed before pick details are read back by
                        // order id, New status and the detail's LINE_ID.
                        _unitofWork.Commit(true);

                        //由分配运行 ==》拣货列表不为空

                        var shippingPickDetails = _repo.GetByQuery<shipping_pick_detail>(c => c.SHIPPING_ORDER_ID == shippingOrderEditDTO.SHIPPING_ORDER_ID && c.ORDER_STATUS_SC == OrderStatus.New && c.ORDER_LINE_ID == detailEditDTO.LINE_ID,true,false).ToList();
                        // The query DTO is filled by AutoMapper from the first matching pick
                        // detail. That copy is what the background task works on.
                        var shippingPickDetailQueryDTO = new ShippingPickDetailQueryDTO();
                        // First() throws when allocation produced no pick detail for this line, so
                        // an order with nothing to allocate ends in an exception before the
                        // database transaction is committed, and the rollback below undoes it.
                        WmsAutoMapper.Mapper.Map(shippingPickDetails.First(), shippingPickDetailQueryDTO);
                        // The database commit comes only after the mapping succeeds. The async
                        // work started next therefore runs after the transaction has ended.
                        dbTran.Commit();
                        LogEx.LogInfo(C.R("自动分配:发送分配消息"));
                        // The lambda gets its own warehouse-aware context and derives the release
                        // type, the JSON of the pick DTO and a new event log id from the captured
                        // DTO.
                        TaskContextExtensions.RunAsync(new TaskContextWithWh(_unity), (taskUnity) =>
                                {
                                    string billType = ReleaseProcessorExtensions.GetReleaseType(shippingPickDetailQueryDTO);
                                    string jsonData = JsonEx.JsonConvert.JsonSerializer(shippingPickDetailQueryDTO, false);
                                    string eventLogGid = Quantum.FrameWorkCore.Other.GuidTool.Next();
                                }
                        );
                    }
                }
                catch (Exception ex)
                {
                    //执行常规的回退机制，存在回退异常的情况，防止回退操作影响实际的异常信息，在此处分开异常捕获
                    try
                    {
                        // The unit of work is reset before the rollback so pending tracked changes
                        // are dropped as well as the database work.
                        _unitofWork.Reset();
                        dbTran.Rollback();
                    }
                    catch (Exception rollBackException)
                    {
                        LogEx.LogDebug(rollBackException.Message);
                    }
                    // A bare throw rethrows the original exception with its stack trace, not the
                    // rollback failure.
                    throw;
                }
            }
            #endregion
            // On success this is always the empty string; errors leave the method as exceptions.
            return result;
        }

        /// <summary>
        /// V835-空托盘入库
        /// </summary>
        /// <param name="lpnCode">托盘号</param>
        /// <param name="inbound">仓库</param>
        /// <param name="AGVSite"></param>
        /// <returns></returns>
        public string EmptyPalletsInStorage(string lpnCode, string inbound, string AGVSite)
        {
            string result = string.Empty;
            try
            {
                #region 要在IDB_INVENTORY_CHECK 进行托盘库存校验
                // Any inventory row for this LPN with AVAILABLE_QTY > 0 rejects the pallet. The
                // rejection is returned as text, not thrown, and nothing is created.
                if (_repo.GetByQuery<vinventory_std>(s => s.LPN_ID == lpnCode && s.AVAILABLE_QTY > 0, true, false).Any())
                {
                    result = $"该托盘{ lpnCode }存在库存，不能用作空托盘入库，请重新确认";
                    return result;
                }
                _unity.Resolve<InboundInfoService>();
                InboundInfoService ioriss = _unity.Resolve<InboundInfoService>();
                ReceiptAppService ras = _unity.Resolve<ReceiptAppService>();
                CommonMethod.GetWhGid(_unity);
                var logInfo = Utility.GetLoginUser();
                // Unlike the outbound method, the warehouse check here runs after the stock check.
                CheckTheWarehouse(inbound);
                var receiptDetailEdit = new ReceiptDetailEditDTO();
                // Same fixed SKU as outbound, one expected unit, tied to the scanned pallet.
                receiptDetailEdit.SKU_ID = "KTP0002";
                receiptDetailEdit.LPN_ID = lpnCode;
                receiptDetailEdit.EXPECTED_QTY = 1;
                // This placeholder fixes the anonymous type's shape (string, decimal), so the
                // reassignment after receipt creation compiles.
                var result1 = new { receiptId = string.Empty, lineId = 0M };
                var ownerCode = logInfo.GetListOwnerRight()?.Find(x => x.IS_DEFAULT == "Y")?.OWNER_ID;
                if (string.IsNullOrWhiteSpace(ownerCode))
                    throw new BusinessException("请设置用户默认货主");
                var receiptEditDTO = new ReceiptEditDTO
                {
                    OWNER_ID = ownerCode,
                    RECEIPT_TYPE_SC = "EmptyLpn",
                    ReceiptDetailList = new List<ReceiptDetailEditDTO>
                    {
                        receiptDetailEdit
                    }
                };
                // CreateReceiptAsPossible returns one result per receipt. Any IS_OK == "N" turns
                // the first error message into a BusinessException, which the catch below returns
                // as text.
                var ents = ras.CreateReceiptAsPossible(new List<ReceiptEditDTO>() { receiptEditDTO }, "new");
                if (ents.Any(x => x.IS_OK == "N"))
                {
                    throw new BusinessException(ents.FirstOrDefault(x => x.IS_OK == "N").ERROR_MSG);
                }
                // After creation the receipt id and line id are read back from the DTOs that were
                // passed in.
                result1 = new { receiptId = receiptEditDTO.RECEIPT_ID, lineId = receiptEditDTO.ReceiptDetailList.First().LINE_ID };
                var receiptDetailTmp = _repo.GetByID<receipt_detail>(result1.receiptId, result1.lineId);

                // Receiving lines are generated for the line's EXPECTED_QTY (1 here) and then
                // received.
                var rdhList = _unity.Resolve<ReceivingProcessor>().GenerateRDH(receiptDetailTmp, receiptDetailTmp.EXPECTED_QTY);
                ras.ReceivingAsPossible(rdhList, null, null, false, true); //收货
                // AutoPutaway takes the line id as a string. For example, lineId 1M goes through
                // Convert.ToInt32 to 1 and then to "1".
                var ents1 = ioriss.AutoPutaway(result1.receiptId, Convert.ToInt32(result1.lineId).ToString(), null, false, false, false);  //上架
                if (ents1.Any(x => x.IS_OK == "N"))
                {
                    throw new BusinessException(ents1.FirstOrDefault(x => x.IS_OK == "N").ERROR_MSG);
                }
                // Putaway task details for this receipt line are sorted newest first. If none
                // exist, nothing is updated and the result stays empty.
                var _plds = _repo.GetByQuery<putaway_task_detail>(s => s.RECEIPT_ID == result1.receiptId && s.RECEIPT_LINE_ID == result1.lineId, true, false).OrderByDescending(s => s.CREATED_DATE);
                if (_plds.Any())
                {
                    var _pld = _plds.FirstOrDefault();
                    #region 上架优先 、分配AGV倒库

                    //收货托盘计算任务优先级为：高
                    //托盘执行倒库
                    if (string.IsNullOrEmpty(AGVSite))
                    {
                        // With no AGV site the task is marked high priority. With a site it is
                        // marked "N" and the site is stored in GET_BY.
                        _pld.PRIORITY = "Y";
                    }
                    else
                    {
                        _pld.PRIORITY = "N";
                        _pld.GET_BY = AGVSite;
                    }
                    // FirstOrDefault() yields null when no "托盘" code exists, and reading CodeName
                    // then throws. The general catch returns that as an error message.
                    var sonProformType =
                        this
                    .GetPrivateSysCodeList("CategoryPsc2")
                    .Where(p => p.CodeName == "托盘")
                    ?.FirstOrDefault()
                    .CodeName;
                    _pld.ASSIGN_BY = sonProformType;
                    // The task detail is updated and committed on its own, outside any explicit
                    // transaction.
                    _repo.Update(_pld);
                    _unitofWork.Commit(true);
                    #endregion

                }
                #endregion
            }
            catch (BusinessException ex)
            {
                // Business errors are logged with the serialized exception, and only the message
                // is returned to the caller.
                LogEx.LogInfo($"托盘号{ lpnCode }空托盘入库异常EmptyPalletsInStorage:" + JsonEx.JsonConvert.JsonSerializer(ex, false));
                return ex.Message ?? "";
            }
            catch (Exception ex)
            {
                // Other exceptions return the whole exception text, stack trace included, as the
                // result.
                return $"操作异常，异常信息：{ex}";
            }
            return result;
        }

        /// <summary>
        /// 发送倒库任务请求
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="jsonData"></param>
        /// <param name="billId"></param>
        /// <param name="messageType"></param>
        private void SendPutawayTaskMessage(IWmsWorkContext unity, string jsonData, string billId, string messageType)
        {
            // User, session and warehouse id are all read from the context passed in, so the event
            // log records the caller's identity and warehouse.
            var userInfo = Utility.GetLoginUser();
            var userSesionID = Utility.GetUserSessionID();
            var whID = CommonMethod.GetWhGid(unity);
            MessageTool.SaveEventLog("WMS", messageType, jsonData, userInfo, userSesionID, null, null, whID, billId, CommonMethod.GetWh(unity), false, false);
        }

        /// <summary>
        /// 退库直接上架
        /// </summary>
        /// <param name="lpnid">托盘号</param>
        /// <param name="inbound">仓库号</param>
        /// <param name="lpnStatus">托盘状态(整理完成06/整理中05）</param>
        /// <param name="pickType"></param> 
        public string BackInStorage(string lpnid, string inbound, string lpnStatus, string pickType)
        {
            string result = string.Empty;
            try
            {

                // Validation runs first. Its BusinessException is caught below and returned as the
                // message.
                CheckCanReturn(lpnid, lpnStatus);

                var whID = CommonMethod.GetWhGid(_unity);
                var userInfo = Utility.GetLoginUser();
                // locNo stays empty, and the same value is used for Loc, the location lookup and
                // the event log bill id.
                string locNo = string.Empty;
                SCM.WMS7.DTO.Api.PELRIREL.BackInStorageDTO backInStorageDTO = new WMS7.DTO.Api.PELRIREL.BackInStorageDTO
                {
                    Loc = locNo,
                    Inbound = inbound,
                    LPN_ID = lpnid,
                    WH_ID = whID,
                    UserName = userInfo.UserID,
                    LPN_STATUS = lpnStatus,
                    PickingType = pickType,
                    UniqueValue = CommonMethod.GenerateGUID(),
                    Remark = LogEx.GetTransactionId(),
                };
                // ZONE_ID is null when no location matches. Concatenation then gives the warehouse
                // id followed by a bare dot, for example "W1.".
                string areaid = _repo.Get<location>(p => p.LOC == locNo, false)?.ZONE_ID;
                backInStorageDTO.WareHouse = _wh.WH_ID + "." + areaid;
                string jsonData = backInStorageDTO.JsonSerializer(false);

                // The event log is saved on a background task with message type "obrito-直接返库".
                TaskContextExtensions.RunAsync(new TaskContextWithWh(_unity), (taskUnity) =>
                {
                    SendPutawayTaskMessage(taskUnity, jsonData, locNo, "obrito-直接返库");
                });
            }
            catch (Exception ex)
            {
                return ex.Message ?? "";
            }
            return result;
        }

        /// <summary>Checks that the pallet exists and that lpnStatus is one of the two states BackInStorage takes (整理完成06/整理中05).</summary>
        private void CheckCanReturn(string lpnid, string lpnStatus)
        {
            // The pallet must exist by id, and lpnStatus must be exactly "05" or "06". Any other
            // status is rejected with a message showing the status given.
            if (_repo.GetByID<lpn>(lpnid) == null)
            {
                throw new BusinessException(C.R("托盘码不存在"));
            }
            if (lpnStatus != "05" && lpnStatus != "06")
            {
                throw new BusinessException(string.Format("{0}[{1}]", C.R("LPN_STATUS"), lpnStatus));
            }
        }
    }
}
