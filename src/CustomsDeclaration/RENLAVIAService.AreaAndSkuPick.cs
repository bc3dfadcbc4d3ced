/*
 * Warehouse service operations behind one class: it finds the pick areas and SKUs still open for a
 * car number, writes user-defined fields onto shipping and receipt orders, and receives or picks
 * by SKU by plugging processor objects into the receiving and pick app services before running
 * them. It also cancels allocation by order or by wave and sends the cancel messages on a
 * background task context, releases areas through the appointment-queue client, runs inventory
 * transfers and looks up docks and receipts. Every database read and write goes through the shared
 * repo, and the UDF updates and the area release commit through the shared unitOfWork. In each
 * processor-driven method the processors must get their Init and Set calls before the app
 * service's manual operation runs.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Applications;
using Quantum.Applications.QuantumLock;
using Quantum.Framework;
using Quantum.Framework.Infrastructure.DataFilter;
using Quantum.Framework.Logging;
using Quantum.Framework.SequenceGenerator;
using Quantum.Framework.Service.EFForMySql;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameworkCore.EFEx;
using Quantum.FrameworkCore.EFEx.DynamicLinq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.LinqConvertor;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameworkCore.EFEx.Repository;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Service.EFEx;
using Quantum.FrameWorkCore.WebApp.Mvc.BaseController;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Message;
using SCM.Common.Util;
using SCM.Common.Util.Json;
using SCM.Configration.Contract;
using SCM.Contract.Common;
using SCM.Contract.Common.IService;
using SCM.Contract.Configration;
using SCM.Contract.Configration.IService;
using SCM.Contract.Configration.IService.Event;
using SCM.Contract.Mobile;
using SCM.Contract.TMS7;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.ConvertUOM;
using SCM.Contract.WMS7.IService.Inventory;
using SCM.Contract.WMS7.IService.Location;
using SCM.Contract.WMS7.IService.Outbound;
using SCM.Contract.WMS7.IService.OutboundDock;
using SCM.Contract.WMS7.IService.Parsel;
using SCM.Contract.WMS7.IService.Receipt;
using SCM.Contract.WMS7.IService.Wave;
using SCM.Contract.WMSIService.Wave;
using SCM.Contract.WMSIService.WaveWorkOrder;
using SCM.Contract.WMSIService.Whse;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.Integration.Common;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.RENLAVIA;
using SCM.WMS7.DTO.Domain;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.ExchangeValue;
using SCM.WMS7.DTO.Gateway;
using SCM.WMS7.DTO.Impl;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Remote;
using SCM.WMS7.DTO.Remote.Base;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.AdditionalProcess;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.CustomsDeclaration.RENLAVIA;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.OutboundOrder;
using SCM.WMS7.Service.WaveRelease;
using Microsoft.EntityFrameworkCore;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// The picking methods and InvTransfer call ProhibitCommit on UnitOfWorkWrap before they start.
    /// The UDF updates and TaskReleaseArea instead call Commit on the unitOfWork field.
    /// </summary>
    public class RENLAVIAService : AppServiceBase

    {
        /// <summary>
        /// Generic repository taken from the container in the constructor. The queries, updates and
        /// entity loads in this class use it.
        /// </summary>
        private CrudRepositoryBase repo;

        /// <summary>
        /// The same unit of work passed to the base constructor. UpdateShippingUdf,
        /// UpdateReceiptUdf and TaskReleaseArea commit it directly.
        /// </summary>
        private UnitOfWork<scmwmsContext> unitOfWork;

        public RENLAVIAService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork,
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
            : base(unity, unitOfWork, unitOfWorkWrap)
        {
            repo = unity.Resolve<CrudRepositoryBase>();
            this.unitOfWork = unitOfWork;
        }
        
        /// <summary>
        /// 搜索已分配拣货的区域
        /// </summary>
        /// <returns></returns>
        public List<AreaInfo> SearchAllocateArea(string carNo)
        {
            var result  = new List<AreaInfo>();
            // Only pick details in New or PartPicked status count, so an area whose lines for the
            // car are all fully picked does not appear in the result.
            var orderStatus = new List<int>
            {
                OrderStatus.New, OrderStatus.PartPicked
            };
            //已分配订单
            var ids = repo.GetQueryableByQuery<v_shipping_list>(a => a.SO_UDF3 == carNo).Select(a =>a.SHIPPING_ORDER_ID).Distinct().ToList();
            //已分配库位
            var locs = repo.GetQueryableByQuery<shipping_pick_detail>(a => ids.Contains((a.SHIPPING_ORDER_ID)) && orderStatus.Contains(a.ORDER_STATUS_SC)).Select(a => a.LOC).Distinct().ToList();
            //库位对应区域
            var areaGroups = repo.GetByQuery<v_location_distinct_area>(a => locs.Contains(a.LOC)).GroupBy(n => n.AREA_ID ).ToDictionary(v => v.Key,n => n.Select((l) => l.LOC).ToList());
           
            // areaGroups maps each area id to its locations. For example, open details at L1 (area
            // Z1) and at L2 and L3 (area Z2) give {Z1:[L1], Z2:[L2,L3]}, which produces two
            // AreaInfo entries. The area query is filtered on these keys, so every area row it
            // returns has an entry in the dictionary.
            repo.GetByQuery<area>(a => areaGroups.Keys.Contains(a.AREA_ID)).ForEach(a =>
            {
                // For each area a further query collects the SKU and owner pairs on that area's
                // locations. It is limited to the car's orders and the open statuses. Distinct
                // works on the projected pair, so one SKU held by two owners yields two entries.
                var locs = areaGroups[a.AREA_ID];
                //查找库位的SKU
                var skuDatas =
                    repo.GetQueryableByQuery<shipping_pick_detail>(b => locs.Contains(b.LOC) && ids.Contains(b.SHIPPING_ORDER_ID)
                                                          && orderStatus.Contains(b.ORDER_STATUS_SC)).Select(b => new AreaInfoSku
                                                          {
                                                              SKU_ID = b.SKU_ID,
                                                              OWNER_ID = b.OWNER_ID,
                                                          }).Distinct().ToList();
                result.Add(new AreaInfo()
                {
                    AREA_ID = a.AREA_ID,
                    AREA_NAME = a.AREA_NAME,
                    SKUS =  skuDatas
                });
            });
            // An unknown car number, or a car with no open pick details, gives an empty list.
            return result;
        }

        /// <summary>
        /// 更新出库单商品清单数据
        /// </summary>
        /// <param name="shippingUdfList"></param>
        /// <returns></returns>
        /// <exception cref="BusinessException"></exception>
        public void UpdateShippingUdf(List<ShippingOrderUdfDTO> shippingUdfList)
        {
            // ExIds and OutIds are filtered independently in the query. Given DTOs (E1,O1) and
            // (E2,O2), an order (E1,O2) could also load, so the loop below re-matches each DTO on
            // both values together.
            var exIds = shippingUdfList.Select(p => p.ExId).ToList();
            var outIds = shippingUdfList.Select(p => p.OutId).ToList();
            var shippingOrders = repo.GetByQuery<shipping_order>(p => exIds.Contains(p.EXTERNAL_ORDER_ID) && outIds.Contains(p.OUTBOUND_ID)).ToList();
            var orderIds = shippingOrders.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
            // The UDF rows for all matched orders load in one query, so the loop needs no further
            // database reads to find them.
            var shippingUdfs = repo.GetByQuery<shipping_udf>(p => orderIds.Contains(p.SHIPPING_ORDER_ID)).ToList();
            foreach (var udfDto in shippingUdfList)
            {
                var order =
                    shippingOrders.FirstOrDefault(p => p.EXTERNAL_ORDER_ID == udfDto.ExId && p.OUTBOUND_ID == udfDto.OutId);
                // A DTO with no matching order throws inside the loop. Commit at the end of the
                // method is then never reached in this call.
                if (order == null)
                    throw new BusinessException(string.Format(C.R("外部订单号:{0}，OMS订单号{1}出库单未查询到信息，请检查"),udfDto.ExId, udfDto.OutId));
                var udf = shippingUdfs.FirstOrDefault(p => p.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID);
                // An order that has no shipping_udf row is skipped; the method creates no row for
                // it.
                if (udf != null)
                {
                    // Extend is given the prefix "SO_" (the receipt version uses "R_").
                    // AutoFillModelData then runs before the row is handed to repo.Update.
                    udf.Extend(udfDto, "SO_");
                    udf.AutoFillModelData(Unity);
                    repo.Update(udf);
                }
            }

            // One commit covers every DTO in the list.
            unitOfWork.Commit();
        }
        
        /// <summary>
        /// 更新入库单商品清单数据
        /// </summary>
        /// <param name="receiptUdfList"></param>
        /// <returns></returns>
        /// <exception cref="BusinessException"></exception>
        public void UpdateReceiptUdf(List<ReceiptUdfDTO> receiptUdfList)
        {
            // Same matching as UpdateShippingUdf: both id lists are filtered independently, and
            // the loop re-matches each DTO on the pair (ExId, InId).
            var exIds = receiptUdfList.Select(p => p.ExId).ToList();
            var inIds = receiptUdfList.Select(p => p.InId).ToList();
            var receipts = repo.GetByQuery<receipt>(p => exIds.Contains(p.EXTERNAL_RECEIPT_ID) && inIds.Contains(p.INBOUND_ID)).ToList();
            var receiptIds = receipts.Select(p => p.RECEIPT_ID).Distinct().ToList();
            var receiptUdfs = repo.GetByQuery<receipt_udf>(p => receiptIds.Contains(p.RECEIPT_ID)).ToList();
            foreach (var udfDto in receiptUdfList)
            {
                var order =
                    receipts.FirstOrDefault(p => p.EXTERNAL_RECEIPT_ID == udfDto.ExId && p.INBOUND_ID == udfDto.InId);
                // An unmatched DTO throws before the Commit at the end of the method.
                if (order == null)
                    throw new BusinessException(string.Format(C.R("外部订单号:{0}，OMS订单号{1}入库单未查询到信息，请检查"),udfDto.ExId, udfDto.InId));
                var udf = receiptUdfs.FirstOrDefault(p => p.RECEIPT_ID == order.RECEIPT_ID);
                // A receipt without a receipt_udf row is skipped rather than created.
                if (udf != null)
                {
                    udf.Extend(udfDto, "R_");
                    udf.AutoFillModelData(Unity);
                    repo.Update(udf);
                }
            }

            // Single commit for the whole list.
            unitOfWork.Commit();
        }
        
        /// <summary>
        /// 按SKU卸货
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="skuId"></param>
        /// <param name="loc"></param>
        /// <param name="options"></param>
        /// <param name="detailFilter"></param>
        /// <returns></returns>
        public List<string> ReceivingBySku(
            string receiptId, 
            string skuId,
            string loc,
            LotAttributeEditDTO lot,
            decimal receivedQty, 
            ReceiptOptions options,
            QueryModel detailFilter,
            UDFSettingDTO Udf,
            UDFSettingDTO detailUdf)
        {
            // The processor is read from the service and set back onto it, then given to the
            // generate-data object as well. The service and the generator therefore work with one
            // processor instance.
            var receivingAppService = this.Unity.Resolve<ReceiptReceivingAppService>();
            var processor = receivingAppService.GetReceivingProcessor();
            receivingAppService.SetReceivingProcessor(processor);
            var receiptGenerateData =
                this.Unity.Resolve<ReceivingBySkuGenerateDataAndPreProcess>();
            var rdhProcess = this.Unity.Resolve<RDHResultProcess>() ;
            // The target location reaches the generator only through the InvKeyDTO. The fourth
            // argument is passed as null.
            receiptGenerateData.Init(receiptId,skuId, receivedQty,null, new InvKeyDTO()
            {
                LOC = loc,
            });
            receiptGenerateData.SetProcess(processor);
            receiptGenerateData.SetDetailFilter(detailFilter);
            receiptGenerateData.SetUdf(Udf, detailUdf);
            receivingAppService.SetGenerateProcess(receiptGenerateData);
            // The same generate-data object is registered both as the generate process and as the
            // pre-receiving process.
            receivingAppService.SetPreReceivingProcess(receiptGenerateData);
            // rdhProcess is registered as the additional process. Its Data is read at the end, so
            // ManualReceiving must run before that read.
            receivingAppService.SetAdditionalProcess(rdhProcess);
            LotAttributeInfo info = null;
            // With no lot, null goes to both the generator and ManualReceiving. Otherwise the lot
            // is wrapped with OnlyPartLot set to true.
            if (lot != null)
            {
                info = new LotAttributeInfo()
                {
                    OnlyPartLot = true,
                    Lot = lot,
                };
            }
            receiptGenerateData.SetLotAttributeInfo(info);
            receivingAppService.ManualReceiving(receiptId, skuId, info, options);
            // Returns the GUID of each entry that rdhProcess collected during receiving.
            return rdhProcess.Data.Select(a => a.GUID).ToList();
        }
        /// <summary>
        /// 按SKU拣货
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="skuId"></param>
        /// <param name="pickIds"></param>
        /// <param name="pickQty"></param>
        public void PickBySku(string orderId, string skuId, List<string> pickIds, decimal pickQty,UDFSettingDTO PickDetailUdf, bool isCancelAllocate)
        {
            // The lock name is "PickBySku" plus the order id, scoped to the current warehouse.
            // Calls for the same order wait on each other, while different orders use different
            // locks.
            using (var locker = QuantumLockManagerProxy.GetQuantumLockManager("PickBySku",orderId))
            {
                locker.SetWhId(this.Unity.GetWhGid());
                locker.Lock();
                // ProhibitCommit is called inside the lock, before any processing. The pick
                // options that follow skip the order status check and update order details without
                // reloading them.
                UnitOfWorkWrap.ProhibitCommit();
                //更新拣货M1 ,M8 ,M9,
                var option = new ShippingOrderOptions()
                {
                    IsCheckOrderStatus = false,
                    IsUpdateOrderDetail = true,
                    IsNotReloadDetail = true,
                };
                
                //调用出库任务数据初始化
                var service = this.Unity.Resolve<PickAppService>();
                // preProcess holds a SkuPickedProcess and generateProcess holds a
                // SkuPickedPreProcess. generateProcess runs first, and its pick details are passed
                // into preProcess.Init, so Exceute must come before that Init.
                var preProcess = this.Unity.Resolve<SkuPickedProcess>();
                var generateProcess = this.Unity.Resolve< SkuPickedPreProcess>();
                generateProcess.Init(orderId, skuId, pickIds, pickQty,PickDetailUdf);
                var pickDetails = generateProcess.Exceute();
                service.SetGenerateProcess(preProcess);
                // The same object is registered as the service's generate process and as its
                // additional process.
                service.SetAdditionalProcess(preProcess);
                preProcess.Init(orderId, skuId, pickIds, pickQty, pickDetails, PickDetailUdf, isCancelAllocate);
                // ManualPick runs last, after every processor has been initialised and registered.
                service.ManualPick(orderId, skuId,option);
            };
        }

        /// <summary>
        /// 撤销单据分配
        /// </summary>
        public void CancelAllocate(string orderId)
        {
            // The generate process is initialised with the order id and registered before
            // CancelAllocate runs on a one-element list.
            var service = this.Unity.Resolve<AllocationAppService>();
            var generateProcess = this.Unity.Resolve<GenerateCancelAllocateProcess>();
            generateProcess.Init(orderId);
            service.SetCancelGenerateProcess(generateProcess);
            //撤销分配
            service.CancelAllocate(new List<string>() {  orderId }, null);
            // 发送撤销分配消息并撤销顶车
            new TaskContextWithWh(this.Unity).RunAsync(taskUnity =>
            {
                // The message goes out on a task context built from this container. The call uses
                // the taskUnity that context supplies, not this.Unity.
                taskUnity.Resolve<OutboundInfoService>().SendCancelOrderAllocateMessage(taskUnity, orderId);
            });
        }

        /// <summary>
        /// 按SKU拣货(任务)
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="skuId"></param>
        /// <param name="guids"></param>
        /// <param name="pickQty"></param>
        public void TaskPickBySku(string taskId, string skuId, List<string> guids, decimal pickQty,UDFSettingDTO PickDetailUdf, bool isCancelAllocate)
        {
            // The lock is keyed on the task id ("TaskPickBySku" plus taskId) rather than on an
            // order. The options mirror PickBySku.
            using (var locker = QuantumLockManagerProxy.GetQuantumLockManager("TaskPickBySku",taskId))
            {
                locker.SetWhId(this.Unity.GetWhGid());
                locker.Lock();
                UnitOfWorkWrap.ProhibitCommit();
                //更新拣货M1 ,M8 ,M9,
                var option = new ShippingOrderOptions()
                {
                    IsCheckOrderStatus = false,
                    IsUpdateOrderDetail = true,
                    IsNotReloadDetail = true,
                };
                
                //调用出库任务数据初始化
                var service = this.Unity.Resolve<PickAppService>();
                var preProcess = this.Unity.Resolve<TaskPickBySkuProcess>();
                var generateProcess = this.Unity.Resolve<TaskPickBySkuPreProcess>();
                generateProcess.Init(taskId, skuId, guids, pickQty,PickDetailUdf);
                // Exceute also fills generateProcess.ShippingOrderIds, which ManualPick later
                // receives, so it has to run before the pick.
                var pickDetails = generateProcess.Exceute();
                service.SetGenerateProcess(preProcess);
                service.SetAdditionalProcess(preProcess);
                preProcess.Init(taskId, skuId, guids, pickQty, pickDetails, PickDetailUdf, isCancelAllocate);
                // Unlike PickBySku, ManualPick is called with the list of shipping order ids
                // gathered from the task instead of a single order id.
                service.ManualPick(generateProcess.ShippingOrderIds, skuId,option);
            };
        }
        
        /// <summary>
        /// 按条件查询拣货任务明细的任务ID
        /// </summary>
        /// <param name="search"></param>
        public List<string> SearchVTaskDetailIds(QueryModel search)
        {
            // The dynamic QueryModel filter is applied to the task-detail view. Distinct runs on
            // those rows before the projection to TASK_ID.
            return repo.GetQueryableByQuery<v_wave_pick_task_detail_list>().Where(search, "").Distinct().Select(n => n.TASK_ID).ToList();
        }
        
        /// <summary>
        /// Returns the customers whose ids are in the list. An empty list gives an empty result.
        /// </summary>
        public List<customer> SearchCustomers(List<string> customerIds)
        {
            return repo.GetByQuery<customer>(c => customerIds.Contains(c.CUSTOMER_ID));
        }
        
        /// <summary>
        /// 拣货波次中按SKU释放区域
        /// </summary>
        /// <param name="taskId"></param>
        public string TaskReleaseArea(string taskId)
        {
            // The empty string means success or "not yet releasable". Any other value is an
            // exception message, so callers must check for a non-empty string instead of catching.
            var msg = string.Empty;
            try
            {
                var task = repo.Get<wave_pick_task>(a => a.TASK_ID == taskId);
                // While any detail of the task is still New, the method returns without releasing.
                // The area is released only once no New details remain.
                if (repo.GetQueryableByQuery<wave_pick_task_detail>(a => a.TASK_ID == taskId && a.PICK_STATUS == OrderStatus.New).Any()) return msg;
                // The task's UDF1 and PICK_AREA go in the positions where ReleaseArea passes the
                // car number and the area id.
                SCMAMSClinet.GetInstance()
                .RENLAVIAAppointmentQueueComplete(task.WAVE_PICK_TASK_UDF1, task.PICK_AREA);
                // UDF4 is set to "Y" only after the external call returns without an exception.
                // Commit is then called.
                task.WAVE_PICK_TASK_UDF4 = "Y";
                unitOfWork.Commit();
            }
            catch (Exception es)
            {
                // Every exception, from the query, the external call or the commit, is turned into
                // the returned message instead of propagating.
                msg = es.Message;
            }
            return msg;
        }
        
        /// <summary>
        ///释放区域
        /// </summary>
        /// <param name="areaId"></param>
        /// <param name="carNo"></param>
        public void ReleaseArea(string areaId, string carNo)
        {
            try
            {
                // Same external call as TaskReleaseArea, but it takes the car number and area
                // directly and touches no task record.
                SCMAMSClinet.GetInstance()
                    .RENLAVIAAppointmentQueueComplete(carNo, areaId);
            }
            catch (Exception e)
            {
                // Any failure is rethrown as a BusinessException that carries only the original
                // message.
                throw new BusinessException(e.Message);
            }
        }
        
        /// <summary>
        /// 按出库波次撤销分配
        /// </summary>
        public void CancelAllocateByWave(string taskId)
        {
            var service = this.Unity.Resolve<AllocationAppService>();
            var generateProcess = this.Unity.Resolve<GenerateCancelAllocateByWaveProcess>();
            // Unlike CancelAllocate, Process is called explicitly before registration. It fills
            // ShippingOrderIds, which the cancel call and the message loop both use.
            generateProcess.Init(taskId);
            generateProcess.Process();
            service.SetCancelGenerateProcess(generateProcess);
            //撤销分配
            service.CancelAllocate(generateProcess.ShippingOrderIds, null);
            // 发送撤销分配消息并撤销顶车
            new TaskContextWithWh(this.Unity).RunAsync(taskUnity =>
            {
                // One cancel-allocation message is sent for each shipping order found for the
                // wave.
                foreach (var orderId in generateProcess.ShippingOrderIds)
                {
                    taskUnity.Resolve<OutboundInfoService>().SendCancelOrderAllocateMessage(taskUnity, orderId);
                }  
            });
        }

        /// <summary>
        /// 库存转移
        /// </summary>
        /// <param name="invTransfer"></param>
        /// <param name="options">选项</param>
        /// <returns>异常批次</returns>
        public string InvTransfer(RENLAVIAInvTransferDTO invTransfer,InvTransferServiceOptions options)
        {
            // Commits are prohibited while the processor runs; AppServiceCommon.Commit then
            // commits at the end regardless.
            UnitOfWorkWrap.ProhibitCommit();
            var transferLotProcessor =
                this.Unity.Resolve<InvTransferLotProcessor>();
            transferLotProcessor.Init(invTransfer, options);
            transferLotProcessor.Execute();
            AppServiceCommon.Commit(this); //强制Commit
            // Result is the processor's string, described in the summary as the exception batch.
            return transferLotProcessor.Result;
        }
        /// <summary>
        /// 月台队列查询
        /// </summary>
        /// <returns></returns>
        public List<AppointmentQueueDTO> SearchDocks(SearchParameters seachParameters)
        {
            // The distinct dock ids are logged as a comma-joined list. An empty result logs only
            // the prefix.
            var datas =  SCMAMSClinet.GetInstance().SearchDocks(seachParameters);
            LogEx.LogInfo("月台信息:" + string.Join(",", datas.Select(s => s.QueueDockId).Distinct().ToArray()));
            return datas;
        }
        
        /// <summary>
        /// 通过Id查找入库单
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public v_receipt_list GetVReceiptById(string id)
        {
            // Looks up the receipt list view row by receipt id.
            return repo.Get<v_receipt_list>(a => a.RECEIPT_ID == id);
        }
    }
}
