/*
 * Warehouse services for the customs declaration flow: platform and waybill lookups, messages to
 * AMS, wave stock-up, cancelled or sale-return receiving, and syncing preallocation and pick data
 * to TMS. Most operations resolve a processor from Unity, call Init with order, waybill or wave
 * identifiers, then Execute. GetWaybillPlatformDatas builds a raw paged SQL query, and
 * SendUpdateAMSPlatform turns its rows into one logged message per waybill and area. Order-level
 * work is guarded by named QuantumLockManager locks, keyed by waybill number or shipping order ID,
 * and some methods commit UnitOfWorkWrap themselves. GetAreaByGridPort resolves grid-port areas
 * for AssignWavePickTaskCustomerSplit, which inserts the split rows with raw SQL.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework.Infrastructure.Autofac;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.Framework;
using Autofac;
using Quantum.Framework.Infrastructure;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Events;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Interface;
using SCM.WMS7.Service.Common.Interface.ReceiptService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Services;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EventSubscribers;
using SCM.WMS7.Service.Common.Exceptions;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.EFEx.Strategys;
using SCM.WMS7.Service.Common.DomainOperation;
using SCM.WMS7.Model.EFExtensions;
using SCM.WMS7.Service.Common.DomainOperation.AllocationStrategy;
using SCM.WMS7.Service.Common.DomainOperation.OrderStrategy;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Req;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.SC;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.JsonFormat;
using SCM.WMS7.DTO.UDF;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.GridPort;
using SCM.WMS7.DTO.Xml;
using System.Data;
using SCM.WMS7.Service.Common.Abstractions;
using SCM.WMS7.DTO.ValidaterJob;
using SCM.WMS7.Model.Utils;
using SCM.WMS7.DTO.Validate_Result;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.Service.CustomsDeclaration.solviria;
using SCM.Cloud.Intergration.Service.Common.Factory.MessageHandlers;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.CustomsDeclaration.Solviria;
using Quantum.Platform.Service.DTO;
using SCM.WMS7.Service.Common.UdfServices;
using SCM.Contract.WMS7.MessageDTO;
using SCM.WMS7.DTO.Api.Mes;
using SCM.WMS7.DTO.HelpDataSource;
using SCM.Platform.Service;
using SCM.Platform.Service.Common.FilterConditionHandleService;
using SCM.WMS7.Service.Common.OutboundProcessing;
using SCM.WMS7.DTO.WavePickTask;
using Quantum.FrameWorkCore.WebUI;
using Panda.DynamicWebApi.Attributes;
using FunctionStatusProxyService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 海关报关相关定制服务
    /// </summary>
    public partial class SolviriaService : AppServiceBase
    {
        /// <summary>
        /// 获取月台和运单数据关系
        /// </summary>
        /// <returns></returns>
        [UnitOfWork]
        public List<WaybillAndPlatformDTO> GetWaybillPlatformDatas(SearchParameters search)
        {
            // Adds the current warehouse's authorised area or location conditions to search before
            // the field names are rewritten below.
            CommonMethod.SearchAddAuthAreaOrLoc<WaybillAndPlatformDTO>(search, CommonMethod.GetWh(this.Unity), null, null);
            var sp = Unity.Resolve<WMSCrudRepository>();

            // The SELECT aliases PICK_AREA as AREA_ID and WAVE_PICK_TASK_UDF1 as GRID_PORT_ID, so
            // callers filter on the DTO names while the WHERE clause needs the real columns.
            string sql = @"SELECT DISTINCT b.WAVE_ID,a.SHIPPING_ORDER_ID,c.WAYBILL_NO,a.PICK_AREA AS AREA_ID,b.WAVE_PICK_TASK_UDF1 AS GRID_PORT_ID FROM wave_pick_task_detail AS a JOIN wave_pick_task AS b ON a.TASK_ID = b.TASK_ID
                    JOIN shipping_order AS c ON a.SHIPPING_ORDER_ID = c.SHIPPING_ORDER_ID";

            // Renames the filter fields to the underlying columns, since the alias names cannot be
            // used in the WHERE clause. This must run before FullSearchParameter resolves fields
            // against the entity mapping.
            search.QueryModel.Items.Where(w => w.Field == "AREA_ID").ToList().ForEach(f => f.Field = "PICK_AREA");
            search.QueryModel.Items.Where(w => w.Field == "GRID_PORT_ID").ToList().ForEach(f => f.Field = "WAVE_PICK_TASK_UDF1");

            // Ties each SQL table alias to its entity type, so FullSearchParameter can relate
            // every filter field to the table behind a, b or c.
            var entitysMapping = new Dictionary<string, Type>();
            entitysMapping.Add("a", typeof(wave_pick_task_detail));
            entitysMapping.Add("b", typeof(wave_pick_task));
            entitysMapping.Add("c", typeof(shipping_order));

            CommonMethod.FullSearchParameter(search, entitysMapping);

            sp.AddParams(search);

            // The generated conditions are joined with AND after a single WHERE.
            sql = $"{sql} WHERE {sp.GetParamsSql(false, " AND ")}";

            // The MySQL-style LIMIT takes offset,count. For example, CurrentPage 3 with PageSize
            // 20 gives LIMIT 40,20, and page 1 starts at offset 0.
            sql = $"{sql} LIMIT {(search.PageInfo.CurrentPage - 1) * search.PageInfo.PageSize},{search.PageInfo.PageSize}";

            // Runs the query with the parameters registered by AddParams, so the filter values are
            // bound rather than concatenated into the SQL.
            var list = sp.SqlQueryByParams<WaybillAndPlatformDTO>(sql);

            return list;
        }

        /// <summary>
        /// 发送更新月台到AMS
        /// </summary>
        /// <returns></returns>
        [UnitOfWork]
        public void SendUpdateAMSPlatform(SearchParameters search)
        {
            //获取更新月台数据
            var list = GetWaybillPlatformDatas(search).GroupBy(g => new { g.WAYBILL_NO, g.AREA_ID }).Select(s => new MessageUdfDTO
            {
                UDF1 = s.Key.WAYBILL_NO,
                UDF2 = s.Key.AREA_ID,

                DETAILS = s.SelectMany(s1 => (s1.GRID_PORT_ID ?? string.Empty).Split(",", StringSplitOptions.RemoveEmptyEntries).Select(s2 => new MessageUdfDetailDTO { D_UDF1 = s2 })).ToList()
            }).ToList();

            // Rows are grouped by waybill and area. Each comma-separated GRID_PORT_ID is split
            // into detail rows, and a null port counts as empty. Rows (W1,A1,"P1,P2") and
            // (W1,A1,"P3") become one message with details P1, P2, P3. Duplicates are kept, and
            // only the requested page of rows is sent.
            var mesTool = Unity.Resolve<MessageTool>();
            list.ForEach(f =>
            {
                // Saves one event log per waybill and area group, addressed to AMS.
                mesTool.SaveUdfPostEventLog("SOLVIRIA-月台更新", f, null, null, "AMS", false);
            });

            // Commits explicitly once every group has been logged.
            UnitOfWorkWrap.Commit();
        }

        /// <summary>
        /// 波次建库存拣货任务
        /// </summary>
        /// <returns></returns>
        [UnitOfWork]
        public void WaveStockup(WaveStockupDTO waveStockupDTO)
        {
            WaitAllocateWaveProcessor waitAllocateWaveProcessor = this.Unity.Resolve<WaitAllocateWaveProcessor>();
            // Init must run before WaitAllocateWaveId is read on the next line.
            waitAllocateWaveProcessor.Init(waveStockupDTO);

            // The predicate keeps only items whose UDF1 equals the requested AreaId.
            CreateWavePickTask(waitAllocateWaveProcessor.WaitAllocateWaveId, (x) => x.UDF1 == waveStockupDTO.AreaId);
        }

        /// <summary>
        /// 取消收货
        /// </summary>
        /// <returns></returns>
        [UnitOfWork]
        public void CancelReceiving(string receiptId, List<string> receiptHistoryGuids)
        {
            ReceiptReceivingAppService receiptReceivingAppService = this.Unity.Resolve<ReceiptReceivingAppService>();
            CancelRecevingLpnDetailAdditionalProcess cancelRecevingLpnDetailAdditionalProcess = this.Unity.Resolve<CancelRecevingLpnDetailAdditionalProcess>();
            // The cancel-LPN additional process has to be attached before CancelReceving runs, or
            // it does not take part in the cancel. An empty decimal list is passed together with
            // the history GUIDs.
            receiptReceivingAppService.SetAdditionalProcess(cancelRecevingLpnDetailAdditionalProcess);
            receiptReceivingAppService.CancelReceving(receiptId, new List<decimal>(), receiptHistoryGuids, null);
        }

        /// <summary>
        /// 同步波次预配数据至TMS
        /// </summary>
        /// <param name="waveId"></param>
        /// <returns></returns>
        [UnitOfWork]
        public void SyncWavePreallocationDetailToTms(string waveId)
        {
            //同步更新预配锁
            SyncPreallocateToTmsProcess syncPreallocateToTmsProcess = this.Unity.Resolve<SyncPreallocateToTmsProcess>();
            // Collects the shipping order of every wave_detail row in the wave and hands the whole
            // list to the TMS sync process.
            List<string> orderidList = repo.GetQueryableByQuery<wave_detail>(c => c.WAVE_ID == waveId).Select(c => c.SHIPPING_ORDER_ID).ToList();
            syncPreallocateToTmsProcess.Init(orderidList);
            syncPreallocateToTmsProcess.Execute();
        }

        /// <summary>
        /// 出库回传锁货，监听拣货任务完成进行锁货数据转换及状态变更
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <returns></returns>
        [UnitOfWork]
        public void StockupTransformPreallocate(string shippingOrderId)
        {
            //出库单全部回传拣货完成
            if (this.IsShippingOrderStockupComplete(shippingOrderId))
            {
                // Only reached once the order's stockup status is Stockup. The lock is keyed by
                // shipping order ID and retries once. The using declaration releases it when the
                // if block ends.
                using var unlock = QuantumLockManagerProxy.GetQuantumLockManager("ShippingOrderProcessing", shippingOrderId, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes);
                StockupTransformPreallocateProcess actualStockupProcess = Unity.Resolve<StockupTransformPreallocateProcess>();
                actualStockupProcess.Init(new List<string> { shippingOrderId });
                actualStockupProcess.Execute();
            }
        }

        /// <summary>
        /// 同步单据预配数据至TMS
        /// </summary>
        /// <returns></returns>
        [UnitOfWork]
        public void SyncPreallocationDetailToTms(string shippingOrderId)
        {
            // A missing order or an empty waybill number ends the sync with no action.
            string waybillNo = repo.GetByID<shipping_order>(shippingOrderId)?.WAYBILL_NO;
            if (string.IsNullOrEmpty(waybillNo))
            {
                return;
            }
            //只要出库单全为新建状态，则判断为运单取消
            if (this.IsWaybillOrderCancelStockupComplete(waybillNo))
            {
                //同步更新预配锁
                SyncPreallocateToTmsProcess syncPreallocateToTmsProcess = this.Unity.Resolve<SyncPreallocateToTmsProcess>();
                // The guard checked STOCKUP_STATUS_SC, while this query filters on ORDER_STATUS_SC
                // being New. If no order matches, the method returns without calling the process.
                List<string> orderidList = repo.GetQueryableByQuery<shipping_order>(c => c.WAYBILL_NO == waybillNo && c.ORDER_STATUS_SC == CommonStatus.New).Select(c => c.SHIPPING_ORDER_ID).ToList();
                if (orderidList.Count == 0)
                {
                    return;
                }
                syncPreallocateToTmsProcess.Init(orderidList);
                syncPreallocateToTmsProcess.Execute();
            }
        }


        /// <summary>
        /// 判断出库单是否建取消库存完成
        /// </summary>
        /// <returns></returns>
        public bool IsShippingOrderStockupComplete(string shippingOrderId)
        {
            // Returns true only when the order exists and its STOCKUP_STATUS_SC equals
            // OrderStockupStatus.Stockup.
            var data = repo.GetByID<shipping_order>(shippingOrderId);

            if (data == null || data.STOCKUP_STATUS_SC != OrderStockupStatus.Stockup)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// 判断运单是否出库单是否全取消建库存
        /// </summary>
        /// <returns></returns>
        public bool IsWaybillOrderCancelStockupComplete(string waybillNo)
        {
            // Returns false as soon as any order on the waybill has a stockup status other than
            // New. A waybill with no orders therefore yields true.
            if (repo.GetQueryableByQuery<shipping_order>(c => c.WAYBILL_NO == waybillNo).Any(c => c.STOCKUP_STATUS_SC != CommonStatus.New))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 根据运单取消预配明细，自动只取消一次，不支持取消建过库存的运单
        /// </summary>
        /// <param name="waybillNo"></param>
        /// <returns></returns>
        public void CancelPreallocateDetailByWaybill(string waybillNo)
        {
            // Throws a BusinessException when the waybill matches no shipping order, so the
            // process is never started with an empty list.
            List<string> orderIdList = GetShippingOrderIds(waybillNo);

            if (orderIdList.Count == 0)
            {
                throw new BusinessException("运单号" + waybillNo + "未匹配到出库单");
            }

            // Uses NoWait, so a waybill already held under ShippingOrderProcessing is not waited
            // on. The lock is released when the method exits, after the commit.
            using var unlock = QuantumLockManagerProxy.GetQuantumLockManager("ShippingOrderProcessing", waybillNo, null, QuantumLockManagerProxy.LockCondition.NoWait);
            CancelPreallocateProcess cancelPreallocateProcess = this.Unity.Resolve<CancelPreallocateProcess>();
            cancelPreallocateProcess.Init(waybillNo, orderIdList);
            cancelPreallocateProcess.Execute();
            // Commits explicitly after the cancel process has executed.
            UnitOfWorkWrap.Commit();
        }

        /// <summary>
        /// 获取单据id
        /// </summary>
        /// <returns></returns>
        private List<string> GetShippingOrderIds(string waybillNo)
        {
            // Blocks on the async query through .Result and returns the order IDs in query order.
            return repo.GetByQueryAsync<shipping_order>(q => q.WAYBILL_NO == waybillNo, true, false).Result.Select(c => c.SHIPPING_ORDER_ID).ToList();
        }

        /// <summary>
        /// 回传出库订单实际拣货时间
        /// </summary>
        /// <returns></returns>
        [UnitOfWork]
        public void SyncPickDataToTms(String shippingOrderId)
        {
            SyncPickTimeToTmsProcess syncPickTimeToTmsProcess = Unity.Resolve<SyncPickTimeToTmsProcess>();

            // Blocks on the async lookup. The waybill number is null when the order does not
            // exist.
            var waybillNo = repo.GetByIDAsync<shipping_order>(shippingOrderId).Result?.WAYBILL_NO;

            // Only sibling orders in Allocated, PartPicked or Picked status are passed on with the
            // triggering order.
            var statusList = new List<int> { OrderStatus.Allocated, OrderStatus.PartPicked, OrderStatus.Picked };
            List<string> orderIdList = repo.GetQueryableByQuery<shipping_order>(c => c.WAYBILL_NO == waybillNo && statusList.Contains(c.ORDER_STATUS_SC)).Select(c => c.SHIPPING_ORDER_ID).ToList();

            // The lock is keyed by waybill with NoWait and is taken after the sibling query but
            // before Init and Execute.
            using var unlock = QuantumLockManagerProxy.GetQuantumLockManager("ShippingOrderProcessing", waybillNo, null, QuantumLockManagerProxy.LockCondition.NoWait);
            syncPickTimeToTmsProcess.Init(shippingOrderId, orderIdList);
            syncPickTimeToTmsProcess.Execute();
        }

        /// <summary>
        /// 销退直接上架入库
        /// </summary>
        /// <returns></returns>
        [UnitOfWork]
        public void SaleReturnReceiving(string receiptId, string skuId, decimal receivedQty, InvKeyDTO invInfo, LotAttributeEditDTO lot)
        {
            // CheckLoc may replace the location with the cached location's LOC value, so it is
            // copied back into invInfo before the lock key is built.
            string loc = invInfo.LOC;

            // 检验库位合法性
            this.CheckLoc(ref loc);

            invInfo.LOC = loc;

            // Receiving is serialised per location and warehouse. The lock retries three times
            // and, unlike the other locks here, is acquired with an explicit Lock call.
            using var unlock = QuantumLockManagerProxy.GetQuantumLockManager("ReceivingBySku", invInfo.LOC, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
            unlock.SetWhId(CommonMethod.GetWhGid(this.Unity));

            unlock.Lock();

            var service = this.Unity.Resolve<ReceiptReceivingAppService>();
            var process = this.Unity.Resolve<Common.Processor.GenerateReceiptDetailHistoryProcess.DefaultReceivingGenerateDataProcess>();
            var additionalProcess = this.Unity.Resolve<SaleReturnReceivingAddtionalProcess>();

            // The generate process is initialised before it is handed to the service. Both
            // processes must be set before ManualReceiving runs.
            process.Init(receiptId, skuId, receivedQty, null, invInfo);
            service.SetGenerateProcess(process);
            service.SetAdditionalProcess(additionalProcess);

            LotAttributeInfo lotInfo = null;

            // With no lot, lotInfo stays null. Otherwise only the given lot attributes are
            // applied, through OnlyPartLot.
            if (lot != null)
            {
                lotInfo = new LotAttributeInfo()
                {
                    OnlyPartLot = true,
                    Lot = lot
                };
            }

            service.ManualReceiving(receiptId, skuId, lotInfo);
        }

        /// <summary>
        /// Validates a location against CacheLocationData and normalises it to the cached LOC
        /// value.
        /// </summary>
        private void CheckLoc(ref string loc)
        {
            // A blank location is returned unchanged without any check, so it still reaches the
            // caller's lock key.
            if (string.IsNullOrWhiteSpace(loc))
            {
                return;
            }

            var locationCache = Unity.Resolve<CacheLocationData>();
            //校验库位是否存在
            var locDataByWh = locationCache.GetLocation(loc);
            if (locDataByWh != null)
            {
                loc = locDataByWh.LOC;
                return;
            }

            // An unknown location throws a BusinessException built from the localized resource
            // with the location filled in.
            throw new BusinessException(string.Format(C.R("Outbound_001145"), loc));
        }

        /// <summary>
        /// 获取拣货任务按LPN分组
        /// </summary>
        /// <returns></returns>
        [UnitOfWork]
        public object GetWavePickTaskGroupByLpn(SearchParameters search)
        {
            // Loads every matching task detail into memory without paging. An empty result returns
            // an empty list.
            var list = repo.GetQueryableByQuery<wave_pick_task_detail>(n => true, true).Where(search.QueryModel).ToList();
            if (list == null || !list.Any())
            {
                return new List<object>();
            }

            // Lot attributes are resolved in two steps: pick IDs to shipping_pick_detail lots,
            // then those lots to lot_attribute rows. With no pick IDs, lotDatas stays empty.
            var pickIds = list.Select(s => s.PICK_ID).Distinct().RemoveNull().ToList();
            var lotDatas = new List<lot_attribute>();
            if (pickIds.Any())
            {
                var shippingpickDetailList = repo.GetByQueryAsync<shipping_pick_detail>(q => pickIds.Contains(q.PICK_ID), true, true).Result;
                var lotIds = shippingpickDetailList.Select(s => s.LOT).Distinct().RemoveNull().ToList();
                lotDatas = repo.GetByQueryAsync<lot_attribute>(q => lotIds.Contains(q.LOT), true, true).Result;
            }

            // Groups by task, order and LPN, and sums PICKED_QTY. Rows picking 2, 3 and 5 give
            // PICK_QTY 10. SKU, location and LOT_ATTR01 come from the group's first row, the last
            // matched by that row's LOT.
            return list.GroupBy(g => new { g.TASK_ID, g.SHIPPING_ORDER_ID, g.LPN_ID }).Select(
                s => new
                {
                    TASK_ID = s.Key.TASK_ID,
                    SHIPPING_ORDER_ID = s.Key.SHIPPING_ORDER_ID,
                    LPN_ID = s.Key.LPN_ID,
                    PICK_QTY = s.Sum(a => a.PICKED_QTY),
                    SKU_ID = s.First().SKU_ID,
                    SKU_NAME = s.First().SKU_NAME,
                    LOC_ID = s.First().PICK_LOC,
                    LOT_ATTR01 = lotDatas.FirstOrDefault(f => f.LOT == s.First().LOT)?.LOT_ATTR01
                }).ToList();
        }

        /// <summary>
        /// 格口和针对格口的区域匹配
        /// </summary>
        /// <param name="areaIds"></param>
        /// <param name="gridPortData"></param>
        /// <returns></returns>
        private List<string> GetAreaByGridPort(List<string> areaIds, grid_port gridPortData)
        {
            // The port's own area list takes precedence over its zone list. A port area list
            // "A1,A2" with submitted [A2,A3] returns [A2]. If nothing overlaps, a
            // BusinessException names the port.
            if (!string.IsNullOrWhiteSpace(gridPortData.GRID_PORT_AREA_ID))
            {
                var areaDatas = gridPortData.GRID_PORT_AREA_ID.Split(",", StringSplitOptions.RemoveEmptyEntries).Where(w => areaIds.Contains(w)).ToList();
                if (areaDatas.Any())
                {
                    return areaDatas;
                }
                else
                {
                    throw new BusinessException($"{(C.R("GRID_PORT_ID"))}:{gridPortData.GRID_PORT_ID},{(C.R("提交区域与格口区域不匹配"))}");
                }
            }
            else if (!string.IsNullOrWhiteSpace(gridPortData.GRID_PORT_ZONE_ID))
            {
                // Zones are expanded through area_detail, the results are kept only where they
                // match a submitted area, and duplicates are removed. No overlap throws as in the
                // area branch.
                var zoneIds = gridPortData.GRID_PORT_ZONE_ID.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
                var areaDatas = repo.GetByQuery<area_detail>(q => zoneIds.Contains(q.ZONE_ID)).ToList().Where(w => areaIds.Contains(w.AREA_ID)).Select(s => s.AREA_ID).Distinct().ToList();
                if (areaDatas.Any())
                {
                    return areaDatas;
                }
                else
                {
                    throw new BusinessException($"{(C.R("GRID_PORT_ID"))}:{gridPortData.GRID_PORT_ID},{(C.R("提交区域与格口区域不匹配"))}");
                }
            }
            // A port with neither areas nor zones yields null, which the caller treats as no areas
            // to assign.
            return null;
        }

        /// <summary>
        /// 分配格口区波次计划任务客户子单
        /// </summary>
        /// <param name="gridPortIds">拣货格口</param>
        /// <param name="wavePickTaskDatas">波次计划任务数据</param>
        /// <param name="waveDatas">波次单数据</param>
        /// <param name="wavePickTaskCustomerSplitDatas">波次计划任务客户子单数据</param>
        /// <param name="datas">数据</param>
        private void AssignWavePickTaskCustomerSplit(List<string> gridPortIds, List<wave_pick_task> wavePickTaskDatas, List<wave> waveDatas, List<wave_pick_task_customer_split> wavePickTaskCustomerSplitDatas,
            List<WareHouseAndPlatformDTO> datas)
        {
            // Grid ports are loaded once. The First call below throws if a listed port ID is not
            // among them.
            var gridPortDatas = repo.GetByQuery<grid_port>(q => gridPortIds.Contains(q.GRID_PORT_ID));
            var wavePickTaskCustomerSplitAddDatas = new List<wave_pick_task_customer_split>();
            foreach (var item in datas)
            {
                // Iterates every wave named in the row's comma-separated WAVE_ID, then every port
                // in its GRID_PORT_ID.
                foreach (var witem in waveDatas.Where(w => item.WAVE_ID.Split(",", StringSplitOptions.RemoveEmptyEntries).Contains(w.WAVE_ID)).ToList())
                {
                    foreach (var gridPortitem in item.GRID_PORT_ID.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList())
                    {
                        var gridPortData = gridPortDatas.First(f => f.GRID_PORT_ID == gridPortitem);
                        var areaIds = GetAreaByGridPort(item.AREA_ID.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList(), gridPortData);
                        if (areaIds != null && areaIds.Any())
                        {
                            foreach (var aitem in areaIds)
                            {
                                // A split row is created only when a wave pick task exists for
                                // that wave and area. One row with waves W1,W2, port P1 and area
                                // A1, where tasks exist for both waves, yields two rows.
                                if (wavePickTaskDatas.Any(a => a.WAVE_ID == witem.WAVE_ID && a.PICK_AREA == aitem))
                                {
                                    var data = new wave_pick_task_customer_split();
                                    data.GUID = Guid.NewGuid().ToString("N");
                                    // This stores the single port being looped, so each row
                                    // carries its own GRID_PORT_ID.
                                    data.GRID_PORT_ID = gridPortitem;
                                    data.WAVE_ID = witem.WAVE_ID;
                                    data.AREA_ID = aitem;
                                    // The customer is left empty and WPTCS_UDF1 starts as N, a
                                    // value the insert condition below accepts.
                                    data.CUSTOMER_ID = "";
                                    data.GRID_PORT_TYPE = gridPortData.GRID_PORT_TYPE;
                                    data.WPTCS_UDF1 = "N";
                                    CommonMethod.AutoFillModelData(data, Unity, true, true);
                                    wavePickTaskCustomerSplitAddDatas.Add(data);
                                }
                            }
                        }
                    }
                }
            }
            // Builds the insert statements from WAVE_ID, AREA_ID and GRID_PORT_ID, with a
            // condition that WPTCS_UDF1 is null, empty or N.
            var sqls = CommonMethod.EntityConvertToIgnoreKeyInsertSqlStr(false, wavePickTaskCustomerSplitAddDatas, false, new List<string>() { "(WPTCS_UDF1 IS NULL OR WPTCS_UDF1 = '' OR WPTCS_UDF1 = 'N')" }, "WAVE_ID", "AREA_ID", "GRID_PORT_ID");
            // Each generated statement runs as raw SQL inside the current unit of work.
            sqls.ForEach(f => { UnitOfWorkWrap.ExecuteSqlRaw(f); });
        }
    }
}
