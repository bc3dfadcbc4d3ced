/*
 * Creates device tasks for moving pallets in and out of storage, clones a shipping order line into
 * a new order, receives and puts away a whole receipt in one step, and closes shipping order
 * lines. Each task sender resolves a device handler by module key, fills the request options, and
 * builds one header and its details. It then configures the device, registers the task info, sends
 * the task and commits UnitOfWorkWrap, in that order. The receipt and close methods hold back
 * intermediate commits so that their work is saved together.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using Autofac.Core;
using FluentFTP.Helpers;
using Nest;
using Newtonsoft.Json;
using Quantum.Comm.XmlBase;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CacheEx.CacheConfig;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.IO;
using SCM.Applications;
using SCM.Applications.Message;
using SCM.Contract.Common.DTO.Account;
using SCM.Contract.Common.DTO.ICTFWarehouse;
using SCM.Contract.ConvertValue;
using SCM.Contract.Message;
using SCM.Contract.Message.FTP;
using SCM.Contract.Mobile.Models.RF;
using SCM.Contract.Mobile.Models.Single;
using SCM.Contract.Mobile.Utils;
using SCM.Contract.RoleManage.DTO;
using SCM.Contract.RoleManage.IService;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.ServiceAgent;
using SCM.RoleManage.DTO;
using SCM.RoleManage.DTO.EnumType;
using SCM.TMS7;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.PELRIREL;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.ExportDTO;
using SCM.WMS7.DTO.Mobile.Adjustment;
using SCM.WMS7.DTO.Mobile.Single;
using SCM.WMS7.DTO.Mobile.Stockchecking;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Other.RfidInventoryCheck;
using SCM.WMS7.DTO.Other.Statement;
using SCM.WMS7.DTO.Rule;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Allocation.StrategyService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Stockchecking;
using SCM.WMS7.Service.TMSFeign;
using SCM.WMS7.Service.Validation;
using SCM.WMS7.Service.WMSFeign;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Transactions;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 特殊业务
    /// </summary>
    public partial class PELRIRELService : BaseService, ICYTJFService, IAppService, ICustomizedAllocateStrategy
    {
        #region  大坯车间
        /// <summary>
        /// AGV上架
        /// </summary>
        public string RoughcastAGVReceipt(string lpnId, string inPort, string agvinPort, string receipt)
        {
            // The handler is resolved by the AUTO_WCS module key. RoughcastReceipt uses LSP_WCS
            // and RoughcastOutbound uses TMS, so each method talks to a different device handler.
            var device = _unity.Resolve<DeviceInteractiveTaskBase>(Module.AUTO_WCS.ToString());
            DeviceInteractiveTaskRequestDTO reqDto = new DeviceInteractiveTaskRequestDTO()
            {
                Operation = "RoughcastAGVReceipt",
                Options = new DeviceInteractiveTaskOptions()
            };

            // This task has priority 0, while the other two senders use 1.
            reqDto.Options.Priority = 0;
            reqDto.Options.Udf = new UDFSettingDTO();
            reqDto.Options.OrderId = receipt;

            // The equipment row is chosen only by the type code "20" and is passed to
            // SetDeviceInfo as it comes back, even if none matched.
            var equipment = _repo.Get<equipment_management>(p => p.EQUIPMENT_TYPE == "20"); 
            var dto1 = new DeviceLpnTaskDTO()
            {
                ORDER_ID = receipt,
            };

            // The owner is read from the receipt through a null-conditional, so an unknown receipt
            // id leaves OWNER_ID null rather than throwing.
            var ownerId = _repo.Get<receipt>(p => p.RECEIPT_ID == receipt)?.OWNER_ID;
            var dto2 = new DeviceLpnTaskDetailDTO();

            dto2.ORDER_ID = receipt;
            dto2.OWNER_ID = ownerId;

            // The detail identifies the pallet only by LPN_ID: SKU fields are empty and the
            // quantity is zero.
            dto2.SKU_ID = "";
            dto2.SKU_NAME = "";
            dto2.LPN_ID = lpnId;
            dto2.TASK_QTY = 0; 
            // The pallet moves from the AGV port (agvinPort) to the inbound port (inPort).
            dto2.LOC = agvinPort;
            dto2.TO_LOC = inPort;
             
            // Configure the device, register the operation and options, then send. The returned
            // task id is read only after SendTask.
            device.SetDeviceInfo(string.Empty, equipment);

            device.RegisterTaskInfo(reqDto.Operation, reqDto.Options);

            device.SendTask<DeviceLpnTaskDTO, List<DeviceLpnTaskDetailDTO>>(reqDto.Operation, dto1, new List<DeviceLpnTaskDetailDTO>() { dto2 });
            // Commits the changes still pending in the shared unit of work once the task has been
            // sent.
            UnitOfWorkWrap.Commit();

            return device.DeviceInteractiveTaskId;
        }
        /// <summary>
        /// 大坯入库上架
        /// </summary>
        public string RoughcastReceipt(string lpnId, string inPort, string receipt)
        {
            int priority = 1;
            var device = _unity.Resolve<DeviceInteractiveTaskBase>(Module.LSP_WCS.ToString());

            DeviceInteractiveTaskRequestDTO reqDto = new DeviceInteractiveTaskRequestDTO()
            {
                Operation = "RoughcastReceipt",
                Options = new DeviceInteractiveTaskOptions()
            };

            reqDto.Options.Priority = priority;
            reqDto.Options.Udf = new UDFSettingDTO();
            reqDto.Options.OrderId = receipt;

            //子设备配置表
            var equipment = _repo.Get<equipment_management>(p => p.EQUIPMENT_TYPE == "10");
            // Unlike the AGV variant, this method sends the entity types directly, with a single
            // detail rather than a list.
            var dto1 = new device_interactive_task()
            {
                ORDER_ID = receipt
            };

            var ownerId = _repo.Get<receipt>(p => p.RECEIPT_ID == receipt)?.OWNER_ID;
            var dto2 = new device_interactive_task_detail();

            dto2.OWNER_ID = ownerId;
            dto2.ORDER_ID = receipt;
            dto2.SKU_ID = "";
            dto2.SKU_NAME = "";
            dto2.LPN_ID = lpnId;
            dto2.TASK_QTY = 0; 
            dto2.LOC = inPort;
            // The target location is not passed in; it comes from the system setting
            // SYS-PELRIREL-10001, so changing that setting moves every put-away.
            var TO_LOC = CacheSysSetting.GetSettingValue(_unity, "SYS-PELRIREL-10001");
            dto2.TO_LOC = TO_LOC;
             
            device.SetDeviceInfo(string.Empty, equipment);

            device.RegisterTaskInfo(reqDto.Operation, reqDto.Options);

            device.SendTask<device_interactive_task, device_interactive_task_detail>(reqDto.Operation, dto1, dto2);
            UnitOfWorkWrap.Commit();

            return device.DeviceInteractiveTaskId;
        }
        /// <summary>
        /// 大坯出库下架
        /// </summary>
        public void RoughcastOutbound(string exeStatus)
        {
            int priority = 1;
            var device = _unity.Resolve<DeviceInteractiveTaskBase>(Module.TMS.ToString());

            DeviceInteractiveTaskRequestDTO reqDto = new DeviceInteractiveTaskRequestDTO()
            {
                Operation = "RoughcastOutBound",
                Options = new DeviceInteractiveTaskOptions()
            };

            reqDto.Options.Priority = priority;
            reqDto.Options.Udf = new UDFSettingDTO();

            // Selects pick details that are open (ORDER_STATUS_SC 10) and flagged PICK_UDF2 "Y".
            // An empty result logs a message and returns without creating any task.
            var list = _repo.GetQueryableByQuery<shipping_pick_detail>(p => p.ORDER_STATUS_SC == 10 && p.PICK_UDF2 == "Y").ToList();
            if (list == null || list.Count==0)
            {
                LogEx.LogInfo($"没有待生成任务的数据!");
                return;
            }
            var locIDs = list.Select(d => d.LOC).ToList();
            var locs = _repo.GetByQuery<location>(p => locIDs.Contains(p.LOC));
            var lpns = list.Select(d => d.LPN_ID).Distinct().ToList();

            // exeStatus is a comma-separated list of status codes; for example "10,20" becomes
            // [10, 20] and empty entries are dropped. A non-numeric entry throws FormatException
            // here, before the loop, so no task is sent.
            var statusArr = exeStatus.Split(",", StringSplitOptions.RemoveEmptyEntries).Select(d => int.Parse(d)).ToList();
            // Loads the existing task details for these pallets whose EXECUTE_STATUS is in the
            // given list. A pallet with any such detail is skipped below.
            var tasks = _repo.GetQueryableByQuery<device_interactive_task_detail>(p => lpns.Contains(p.LPN_ID) && statusArr.Contains(p.EXECUTE_STATUS)).ToList();
             
            // One task is sent per pallet, owner and source location. For example, three pick
            // lines on pallet P1 at location L1 for one owner become one task with three details,
            // while P1 picked at two locations gives two tasks.
            foreach (var gr in list.GroupBy(d => new { d.LPN_ID, d.OWNER_ID, d.LOC }))
            {
                List<device_interactive_task_detail> dtos = new List<device_interactive_task_detail>();
                try
                {
                    // The continue is inside the try block, so a skipped pallet sends and commits
                    // nothing.
                    var tdtos = tasks?.Where(p => p.LPN_ID == gr.Key.LPN_ID);
                    if (tdtos != null && tdtos.Count() > 0)
                    {
                        LogEx.LogInfo($"托盘{gr.Key.LPN_ID}存在未完成的任务!");
                        continue;
                    }

                    var loc = locs.FirstOrDefault(d => d.LOC == gr.Key.LOC);
                    //子系统任务主表
                    var dto1 = new device_interactive_task()
                    {
                        EXECUTE_STATUS = 10,
                        ORDER_ID = string.Join(",", gr.Select(d => d.SHIPPING_ORDER_ID).Distinct())
                    };

                    gr.ToList().ForEach(d =>
                    {
                        //子系统任务明细表
                        var detail = new device_interactive_task_detail()
                        {
                            OWNER_ID = d.OWNER_ID,
                            SKU_ID = d.SKU_ID,
                            SKU_NAME = d.SKU_NAME,
                            LOC = d.LOC,
                            TO_LOC = d.TO_LOC,
                            LPN_ID = d.LPN_ID,
                            CASE_ID = d.CASE_ID,
                            TO_CASE_ID = d.TO_CASE_ID,
                            TASK_QTY = d.ALLOCATED_QTY.Value,
                            ORDER_ID = d.SHIPPING_ORDER_ID,
                            ORDER_LINE_ID = d.ORDER_LINE_ID
                        };
                        dtos.Add(detail);
                    });

                    // This sender binds equipment by the group's source location instead of
                    // calling SetDeviceInfo.
                    device.BindingEquipment(gr.Key.LOC);

                    // The same device instance is reused for every group, so registration and
                    // sending are repeated per group.
                    device.RegisterTaskInfo(reqDto.Operation, reqDto.Options);

                    device.SendTask<device_interactive_task, List<device_interactive_task_detail>>(reqDto.Operation, dto1, dtos);
                    // Committing per group keeps the tasks already sent when a later group fails.
                    UnitOfWorkWrap.Commit();
                    LogEx.LogInfo($"托盘{gr.Key.LPN_ID}生成成功，任务号：【{device.DeviceInteractiveTaskId}】");
                }
                catch (Exception ex)
                {
                    // On failure the error is logged and the unit of work is reset, discarding
                    // that group's pending changes, and the loop continues with the next group.
                    LogEx.LogInfo($"托盘{gr.Key.LPN_ID}生成失败，错误原因：【{ex.JsonSerializer(false)}】");
                    UnitOfWorkWrap.Reset();
                }
            } 
        }
        #endregion


        //检查出库明细的订单状态
        private void CheckDetailOrderStatus(List<v_shipping_detail_list> details)
        {
            // Throws if any detail is not open (status 10). The message lists the order and line
            // pairs, e.g. "SO1-1,SO2-3".
            var noOpenlist = details.Where(p => p.ORDER_STATUS_SC != 10).ToList();
            if (noOpenlist != null && noOpenlist.Any())
            {
                throw new BusinessException(C.R($"出库单明细[{string.Join(",", noOpenlist.Select(p => $"{p.SHIPPING_ORDER_ID}-{p.LINE_ID}").ToList())}]状态为非开放状态,请检查!"));
            }
        }
        //检查出库明细的订单状态,是否可以明细关闭
        private void CheckDetailOrderStatus(v_shipping_detail_list detail)
        {
            if (detail.ORDER_STATUS_SC != 10)
            {
                throw new BusinessException(C.R("只有开放状态的出库明细才允许关闭"));
            }
        }
        //检查订单类型
        private void CheckOrderTypes(shipping_order order)
        {
            // Only the TOB_PURCHASE and CREATE_ORDER order types may have lines closed.
            if (order.ORDER_TYPE_SC.IsNotIn(FromOrderType.TOB_PURCHASE.ToString(), FromOrderType.CREATE_ORDER.ToString()))
                throw new BusinessException(C.R("当前订单类型不允许执行明细关闭操作"));
        }

        /// <summary>
        /// 复制出库单明细生成新的出库单
        /// </summary>
        /// <param name="id">订单号</param>
        /// <param name="lineID">明细行号</param>
        /// <param name="SkuID">物料号</param>
        /// <param name="Qty">数量</param>
        /// <param name="RESON">原因</param>
        /// <param name="REMARK">备注</param>
        /// <returns>新出库单号</returns>
        public string CopyOrderDetailInfo(string id,
            decimal lineID,
            string SkuID,
            decimal Qty,
            string RESON,
            string REMARK)
        {
            var outboundInfoService = _unity.Resolve<OutboundInfoService>();
            var outboundCommonMethod = _unity.Resolve<OutboundCommonMethod>();

            var newShipOrderDTO = new ShippingOrderEditDTO();
            // The old order is mapped into the DTO in turn from its header, trade partner,
            // transport and UDF data. A later map overwrites same-named fields set by an earlier
            // one.
            var oldOrder = _repo.GetByID<shipping_order>(id);
            //复制订单
            //复制基本信息
            WmsAutoMapper.Mapper.Map(oldOrder, newShipOrderDTO);

            //贸易伙伴信息
            WmsAutoMapper.Mapper.Map(oldOrder.shipping_trade_partner, newShipOrderDTO);

            //运输信息udf
            WmsAutoMapper.Mapper.Map(oldOrder.shipping_transport, newShipOrderDTO);

            //订单明细udf
            WmsAutoMapper.Mapper.Map(oldOrder.shipping_udf, newShipOrderDTO);

            // These two order type codes are replaced by their counterparts in the copy; every
            // other type is kept unchanged.
            if (newShipOrderDTO.ORDER_TYPE_SC == "CSCLL")
            {
                newShipOrderDTO.ORDER_TYPE_SC = "CSCBL";
            }
            if ("CWWLL" == newShipOrderDTO.ORDER_TYPE_SC)
            {
                newShipOrderDTO.ORDER_TYPE_SC = "CWWBL";
            }


            List<ShippingOrderDetailEditDTO> shipDetails = new List<ShippingOrderDetailEditDTO>();

            //复制订单明细
            var orderDetail = _repo.Get<shipping_order_detail>(p => p.SHIPPING_ORDER_ID == id && p.LINE_ID == lineID);

            var ownerinfo = _repo.GetByID<owner>(oldOrder.OWNER_ID);
            var skuInfo = _repo.Get<sku>(d => d.OWNER_ID == orderDetail.OWNER_ID && d.SKU_ID == SkuID);
            var detailUDF = _repo.GetByID<shipping_detail_udf>(id, orderDetail.LINE_ID);

            var orderDetaildto = new ShippingOrderDetailEditDTO();
            WmsAutoMapper.Mapper.Map(orderDetail, orderDetaildto);
            WmsAutoMapper.Mapper.Map(detailUDF, orderDetaildto);

            //填写原始信息的物料
            orderDetaildto.SOD_UDF25 = orderDetail.SKU_ID;
            // SOD_UDF25, 26 and 24 keep the source line's SKU id, name and order quantity, and
            // SOD_UDF28 takes the source SOD_UDF27, so the new line records what it was copied
            // from.
            orderDetaildto.SOD_UDF26 = orderDetail.SKU_NAME;
            orderDetaildto.SOD_UDF24 = orderDetail.ORDER_QTY?.ToString();
            orderDetaildto.SOD_UDF28 = detailUDF.SOD_UDF27;

            // All progress quantities are zeroed and the stockup status set to New, so the copy
            // starts as an unprocessed line.
            orderDetaildto.ALLOCATED_QTY = 0;
            orderDetaildto.PREALLOCATED_QTY = 0;
            orderDetaildto.PICKED_QTY = 0;
            orderDetaildto.REVIEWED_QTY = 0;
            orderDetaildto.SHIPPED_QTY = 0;

            orderDetaildto.STOCKUP_QTY = 0;
            orderDetaildto.REP_QTY = 0;
            orderDetaildto.REP_CONFIRM_QTY = 0;
            orderDetaildto.STOCKUP_STATUS_SC = OrderStockupStatus.New.ToString();
              
            // Qty becomes both the original and the ordered quantity. SkuID may differ from the
            // source line, and SKU_NAME is null if that SKU does not exist for the line's owner.
            orderDetaildto.ORIGINAL_QTY = Qty;
            orderDetaildto.ORDER_QTY = Qty;
            orderDetaildto.SKU_ID = SkuID;
            orderDetaildto.SKU_NAME = skuInfo?.SKU_NAME;
            orderDetaildto.SKU_OWNER_ID = oldOrder?.OWNER_ID;

            // Lot attributes are mapped last, onto the already filled line DTO.
            var lotDetail = _repo.GetByID<shipping_detail_lot>(id, orderDetail.LINE_ID);
            WmsAutoMapper.Mapper.Map(lotDetail, orderDetaildto);
            shipDetails.Add(orderDetaildto);
            //end 复制订单

            newShipOrderDTO.CUSTOMER_STATUS_SC = RESON;
            // The reason goes into CUSTOMER_STATUS_SC and the remark into SO_REMARK. The new order
            // holds exactly one line.
            newShipOrderDTO.SO_REMARK = REMARK;
            newShipOrderDTO.ShippingOrderDetailList = shipDetails;
            // The new id is the owner's SO_ALPHA_PREFIX followed by the next SHIPPING_ORDER
            // number; for example, prefix "SO" and next number "000123" give "SO000123". A missing
            // owner means no prefix.
            newShipOrderDTO.SHIPPING_ORDER_ID = $"{ownerinfo?.SO_ALPHA_PREFIX}{NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_ORDER")}";

            string strNewShippingOrderID = newShipOrderDTO.SHIPPING_ORDER_ID;
            //DTO赋值 清理字段
            outboundInfoService.CopyOrderClearField(newShipOrderDTO);

            CommonMethod.SetDefaultValueForNoCopy<ShippingOrderEditDTO>(newShipOrderDTO);

            IShippingOrderService shippingOrderService = _unity.Resolve<IShippingOrderService>();
            // Auto-commit is switched off while the order is created and back on afterwards, and
            // the explicit Commit then saves the whole order at once.
            shippingOrderService.SetIsAutoCommit(false);
            shippingOrderService.CreateOrder(newShipOrderDTO);
            shippingOrderService.SetIsAutoCommit(true);
            shippingOrderService.Commit();

            return strNewShippingOrderID;
        }


        /// <summary>
        /// 一键收货上架
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="actualPutawayLoc"></param>
        /// <param name="receiveLoc"></param>
        public void OneKeyReceivingPutaway(string receiptId, string receiveLoc, string actualPutawayLoc)
        {
            // The lock is keyed on "Receiving" plus the receipt id and the warehouse, so
            // concurrent calls for the same receipt are serialized. The using block releases it
            // even when an exception escapes.
            using (var _lockManager = QuantumLockManagerProxy.GetQuantumLockManager(
                        "Receiving",
                        receiptId,
                        lockCondition: QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
            {
                _lockManager.SetWhId(_unity.GetWhGid());
                _lockManager.Lock();
                // A ReadCommitted database transaction wraps both receiving and put-away, so a
                // failure in either rolls back both.
                var transaction = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                var putawayProcessor = _unity.Resolve<PutawayProcessor>();
                var receivingProcessor = _unity.Resolve<ReceivingProcessor>();
                try
                {
                    // Histories are built only for lines that still have outstanding quantity; see
                    // GenerateHistorys.
                    var historys = GenerateHistorys(receiptId, receiveLoc, receivingProcessor);
                    receivingProcessor.SetLotAttributeInfo(new LotAttributeInfo
                    {
                        NoUsedLot = true
                    });
                    receivingProcessor.SetProcessData(historys);
                    receivingProcessor.Exceute(receiptId);
                    putawayProcessor.SetProcessData(receiptId, false);//清理
                    var plist = putawayProcessor.CreatePutaway(receivingProcessor.Data);
                    putawayProcessor.SetProcessData(receiptId, false);//清理

                    var tpList = new List<putaway_task_detail>();
                    // Each generated put-away line is placed at actualPutawayLoc with its full
                    // received quantity. InsertPutawayTaskDetail is read right after each call,
                    // collecting the task detail that call created.
                    foreach (var p in plist)
                    {
                        putawayProcessor.ManualPutaway(p.LINE_ID, actualPutawayLoc, p.RECEIVED_QTY, null, "");
                        tpList.Add(putawayProcessor.InsertPutawayTaskDetail);
                    }
                    putawayProcessor.SetProcessData(receiptId, false);
                    putawayProcessor.PutawayConfirm(tpList);
                    // The unit of work is flushed first and the transaction committed second, both
                    // while the lock is still held.
                    _unitofWork.Commit(true);
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    LogEx.LogInfo($"入库单【{receiptId}】一键收货上架失败,原因:{ex.JsonSerializer(false)}");
                    // Cleanup runs in its own try block, so a failure to reset or roll back is
                    // only logged and the original exception is rethrown.
                    try
                    {
                        _unitofWork.Reset();
                        transaction.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        LogEx.LogDebug(ex2.Message);
                    }
                    throw;
                }
                finally
                {
                    transaction?.Dispose();
                }
            }
        }

        /// <summary>
        /// 关闭出库单明细
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="lineId"></param>
        public void CloseShippingOrderDetail(string orderId, decimal lineId)
        {
            var order = _repo.Get<shipping_order>(p => p.SHIPPING_ORDER_ID == orderId, false);
            order.CheckExists(tipsEnum: Tips.ORDER_UNEXISTS);
            CheckOrderTypes(order);
            var detail = _repo.Get<v_shipping_detail_list>(p => p.SHIPPING_ORDER_ID == orderId && p.LINE_ID == lineId, false);
            detail.CheckExists(tipsEnum: Tips.UNEXISTS);

            CheckDetailOrderStatus(detail);
            var details = new List<v_shipping_detail_list>();
            details.Add(detail);

            // When the line carries SOD_UDF27, the close is widened to every COTN or COSO line
            // with the same value. All of them must be open or nothing is closed.
            if (!string.IsNullOrWhiteSpace(detail.SOD_UDF27))
            {
                var types = new List<string> { FromOrderType.COTN.ToString(), FromOrderType.COSO.ToString() };
                details = _repo.GetByQuery<v_shipping_detail_list>(p => p.SOD_UDF27 == detail.SOD_UDF27 && types.Contains(p.ORDER_TYPE_SC), true, false);
                CheckDetailOrderStatus(details);
            }

            var detailDic = details.GroupBy(p => p.SHIPPING_ORDER_ID).ToDictionary(k => k.Key, v => v.ToList());
            var shippingService = _unity.Resolve<ShippingService>();
            // Commits are suppressed for the whole loop, so all closes are saved together by
            // this.Commit. The first result with IS_OK "N" throws before ResetCommit and before
            // anything is saved.
            shippingService.SetIsCommit(false);
            UnitOfWorkWrap.ProhibitCommit();
            foreach (var pair in detailDic)
            {
                string lineIds = string.Join(",", pair.Value.Select(p => p.LINE_ID).Distinct().ToList());
                var result = shippingService.CloseDetail(pair.Key, lineIds);
                if(result.Any(p=>p.IS_OK=="N"))
                {
                    throw new BusinessException(result.FirstOrDefault(p=>p.IS_OK=="N")?.ERROR_MSG.R());
                }
            }
            UnitOfWorkWrap.ResetCommit();
            this.Commit();
        }

        private List<ReceiptDetailHistoryEditDTO> GenerateHistorys(string receiptId, string receiveLoc, ReceivingProcessor receivingProcessor)
        {
            // Outstanding quantity is expected minus received minus rejected. For example, 10
            // expected, 4 received and 1 rejected leaves 5, so the line is included; lines with
            // nothing outstanding are skipped.
            var rds = _repo.GetByQuery<receipt_detail>(p => p.RECEIPT_ID == receiptId && (p.EXPECTED_QTY - p.RECEIVED_QTY - p.REJECTED_QTY) > (decimal?)0, true, false);
            var hs = new List<ReceiptDetailHistoryEditDTO>();
            foreach (var rd in rds)
            {
                // Each line's history is generated under the key "receiptId-lineId", e.g. "R1-2",
                // at receiveLoc. Null or empty results are skipped.
                var lhs = receivingProcessor.GenerateRDH(rd, null, $"{receiptId}-{rd.LINE_ID}", receiveLoc);
                if (lhs != null && lhs.Any())
                    hs.AddRange(lhs);
            }

            // Returns an empty list when no line has outstanding quantity.
            return hs;
        }
    }
}
