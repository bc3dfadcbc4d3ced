using FunctionStatusProxyService;
using Quantum.Framework;
using Quantum.Framework.Core.NetCore.EntityFramework;
using Quantum.Framework.Core.Standard;
using Quantum.Framework.EventBus;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Configration.DTO.Query;
using SCM.Contract.Common;
using SCM.Contract.Configration.IService.Proxy;
using SCM.Contract.WebApi;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.DRADERA;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.MessageEntity;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.CustomsDeclaration.Dradera;
using SCM.WMS7.Service.CustomsDeclaration.Dradera.LocValidation;
using SCM.WMS7.Service.CustomsDeclaration.DRADERA;
using SCM.WMS7.Service.CustomsDeclaration.DRADERA.Outbound.WavePick;
using SCM.WMS7.Service.CustomsDeclaration.solviria;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.AdditionalProcess;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.PackageAndWeight;
using SCM.WMS7.Service.Common.processor.ShippingProcess;
using SCM.WMS7.Service.CustomsDeclaration.Dradera.Allocate.TransferOrder;
using SCM.WMS7.Service.CustomsDeclaration.Dradera.Outbound.WaveAllocate;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Inv.InvTransfer;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.QuantumAutofac;
using SCM.WMS7.Service.Queue;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class DRADERAService : AppServiceBase
    {
        CrudRepositoryBase _repo;

        public DRADERAService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork , UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
            : base(unity, unitOfWork , unitOfWorkWrap)
        {
            _repo = unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// 生产收货
        /// </summary>
        /// <param name="ReceiptDtos"></param>
        /// <returns></returns>
        public List<SyncResult> SaveProductionReceipt(List<ProductionReceiptDTO> ReceiptDtos){

            // The using declaration keeps this warehouse-scoped lock until the method returns or
            // throws.
            using var _lockManager = QuantumLockManagerProxy.GetQuantumLockManager("ImportProductionReceipt");
            _lockManager.SetWhId(CommonMethod.GetWhGid(Unity));
            _lockManager.Lock();
            var service = Unity.Resolve<ImportProductionReceiptService>();
            service.SetData(ReceiptDtos);
            service.Exceute();
            return service.Results;
        }

        /// <summary>
        /// 销售出库
        /// </summary>
        /// <param name="ShippingOrderDtos"></param>
        /// <returns></returns>
        public List<SyncResult> SaveSalesShippingOrder(List<SalesShippingOrderDTO> ShippingOrderDtos){

            // This is a warehouse-scoped lock, separate from the production receipt import lock.
            using var _lockManager = QuantumLockManagerProxy.GetQuantumLockManager("SaveSalesShippingOrder");
            _lockManager.SetWhId(CommonMethod.GetWhGid(Unity));
            _lockManager.Lock();
            var service = Unity.Resolve<ImportSalesShippingOrderService>();
            service.SetData(ShippingOrderDtos);
            service.Exceute();
            return service.Results;
        }

        /// <summary>
        /// 获取Sku待收货数据
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lineId"></param>
        /// <returns></returns>
        public ProductReceivingDTO GetSkuReceivingData(string receiptId, decimal lineId, string extLot, bool IsSuggectLoc = false, bool notSuggectLoc = false, bool isProduceReceipt = true)
        {
            var receipt = _repo.Get<receipt>(q => q.RECEIPT_ID == receiptId, true);
            receipt.CheckExists(Tips.ReceiptNotExists);
            var _detail = _repo.Get<v_receipt_detail>(q => q.RECEIPT_ID == receiptId && q.LINE_ID == lineId, true);
            _detail.CheckExists(Tips.ReceiptDetailNotExists);
            var udf = _repo.Get<receipt_udf>(q => q.RECEIPT_ID == receiptId, true);
            string ownerId = _detail.OWNER_ID;
            string skuId = _detail.SKU_ID;
            DateTime produceDate = DateTime.Now;
            DateTime? expiredDate = null;
            var invs = _repo.GetByQuery<vinventory>(q => q.INV_QTY > 0 && q.SKU_ID == skuId, true, true);
            if (isProduceReceipt)
            {
                // If R_UDF1 is missing or does not parse and stock of this SKU exists, the produce
                // date comes from the earliest-received stock row. Otherwise it stays as parsed,
                // or as the current time when R_UDF1 is missing or unparseable and there is no stock.
                if ((string.IsNullOrWhiteSpace(udf?.R_UDF1) || !DateTime.TryParse(udf.R_UDF1, out var parsedProduceDate)) && invs.Any())
                {
                    if (!string.IsNullOrWhiteSpace(extLot))
                    {
                        // This reassigns invs, so the extLot filter also narrows the lots and
                        // receipts used for the history location lookup below.
                        invs = invs.Where(w => w.EXTERNAL_LOT == extLot).ToList();
                    }
                    var firstInv = invs.OrderBy(o => o.RECEIPT_DATE).FirstOrDefault();
                    if (firstInv?.PRODUCE_DATE != null)
                        produceDate = firstInv.PRODUCE_DATE.Value;
                }
                else if (!string.IsNullOrWhiteSpace(udf?.R_UDF1) && DateTime.TryParse(udf.R_UDF1, out var parsedUdfDate))
                {
                    produceDate = parsedUdfDate;
                }
            }
            else
            {
                if (_detail.PRODUCE_DATE != null && _detail.PRODUCE_DATE != DateTime.MinValue)
                {
                    produceDate = _detail.PRODUCE_DATE.Value;
                }
            }

            string suggectLoc = "";
            if (!StringHelper.IsEmpty(invs))
            {
                //存在先进先出则给推荐货位
                var lots = invs.Select(x => x.LOT).Distinct().ToList();
                var receipotIds = invs.Select(x => x.RECEIPT_ID).Distinct().ToList();
                // The suggested location is the one on the newest receipt history row, by receipt
                // date and then created date, whose receipt and lot both occur among the current
                // stock rows. The two lists are matched independently, so any receipt and lot
                // pairing found in them qualifies.
                suggectLoc = _repo.GetQueryableByQuery<receipt_detail_history>(x => receipotIds.Contains(x.RECEIPT_ID) && lots.Contains(x.LOT), true).OrderByDescending(x => x.RECEIPT_DATE).ThenByDescending(b => b.CREATED_DATE)
                    .Select(x => x.LOC)
                    .FirstOrDefault();
            }

            var cachedOwnerInfo = Unity.Resolve<CacheOwnerInfo>();
            var sku_rule = cachedOwnerInfo.GetSkuRule(ownerId, skuId);
            sku_rule.CheckExists(Tips.SkuNotExists);
            // Missing SHELF_LIFE_DAYS counts as 0, giving an expiry date equal to the produce
            // date.
            if (sku_rule != null) expiredDate = produceDate.AddDays(Convert.ToDouble(sku_rule.SHELF_LIFE_DAYS ?? 0));
            var sku = cachedOwnerInfo.GetSku(ownerId, skuId);
            sku.CheckExists(Tips.SkuNotExists);
            var packSvc = Unity.Resolve<ISkuPackService>();
            packSvc.Init(sku.PACK_ID);
            var eaPack = packSvc.GetPackDetailData("1");
            var cs = packSvc.GetPackDetailData("4");
            // A history location that fails the receiving check is stamped with the "可出库" label
            // and dropped, which lets the suggestion engine below run.
            if (suggectLoc.IsNotNullOrEmpty() && !CheckLocIsAllowReceiving(receiptId, suggectLoc, out var errorMsg))
            {
                // 更新货位上的数据LOCATION_UDF1为非可用货位
                Unity.Resolve<ILocationService>().BatchUpdateLocUdf(new List<LocationEditDTO>() { new LocationEditDTO() { LOC = suggectLoc, LOCATION_UDF1 = "可出库" } });
                suggectLoc = string.Empty;
            }
            SuggectLocResponseDTO suggectLocResponse = null;
            // The engine runs when no history location survives or IsSuggectLoc forces it.
            // notSuggectLoc always suppresses it.
            if (!notSuggectLoc && (string.IsNullOrEmpty(suggectLoc) | IsSuggectLoc))
            {
                var receipt_Detail = _detail;
                var suggestLocOptions = new SuggestLocOptions()
                {
                    SuggestLocQty = 1,
                    SuggestLocBatchCount = 200,
                    IsLockInvSuggested = true,
                    IsSameLpnToSameLoc = true,
                    putawaySuggestLocFilter = !string.IsNullOrWhiteSpace(extLot) ? new QueryModel()
                    {
                        Items = new List<ConditionItem>()
                        {
                            new ConditionItem{Field = "EXTERNAL_LOT",Method = QueryMethod.Equal,Value = extLot}
                        }
                    } : null
                };
                suggectLocResponse = GetSuggestLocs(receipt_Detail, suggestLocOptions);
            }

            string lastLot = null;
            string lastLotSku = null;
            string lastLotUom = null;
            // CXY and DY receipts look up the vendor's previous lot. The query itself only matches
            // CXY receipts from the last 30 days, excluding this receipt.
            if (new List<string>() { "CXY", "DY" }.Contains(receipt.RECEIPT_TYPE_SC))
            {
                // Midnight 30 days back, passed as text to the SQL parameter.
                var d = DateTime.Now.Date.AddDays(-30).ToString("yyyy-MM-dd HH:mm:ss");
                var partner = _repo.Get<receipt_trade_partner>(q => q.RECEIPT_ID == receiptId, false)?.VENDOR_ID;
                // Without a vendor, all three PRE_LOT fields stay null.
                if(!string.IsNullOrWhiteSpace(partner))
                {
                    var preLot = _repo.SqlQuery<receipt_detail_history>(@"SELECT a.*,e.R_UDF1 as RDH_UDF10 FROM RECEIPT_DETAIL_HISTORY as a JOIN RECEIPT_TRADE_PARTNER as b ON a.RECEIPT_ID = b.RECEIPT_ID
                                          JOIN RECEIPT_UDF as e ON a.RECEIPT_ID = e.RECEIPT_ID
                                          JOIN RECEIPT as f ON f.RECEIPT_ID = a.RECEIPT_ID
                                          WHERE a.CREATED_DATE > @d AND f.RECEIPT_TYPE_SC = 'CXY' AND a.RECEIPT_ID != @receiptId AND b.VENDOR_ID = @partner ORDER BY a.RECEIPT_DATE DESC LIMIT 1", new { d, receiptId, partner }).FirstOrDefault();
                    if(preLot != null)
                    {
                        // The receipt's R_UDF1 (aliased as RDH_UDF10) is used as the lot number
                        // when set. Otherwise the receipt id is used.
                        lastLot = string.IsNullOrWhiteSpace(preLot.RDH_UDF10) ? preLot.RECEIPT_ID : preLot.RDH_UDF10;
                        lastLotSku = preLot.SKU_NAME;
                        lastLotUom = preLot.UOM_ID;
                    }
                    else
                    {
                        // With no earlier lot found, this receipt's own id becomes the previous
                        // lot number.
                        lastLot = _detail.RECEIPT_ID;
                    }
                }
                
            }
            
            return new ProductReceivingDTO()
            {
                SHELF_LIFE_DAYS = sku_rule?.SHELF_LIFE_DAYS,
                PRODUCE_DATE = produceDate,
                EXPIRE_DATE = expiredDate,
                EA_UOM_ID = eaPack?.UOM_ID,
                PACK_QTY = cs?.PACK_QTY ?? 0,
                LOC = notSuggectLoc ? null : suggectLocResponse != null ? suggectLocResponse.LocIds.FirstOrDefault() : suggectLoc,
                RECEIPT_ID = receiptId,
                PRE_LOT_NO = lastLot,
                PRE_LOT_SKU_NAME = lastLotSku,
                PRE_LOT_UOM = lastLotUom
            };
        }

        public object GetPreLotData(string preLotNO)
        {
            var d = DateTime.Now.Date.AddDays(-30).ToString("yyyy-MM-dd HH:mm:ss");
            var x = _repo.SqlQuery<receipt_detail_history>(@"SELECT a.*,e.R_UDF1 as RDH_UDF10 FROM RECEIPT_DETAIL_HISTORY as a JOIN RECEIPT_TRADE_PARTNER as b ON a.RECEIPT_ID = b.RECEIPT_ID
                                          JOIN RECEIPT_UDF as e ON a.RECEIPT_ID = e.RECEIPT_ID
                                          JOIN RECEIPT as f ON f.RECEIPT_ID = a.RECEIPT_ID
                                          WHERE a.CREATED_DATE > @d AND f.RECEIPT_TYPE_SC = 'CXY' AND (e.R_UDF1 = @preLotNO OR f.RECEIPT_ID = @preLotNO) ORDER BY a.RECEIPT_DATE DESC LIMIT 1", new { d, preLotNO }).FirstOrDefault();
            if (x != null)
            {
                // Same lot-number rule as in GetSkuReceivingData.
                return new { PRE_LOT_NO = string.IsNullOrWhiteSpace(x.RDH_UDF10) ? x.RECEIPT_ID : x.RDH_UDF10, PRE_SKU_NAME = x.SKU_NAME };
            }
            else
            {
                // When no match is found, the input is echoed back with an empty SKU name.
                return new { PRE_LOT_NO = preLotNO, PRE_SKU_NAME = string.Empty };
            }
        }

        private SuggectLocResponseDTO GetSuggestLocs(v_receipt_detail receiptDetail, SuggestLocOptions options, int priorityPassage = 0)
        {
            var handlerSvc = Unity.Resolve<IReceiptService>();
            var attributeDto = new LotAttributeDTO();
            var cache = Unity.Resolve<CacheReceiptRelatedData>();
            // The receipt cache must be registered before CalcSuggestLocIds so that GetPartner
            // below can read from it.
            cache.Register(receiptDetail.RECEIPT_ID, null);
            attributeDto.Extend(receiptDetail);
            return handlerSvc.CalcSuggestLocIds(new SuggestLocRequestDTO
            {
                OwnerId = receiptDetail.OWNER_ID,
                SkuId = receiptDetail.SKU_ID,
                LpnId = CommonMethod.GenerateGUID(),
                CaseId = receiptDetail.CASE_ID,
                Lot = attributeDto,
                PackId = receiptDetail.PACK_ID,
                Qty = CommonMethod.GetDecReduce(receiptDetail.EXPECTED_QTY, receiptDetail.RECEIVED_QTY),
                ReceiptId = receiptDetail.RECEIPT_ID,
                PriorityPassage = priorityPassage,
                putawaySuggestLocFilter = options.putawaySuggestLocFilter,
                CustomerId = cache.GetPartner()?.CUSTOMER_ID,
            }, options);
        }

        /// <summary>
        /// 检查货位是否可以收货
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="loc"></param>
        public bool CheckLocIsAllowReceiving(string receiptId, string loc, out string errorMsg)
        {
            var validation = Unity.Resolve<ReceivingValidation>();
            validation.Init(receiptId, loc);
            var result = validation.Validation();
            errorMsg = validation.GetErrorMsg();
            return result;
        }


#if CANNOT_COMPILE // never called; DRADERAReceivingGenerateDataProcess.Init is written nowhere in the tree
        /// <summary>
        /// 收货
        /// </summary>
        /// <param name="data"></param>
        public List<ReceiptDetailHistoryEditDTO> Reveiving(ProductReceivingDTO data)
        {
            var appSvc = Unity.Resolve<ReceiptReceivingAppService>();

            //使用自定义的收货处理
            var process = Unity.Resolve<DRADERAReceivingGenerateDataProcess>();
            process.Init(data);
            // Half-barrel and previous-lot handling run on the process before it is handed to the
            // receiving service, which then uses the adjusted data.
            process.CheckHalfBarrelReceiving(); //单据头插入半桶补货推荐货位UDF5信息，收货动态另外单独处理

            //检查前置批次号
            process.UpdatePreLotNO();

            appSvc.SetGenerateProcess(process);

            var origin = appSvc.GetReceivingProcessor();
            appSvc.SetReceivingProcessor(origin);

            appSvc.ManualReceiving(process.Order.RECEIPT_ID, process.SkuId);
            // Datas holds the history rows the process produced during ManualReceiving.
            return process.Datas;
        }
#endif

        public void InvAdjAuditPreCheck(string invAdjId, string loc)
        {
            // With SYS-10009 off, adjustments are never blocked here.
            if (!CacheSysSetting.IsSettingSwitchOn(Unity, "SYS-10009"))
            {
                return;
            }
            var svc = Unity.Resolve<InvAdjService>();
            svc.Init(invAdjId);
            svc.CheckExist();
            svc.CheckHasDetail();
            if (svc.Details.Any(x => x.LOC.Equals(loc, StringComparison.OrdinalIgnoreCase)))
            {
                var status = new List<int>() { OrderStatus.Closed, OrderStatus.Cancelled };
                // The query is not narrowed by location or SKU, so any shipping order that is
                // neither closed nor cancelled blocks the adjustment.
                if (_repo.GetQueryableByQuery<shipping_order>(x => !status.Contains(x.ORDER_STATUS_SC), true).Any())
                    throw new BusinessException(C.R("存在未关闭的出库订单，不允许调整PCN库存"));
            }
        }

        /// <summary>
        /// 创建转库出库明细（波次分配优化过）
        /// </summary>
        /// <param name="shippingOrderId"></param>
        public void CreateShippingTransferOrderDetails(string shippingOrderId)
        {
            using var _lockManager = QuantumLockManagerProxy.GetQuantumLockManager("创建转库出库明细");
            _lockManager.SetWhId(CommonMethod.GetWhGid(Unity));
            _lockManager.Lock();
            // Commits made by the services below are deferred, so detail creation, allocation, UDF
            // update and location hold land in the single commit at the end.
            UnitOfWorkWrap.ProhibitCommit();

            Unity.Resolve<CacheShippingOrderRelatedData>().Register(shippingOrderId);

            var svc = Unity.Resolve<ShippingOrderService>();
            var locSvc = Unity.Resolve<ILocationService>();
            var allocSvc = Unity.Resolve<AllocationProcessor>();
            var dataBuilder = Unity.Resolve<GenerateShippingAllocateDetailAndPreProcess>();
            var dtoBuilder = Unity.Resolve<GenerateShippingOrderDetailDTOProcess>();

            dataBuilder.Exceute();
            var spds = dataBuilder.GetProcessData();
            // This throws before any detail is created when nothing can be allocated.
            CheckHasSPDs(shippingOrderId, spds);
            var dtos = dtoBuilder.ToDetailDTOs(spds);
            svc.CreateOrderDetailsNew(dtos);
            // Line ids are copied back to the pick data after the details exist and before
            // allocation consumes it.
            dtoBuilder.SetSPDLineId();

            var options = allocSvc.InitOptions();
            options.IsRecordAlreadyAllocateInvs = false;
            options.IsDealWhloleDetail = true;// 转库取整件
            allocSvc.Prepare(options);
            allocSvc.SetProcessData(spds);
            allocSvc.Exceute(shippingOrderId);

            var udf = dataBuilder.BuildUdf();
            if (udf != null) svc.UpdateUdf(udf);
            // Source locations are held only after allocation has run.
            locSvc.Hold(dataBuilder.HoldLocIds);
            AppServiceCommon.Commit(this);
        }


        /// <summary>
        /// 检查是否有拣货数据
        /// </summary>
        /// <param name="spds"></param>
        private void CheckHasSPDs(string shippingOrderId, List<ShippingPickDetailQueryDTO> spds)
        {
            if (spds.Count == 0)
            {
                //没有可分配的数据
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有可分配库存"), C.R("SHIPPING_ORDER_ID"), shippingOrderId));
            }
        }

        /// <summary>
        /// 盘点默认库位批量修改可发货
        /// </summary>
        public void InventoryLocLabelProcess(string fromLoc, string toLoc)
        {
            using var _lockManager = QuantumLockManagerProxy.GetQuantumLockManager("LocLabelProcess");
            var list = new List<string> { fromLoc, toLoc };
            // Distinct means that when fromLoc equals toLoc the location is locked only once.
            var locs = list.Distinct().ToList();
            _lockManager.SetWhId(CommonMethod.GetWhGid(Unity));
            foreach (var loc in locs)
            {
                _lockManager.Init(loc, lockCondition: QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                _lockManager.Lock();
            }
            var svc = Unity.Resolve<LocLabelProcessService>();
            svc.SetLocs(locs);
            svc.Register(fromLoc);
            // Clearing runs before labelling, so when both locations are the same the location
            // ends up labelled "可出库".
            svc.ClearLocUdf();
            svc.Register(toLoc);
            svc.ModificationLocUdf("可出库");
            AppServiceCommon.Commit(this);
        }

        /// <summary>
        /// 上架货位按订单上架时直接改可发货
        /// </summary>
        /// <param name="putawayLoc"></param>
        public void PutawayLocLabelProcess(string putawayLoc)
        {
            using var _lockManager = QuantumLockManagerProxy.GetQuantumLockManager("LocLabelProcess", putawayLoc);
            _lockManager.SetWhId(CommonMethod.GetWhGid(Unity));
            _lockManager.Lock();
            var svc = Unity.Resolve<LocLabelProcessService>();
            svc.SetLocs(new List<string> { putawayLoc });
            svc.Register(putawayLoc);
            svc.ModificationLocUdf("可出库");
            AppServiceCommon.Commit(this);
        }
#if CANNOT_COMPILE // never called; WavePickService.SplitPickAndCreateMoveOneKeyConfirm and BuildResult are written nowhere in the tree
        /// <summary>
        /// 波次分配（自定义）XFL不釆用批量接口
        /// </summary>
        /// <param name="WavePickDto"></param>
        public CustomizedWavePickResult WavePickAndCreateInvMoveOneKeyConfirm(WavePickDTO WavePickDto)
        {
            using var _lockManager = QuantumLockManagerProxy.GetQuantumLockManager("WavePickAndCreateInvMoveOneKeyConfirm");
            _lockManager.SetWhId(CommonMethod.GetWhGid(Unity));
            // The lock is scoped to this wave and SKU, and up to three attempts are made to take
            // it.
            _lockManager.Init(WavePickDto.WaveId, skuId: WavePickDto.SkuId, lockCondition: QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
            _lockManager.Lock();
            UnitOfWorkWrap.ProhibitCommit();

            var wpProcessor = Unity.Resolve<WavePickService>();
            wpProcessor.SetParam(WavePickDto);

            var pickAppSvc = Unity.Resolve<PickAppService>();
            var datas = wpProcessor.GetProcessData();

            // The split-and-move step runs as an extra step inside ManualPick on the picked rows.
            pickAppSvc.SetAdditionalProcess(new List<Action<List<shipping_pick_detail>>>() { wpProcessor.SplitPickAndCreateMoveOneKeyConfirm });
            pickAppSvc.ManualPick(datas);

            return wpProcessor.BuildResult();
        }
#endif

#if CANNOT_COMPILE // never called; DraderaWaveAllocateProcessor (an empty placeholder) has no SetDataProcessor/Exceute anywhere in the tree
        /// <summary>
        /// 创建波次分配（自定义）
        /// </summary>
        /// <param name="waveId"></param>
        public void WaveAllocate(string waveId)
        {
            var processor = Unity.Resolve<DraderaWaveAllocateProcessor>();
            //默认先不提交事务，直接等分配完成，更新临时表，执行插入shipping_pick_detail再提交事务
            var svc = Unity.Resolve<OutboundCommonMethod>();
            UnitOfWorkWrap.ProhibitCommit();
            try
            {
                using var _lockManager = QuantumLockManagerProxy.GetQuantumLockManager("WaveAllocate");
                // The lock expires after 600000 ms, which is 10 minutes.
                _lockManager.SetExpireTime(60 * 1000 * 10);
                _lockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                _lockManager.Lock();

                var prepareDataProcess = Unity.Resolve<WaveAllocatePrepareDataProcess>();
                processor.SetDataProcessor(prepareDataProcess);
                processor.Exceute(waveId);

                svc.ShippingOrderOperationNew(waveId: waveId,
                    originLocation: string.Empty,
                    operationKey: "WaveController_000026",
                    remark: string.Empty,
                    userNameKey: "OutboundInfoService_000484",
                    unity: Unity,
                    uk: null,
                    orderId: null,
                    operations: null,
                    operationRemark: "WAVE",
                    unitOfWorkWrap: UnitOfWorkWrap);

                // The wave status update and the event send run through the commit callback, after
                // allocation and operation logging.
                AppServiceCommon.Commit(this, () =>
                {
                    UpdateWaveStatus(waveId);

                    //此操作能马上投递事件
                    TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity), taskUnity =>
                    {
                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                    });
                });
            }
            catch (Exception ex)
            {
                // The wave id is logged and the exception is rethrown.
                LogExExt.LogFullException($"{waveId}执行波次分配失败:", ex);
                throw;
            }
        }
#endif
        private void UpdateWaveStatus(string waveId)
        {
            try
            {
                Unity.Resolve<OutboundCommonMethod>().UpdateWaveStatus("", waveId, CommonMethod.GetWh(Unity));
            }
            catch (Exception ex)
            {
                // Status update failures are only logged here and not rethrown.
                LogExExt.LogFullException("执行波次分配更新波次单失败:", ex);
            }
        }

        /// <summary>
        /// 获取出库详情历史记录数据
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        public ShippingToTmsDTO GetShippingDetailHistoryDatas(string orderId)
        {
            var repo = Unity.Resolve<CrudRepositoryBase>();
            var historyDetails = repo.GetByQueryAsync<shipping_detail_history>(q => q.SHIPPING_ORDER_ID == orderId, true).Result;
            // With no history rows an empty DTO is returned, before partner and order are read.
            if (historyDetails == null || !historyDetails.Any())
            {
                return new ShippingToTmsDTO();
            }
            var partner = repo.GetAsync<shipping_trade_partner>(q => q.SHIPPING_ORDER_ID == orderId, true).Result;
            var shippingOrder = repo.GetAsync<shipping_order>(q => q.SHIPPING_ORDER_ID == orderId, true).Result;
            List<CustomerLocationQueryDTO> outboundLocationInfo = new List<CustomerLocationQueryDTO>();
            if (partner != null)
            {
                outboundLocationInfo = BaseInfoServiceProxy.GetInstance().GetCustomerLocationsById(new List<string>() { partner.CUSTOMER_ID });
            }
            var whConfigQueryDTO = CommonMethod.GetWh(Unity);
            var dtos = WmsAutoMapper.Mapper.Map<List<shipping_detail_history>, List<ShippingDetailHistoryQueryDTO>>(historyDetails);
            var skuSvc = Unity.Resolve<ISkuPackService>();
            var packIds = dtos.Select(x => x.PACK_ID).Distinct().ToList();
            skuSvc.Register(packIds);
            foreach (var dto in dtos)
            {
                skuSvc.Init(dto.PACK_ID);
                // SHIPPED_QTY is converted to cases and rounded up. Example: 25 shipped with
                // PACK_QTY 12 gives 3.
                dto.SHIPPED_QTY = Math.Ceiling(Convert.ToDecimal(dto.SHIPPED_QTY / (skuSvc.CasePack?.PACK_QTY ?? 1)));
            }
            return new ShippingToTmsDTO()
            {
                ORDER_TYPE_SC = shippingOrder.ORDER_TYPE_SC,
                CUSTOMER_ID = partner?.CUSTOMER_ID,
                SHIPPING_DATAS = dtos,
                WH_LOCATION_ID = whConfigQueryDTO.LOCATION_ID,
                CUSTOMER_LOCATION_ID = outboundLocationInfo?.FirstOrDefault()?.LocationID
            };
        }

        #region 用于Quartz作业数据计算

        /// <summary>
        /// 拆分BOM（与WMS拆分BOM处理方式保持一致，包成一个PPs，然后统一建档）
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="lineId"></param>
        public void DisassemblyBom(string shippingOrderId, decimal lineId)
        {
            var shippingSvc = Unity.Resolve<ShippingService>();
            var disassemblyProcess = Unity.Resolve<DisassemblyBomAdditionalProcess>();
            shippingSvc.SetAdditionalProcess(disassemblyProcess);
            shippingSvc.DisassemblyBom(shippingOrderId, new List<decimal>() { lineId });
        }

        /// <summary>
        /// 检查能否执行转库确认
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="Loc"></param>
        public void InvTransferConfirmPreCheck(string transferId, string Loc)
        {
            var cache = Unity.Resolve<CacheInvTransferRelatedData>();
            //加载有库存转移单数据
            cache.Fill(new List<string>() { transferId }, null, null, new List<inv_transfer_detail>(),predicate:x => x.FROM_LOC == Loc && x.TRANSFER_STATUS_SC == InvTransferStatus.Allocated);
            cache.Register(transferId);
            if (!StringHelper.IsEmpty(cache.GetDetails()))
            {
                var skuIds = cache.GetDetails().Select(x => x.SKU_ID).Distinct().ToList();
                // These are orders that still hold allocated quantity at Loc for the same SKUs as
                // the transfer.
                var shippingOrderIds = _repo.GetQueryableByQuery<shipping_pick_detail>(x => x.LOC == Loc && skuIds.Contains(x.SKU_ID) && x.ALLOCATED_QTY > (decimal)0, false).Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
                if (!StringHelper.IsEmpty(shippingOrderIds))
                {
                    LogEx.LogInfo($"出库单[{shippingOrderIds.Plain()}]");
                    var status = new List<int>() { OrderStatus.Closed, OrderStatus.Cancelled };
                    // A block happens only if one of those orders is neither closed nor cancelled.
                    if (_repo.GetQueryableByQuery<shipping_order>(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID) && !status.Contains(x.ORDER_STATUS_SC), true).Any())
                        throw new BusinessException(C.R("存在未关闭的出库订单，不允许转移PCN库存"));
                }
            }
        }


        /// <summary>
        /// 自动重算订单数
        /// </summary>
        /// <param name="id"></param>
        public void RepeatMathOrderQtyByLoss(string id)
        {
            var cache = Unity.Resolve<CacheShippingOrderRelatedData>();
            var cachedOwnerInfo = Unity.Resolve<CacheOwnerInfo>();
            var skuSvc = Unity.Resolve<ISkuPackService>();
            cache.Register(id);
            // Only orders still in New status are recalculated.
            if (cache.GetOrder().ORDER_STATUS_SC != CommonStatus.New) return;
            //批次12防止一张单执行2次
            if (cache.GetUdf().SO_UDF9 == "Y") return;

            var details = cache.GetDetails();
            var groupDetails = details.GroupBy(x => x.SKU_ID);
            cachedOwnerInfo.AddSkuUdfs(cache.GetOrder().SKU_OWNER_ID, groupDetails.Select(s => s.Key).ToArray());
            skuSvc.Register(details.Select(x => x.PACK_ID).Distinct().ToList());
            foreach (var gd in groupDetails)
            {
                skuSvc.Init(gd.First().PACK_ID);
                // A case level with PACK_QTY 0 is rejected before it is used as a divisor.
                if (skuSvc.CasePack?.PACK_QTY == 0) throw new BusinessException($"{C.R("PACK_ID")}[{gd.First().PACK_ID}]{C.R("NO_CASE_LEVEL_PACK")}");
                // SKU_UDF1 must parse as a positive number, since it is the loss multiplier.
                if (!decimal.TryParse((cachedOwnerInfo.GetSkuUdf(cache.GetOrder().SKU_OWNER_ID, gd.Key).SKU_UDF1), out var skuUdf1) || skuUdf1 <= 0) throw new BusinessException($"{C.R("SKU_UDF1")}[{cachedOwnerInfo.GetSkuUdf(cache.GetOrder().SKU_OWNER_ID, gd.Key).SKU_UDF1}]{$"{C.R("BaseInfoService_000015")}{C.R("NUMBER_VALUE")}"}");
                var sumQty = gd.Sum(s => s.ORDER_QTY) / skuSvc.CasePack.PACK_QTY;
                // Round up to whole cases, add one case and multiply by SKU_UDF1. Example:
                // ORDER_QTY 100 across the group, PACK_QTY 12, SKU_UDF1 2: Ceiling(8.33) = 9, (9 +
                // 1) * 2 = 20, so 20 is added.
                var afterQty = (Math.Ceiling(sumQty.Value) + 1) * skuUdf1;
                // The whole increase goes onto the last detail of the SKU group. The other lines
                // keep their quantities.
                gd.Last().ORDER_QTY += afterQty;

            }
            cache.GetOrder().TOTAL_ORDER_QTY = details.Sum(x => x.ORDER_QTY);
            // SO_UDF9 is set in the same commit as the new quantities, so the check above turns
            // any later run on this order into a no-op.
            cache.GetUdf().SO_UDF9 = "Y";
            UnitOfWorkWrap.Commit();
        }


        #endregion

        /// <summary>
        /// 出库库位检查，库位扫描小于29拉黑，大于29正常
        /// </summary>
        public void LocCheckShipping(List<string> locTypes, int invLpnCheckQty, List<string> locs)
        {
            // Zero or negative means the default of 29 LPNs is used.
            if (invLpnCheckQty <= 0)
            {
                //默认29箱
                invLpnCheckQty = 29;
            }

            var querLocs = _repo.GetQueryableByQuery<location>(q => locTypes.Contains(q.LOC_CATEGORY_SC), true);

            // An empty locs list checks every location of the given categories.
            if (!StringHelper.IsEmpty(locs))
            {
                querLocs = querLocs.Where(w => locs.Contains(w.LOC));
            }

            var locations = querLocs.ToList();
            // When no location matches, nothing is updated or committed.
            if (StringHelper.IsEmpty(locations))
            {
                LogEx.LogInfo("没有找到符合条件的货位");
                return;
            }

            var results = _repo.SqlQuery<LocationCheckShippingDTO>(
                $"SELECT LOC,COUNT(DISTINCT LPN_ID) AS LPN_COUNT " +
                $" FROM inv_lot_loc_lpn_case WHERE INV_QTY > 0 AND LOC IN ('{string.Join("','", locations.Select(s => EscapeSqlValue(s.LOC)).ToArray())}') GROUP BY LOC",
                null);

            var locsHasInventory = results.Select(s => s.LOC).ToList();

            // A location with no positive inventory left loses its LOCATION_UDF1 label, whatever
            // the label was.
            var invLocs = locations.Where(w => !locsHasInventory.Contains(w.LOC) && !string.IsNullOrWhiteSpace(w.LOCATION_UDF1)).Select(s => s.LOC).ToList();
            if (!StringHelper.IsEmpty(invLocs))
            {
                UnitOfWorkWrap.ExecuteBeforeSqlRaw($"UPDATE LOCATION SET LOCATION_UDF1 = null WHERE LOC IN ('{string.Join("','", invLocs.Select(EscapeSqlValue).ToArray())}')");
            }

            // Only a location with at least invLpnCheckQty distinct LPNs gets the shippable label.
            // Example with 29: 30 LPNs are labelled, 10 LPNs stay unchanged and 0 LPNs are cleared
            // above. Locations with stock below the threshold are never written.
            var canShippingLocs = results.Where(w => w.LPN_COUNT >= invLpnCheckQty).Select(s => s.LOC).ToList();
            // Locations that already carry the label are dropped, so no row is rewritten with the
            // same value.
            canShippingLocs = locations.Where(w => canShippingLocs.Contains(w.LOC) && w.LOCATION_UDF1 != "可出库").Select(s => s.LOC).ToList();

            if (!StringHelper.IsEmpty(canShippingLocs))
            {
                UnitOfWorkWrap.ExecuteBeforeSqlRaw($"UPDATE LOCATION SET LOCATION_UDF1 = '可出库' WHERE LOC IN ('{string.Join("','", canShippingLocs.Select(EscapeSqlValue).ToArray())}')");
            }
            // Both staged UPDATEs are applied in this single commit.
            UnitOfWorkWrap.Commit();
        }

        /// <summary>
        /// Doubles backslashes and single quotes so a location code can sit inside a quoted MySQL
        /// literal. A null value gives null.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }

    }
}
