/*
 * Runs LPN-level warehouse operations for one custom project: production and non-production
 * receiving, putaway confirmation, single and batch moves, and picking, plus read-only lookups for
 * receipt history, shipping orders, pick guidance and location contents. Each write operation
 * follows the same order: resolve an application service, resolve a generate process and an
 * additional process, call Init on both with the same DTO list, attach them to the service, and
 * then call the service's entry method. Receiving and moves lock every LPN through a lock proxy
 * before any work starts. All queries share the single repository resolved in the constructor.
 */
using SCM.WMS7.Service.CustomsDeclaration.DRADERA.Outbound.WavePick;
using FunctionStatusProxyService;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.TELTETEC;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.CustomsDeclaration.TELTETEC;
using SCM.WMS7.Service.CustomsDeclaration.TELTETEC.InvMove;
using SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Pick;
using SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Putaway;
using SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Receipt;
using SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Receipt.AdditionProcessor;
using SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Receipt.GenerateProcessor;
using SCM.WMS7.Service.Inv;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 定制项目服务
    /// </summary>
    public class TELTETECService : AppServiceBase
    {
        /// <summary>
        /// Resolved once from the container in the constructor; every query method in this class
        /// reads through it.
        /// </summary>
        private CrudRepositoryBase _repo;
        public TELTETECService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            _repo = Unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// 异常生产入库
        /// </summary>
        /// <param name="datas"></param>
        public void ProduceReceiving(List<ErpLabelDTO> datas)
        {
            using QuantumLockManagerProxy lockProxy = QuantumLockManagerProxy.GetQuantumLockManager($"TELTETEC-CancelPutaway-CancelReceiving");
            // The warehouse id is set on the proxy before any LPN is initialised or locked.
            lockProxy.SetWhId(Common.CommonMethod.GetWhGid(Unity));

            // Every incoming LPN is locked in turn. The proxy is a using declaration, so it is
            // disposed when the method returns or throws.
            foreach (var i in datas) { lockProxy.Init(i.LPN_ID); lockProxy.Lock(); }

            // ProhibitCommit runs before CancelPutaway, which itself calls Commit, but only when
            // its process reports true.
            UnitOfWorkWrap.ProhibitCommit();

            // Cancellation works on the full incoming list, before the filter below narrows it.
            CancelPutaway(datas);

            var query = Unity.Resolve<FilterErpLabelProcess>();
            query.Init(datas);
            // From here on, datas holds only the filtered labels, and all later processes see only
            // that list.
            datas = query.Filter();

            // If nothing survives the filter, no receipt is created, but any cancellation
            // committed above is not undone here.
            if (datas.IsEmpty()) throw new BusinessException("没有符合条件的数据");

            // Builds one receipt key per distinct LOT_ATTR18 and FROM_STORAGE_LOCATION pair. For
            // example, labels (L1,S1), (L1,S1) and (L1,S2) give two keys.
            var receiptIds = datas.Select(x => CommonMethod.GenerateUniqueKey(x.LOT_ATTR18, x.FROM_STORAGE_LOCATION)).Distinct().ToList();

            //创建入库任务
            var appService = Unity.Resolve<ReceiptReceivingAppService>();

            // Sets more flags than NonProduceReceiving, which only sets IsIgnoreStatusCheck.
            var options = new ReceiptOptions()
            {
                IsIgnoreStatusCheck = true,
                TrackDetail = true,
                IsSyncCreateQcOrPutaway = true
            };
            // This one cache instance is handed both to the generate process and to
            // CreateReceiptOneKeyReceiving, so both work against the same related data.
            var cacheReceiptRelatedData = Unity.Resolve<CacheReceiptRelatedData>();


            var process = Unity.Resolve<GenerateProduceReceiptProcess>();
            process.Init(datas);
            process.SetRelatedData(cacheReceiptRelatedData);

            var additionalProcess = Unity.Resolve<AdditionalLpnReceivingProcess>();
            additionalProcess.Init(datas);

            appService.SetGenerateReceiptProcess(process);
            appService.SetAdditionalProcess(additionalProcess);
            appService.SetCachePutawayDetailSuggestLocProcess(Unity.Resolve<CachePutawayDetailSuggestLocProcess>());
            // A single call both creates the receipts for the keys and receives them.
            appService.CreateReceiptOneKeyReceiving(receiptIds, cacheReceiptRelatedData, options);
        }

        /// <summary>
        /// 撤销上架任务
        /// </summary>
        /// <param name="datas"></param>
        private void CancelPutaway(List<ErpLabelDTO> datas)
        {
            // Exceute's result decides the commit. When it returns false, nothing is committed
            // here and the caller goes on.
            var process = Unity.Resolve<CancelPutawayProcess>();
            process.Init(datas);
            if (process.Exceute())
            {
                this.Commit();
            }
        }

        /// <summary>
        /// 非生产入库
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="datas"></param>
        public void NonProduceReceiving(string receiptId, List<ErpLabelDTO> datas)
        {
            //创建入库任务
            var appService = Unity.Resolve<ReceiptReceivingAppService>();

            // Takes an existing receiptId, is attached through SetGenerateProcess rather than
            // SetGenerateReceiptProcess, and the flow ends in Receiving on that receipt instead of
            // creating one. No LPN lock is taken here.
            var process = Unity.Resolve<GenerateNonProduceReceiptDetailHistoryProcess>();
            process.Init(datas, receiptId);

            var additionalProcess = Unity.Resolve<AdditionalLpnReceivingProcess>();
            additionalProcess.Init(datas);

            appService.SetGenerateProcess(process);
            appService.SetAdditionalProcess(additionalProcess);
            appService.SetCachePutawayDetailSuggestLocProcess(Unity.Resolve<CachePutawayDetailSuggestLocProcess>());
            appService.Receiving(receiptId: receiptId, options: new ReceiptOptions()
            {
                IsIgnoreStatusCheck = true
            });
        }

        /// <summary>
        /// 获取入库历史单头信息
        /// </summary>
        /// <param name="Search"></param>
        public List<ReceiptHistoryResponseDTO> GetReceiptHistoryInfo(SearchParameters Search)
        {
            var res = new List<ReceiptHistoryResponseDTO>();

            //查询入库单明细
            var details = _repo.GetByPage<receipt_detail>(Search).ToList();

            // An empty page returns an empty list without touching history.
            if (details.IsEmpty()) return res;

            //查询入库任务明细历史表
            var str_id = details.First().RECEIPT_ID;
            // History rows are matched by the first detail's RECEIPT_ID together with every
            // LINE_ID on the page.
            var line_id = details.Select(x => x.LINE_ID).ToList();

            var history_detail = _repo.GetByQuery<receipt_detail_history>(x => x.RECEIPT_ID == str_id
                && line_id.Contains(x.RECEIPT_LINE_ID), true, true).ToList();

            // When no history row matches, the result is empty even though page details exist.
            if (history_detail.IsEmpty()) return res;

            foreach (var detail in details)
            {
                var rh = new ReceiptHistoryResponseDTO();
                rh.Extend(detail);
                // Adds up the history RECEIVED_QTY for this line. Rows of 5 and 3 give 8, and a
                // line with no history rows gets 0.
                rh.RECEIVED_QTY = history_detail.Where(x => x.RECEIPT_LINE_ID == detail.LINE_ID).Sum(x => x.RECEIVED_QTY) ?? 0;
                res.Add(rh);
            }
            return res;
        }

        /// <summary>
        /// 上架确认
        /// </summary>
        /// <param name="LpnPutawayDTOs"></param>
        /// <returns></returns>
        public void LpnPutawayConfirm(List<LpnPutawayDTO> LpnPutawayDTOs)
        {
            var putawayAppService = Unity.Resolve<ReceiptPutawayAppService>();

            var process = Unity.Resolve<GenerateLpnPutawayTaskProcess>();
            process.Init(LpnPutawayDTOs);

            var additionalProcess = Unity.Resolve<AdditionalLpnPutawayTaskProcess>();
            additionalProcess.Init(LpnPutawayDTOs);

            putawayAppService.SetGenerateProcess(process);
            putawayAppService.SetAdditionalProcess(additionalProcess);

            // Both processes see every DTO, while PutawayConfirm gets each distinct RECEIPT_ID
            // once.
            var receipt_ids =LpnPutawayDTOs.Select(x=>x.RECEIPT_ID).Distinct().ToList();

            putawayAppService.PutawayConfirm(receipt_ids);

        }

        /// <summary>
        /// 上架确认
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="LpnPutawayDTOs"></param>
        public bool LpnPutawayConfirm(string receiptId, List<LpnPutawayDTO> LpnPutawayDTOs)
        {
            // Overwrites RECEIPT_ID on each caller-supplied DTO, so the list overload confirms
            // everything against this one receipt.
            LpnPutawayDTOs.ForEach(x => x.RECEIPT_ID = receiptId);
            LpnPutawayConfirm(LpnPutawayDTOs);
            // Returns true when no receipt with this id still has received quantity above putaway
            // quantity. Received 10 and put away 10 gives true; 10 and 6 gives false. An unknown
            // id also gives true.
            return _repo.GetQueryableByQuery<SCM.WMS7.Model.Models.receipt>(x => x.RECEIPT_ID == receiptId
            && x.TOTAL_RECEIVED_QTY > x.TOTAL_PUTAWAY_QTY).Any() == false;

        }

        /// <summary>
        /// lpn移位
        /// </summary>
        /// <param name="LpnMoveDTOs"></param>
        public void LpnMove(List<LpnMoveDTO> LpnMoveDTOs, InvMoveOptions? options)
        {
            using QuantumLockManagerProxy lockProxy = QuantumLockManagerProxy.GetQuantumLockManager($"TELTETEC-LpnMove");
            lockProxy.SetWhId(Common.CommonMethod.GetWhGid(Unity));

            // Each LPN is locked with the RetyThreeTimes condition. MultipleLpnMove uses the same
            // lock name, so the two methods contend on the same locks.
            foreach (var i in LpnMoveDTOs) { lockProxy.Init(i.LPN_ID, condition: QuantumLockManagerProxy.LockCondition.RetyThreeTimes); lockProxy.Lock(); }

            var appService = Unity.Resolve<InvMoveAppService>();
            var process = Unity.Resolve<GenerateInvMoveProcess>();
            var additionalProcess = Unity.Resolve<AdditionalLpnMoveProcess>();

            process.Init(LpnMoveDTOs);
            additionalProcess.Init(LpnMoveDTOs);

            appService.SetGenerateProcess(process);
            appService.SetAdditionalProcess(additionalProcess);
            appService.CreatInvMoveOneKeyConfirm(options: options);
        }

        /// <summary>
        /// 获取发运内拣货信息
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <returns></returns>
        public ShippingPickResponseDTO GetShippingPickInfo(string shippingOrderId, GoSkipSetting? skipSetting)
        {
            var res = new ShippingPickResponseDTO();

            var cache = Unity.Resolve<CacheShippingOrderRelatedData>();
            // The order must be registered on the cache before GetPicks is read.
            cache.Register(shippingOrderId);

            var picks = cache.GetPicks();

            var lpnIds = picks.Select(x => x.LPN_ID).ToList();
            var lpns = _repo.GetByIDs<lpn>(x => x.LPN_ID, lpnIds).ToList();

            //拣货库存 用lpn.pallet_position 用“-”符号分割 第一个位置倒序排列 然后第二个位置倒序排列
            List<ShippingPickInfo> pickInfos = new List<ShippingPickInfo>();

            var lpnPositionValidation = Unity.Resolve<LpnPositionValidation>();
            if (lpnPositionValidation.IsCheckLpnPosition)
            {
                // Sorts by the PALLET_POSITION segments split on '-': the first segment
                // descending, then the second, both compared as strings. "A-2", "B-1" and "B-3"
                // become B-3, B-1, A-2. Each position needs at least two non-empty segments, or
                // the indexer throws.
                pickInfos = lpns.OrderByDescending(x => x.PALLET_POSITION.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries)[0])
                     .ThenByDescending(x => x.PALLET_POSITION.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries)[1]).Select(x => new ShippingPickInfo()
                     {
                         LPN_ID = x.LPN_ID,
                         IsCompleted = picks.FirstOrDefault(y => y.LPN_ID == x.LPN_ID).ALLOCATED_QTY.Value == decimal.Zero
                     }).ToList();
            }
            else
            {
                // Without the position check, entries come from picks ordered by LOC. An LPN with
                // several picks then appears once per pick.
                pickInfos = picks.OrderBy(x => x.LOC).Select(x => new ShippingPickInfo()
                {
                    LPN_ID = x.LPN_ID,
                    IsCompleted = x.ALLOCATED_QTY.Value == decimal.Zero
                }).ToList();
            }


            var skipProcessor = new GoSkipProcessor<ShippingPickInfo>();
            var index = skipProcessor.CalcSkipIndex(pickInfos, skipSetting);

            // A negative index from the skip processor returns a response with neither detail nor
            // LPN filled.
            if (index < 0) return res;


            // Both lookups use the LPN chosen at the computed index and take the first match.
            var pick = picks.FirstOrDefault(x => x.LPN_ID == pickInfos[index].LPN_ID);
            var l = lpns.FirstOrDefault(x => x.LPN_ID == pickInfos[index].LPN_ID);

           
            res.ShippingPickDetail=WmsAutoMapper.Mapper.Map<shipping_pick_detail, ShippingPickDetailQueryDTO>(pick,new ShippingPickDetailQueryDTO());
            res.Lpn = WmsAutoMapper.Mapper.Map<lpn, LpnQueryDTO>(l, new LpnQueryDTO());

            return res;
        }

        /// <summary>
        /// lpn拣货
        /// </summary>
        /// <param name="LpnPickDTO"></param>
        /// <returns></returns>
        public bool LpnPick(LpnPickDTO LpnPickDTO)
        {
            // Wraps the single DTO in a list so it reuses the batch overload.
            LpnPick(new List<LpnPickDTO> { LpnPickDTO });

            //查询订单拣货数量
            return _repo.GetQueryableByQuery<shipping_order>(x => x.SHIPPING_ORDER_ID == LpnPickDTO.SHIPING_ORDER_ID
            && x.TOTAL_ALLOCATED_QTY > 0).Any() == false;

        }

        /// <summary>
        /// lpn 拣货
        /// </summary>
        /// <param name="datas"></param>
        public void LpnPick(List<LpnPickDTO> datas)
        {
            var appService = Unity.Resolve<PickAppService>();

            var process = Unity.Resolve<GenerateShippingPickDetailProcess>();
            var additionalProcess = Unity.Resolve<AdditionalLpnPickProcess>();

            process.Init(datas);
            additionalProcess.Init(datas);

            appService.SetGenerateProcess(process);
            appService.SetAdditionalProcess(additionalProcess);

            // ManualPick receives each distinct order id once. Its other two arguments are passed
            // as null.
            var shippingOrderIds = datas.Select(x => x.SHIPING_ORDER_ID).Distinct().ToList();

            appService.ManualPick(shippingOrderIds, null, null);
        }



        /// <summary>
        /// 扫描loc查询lpn
        /// </summary>
        /// <param name="loc"></param>
        /// <returns></returns>
        public LocInfoDTO SearchLocInfos(string loc)
        {

            // Only inventory rows at this location with positive available quantity are counted.
            var lpnInfos = _repo.GetQueryableByQuery<vinventory>(x => x.LOC == loc && x.AVAILABLE_QTY > 0)
                     .Select(x => new { x.LOC, x.LPN_ID, x.AVAILABLE_QTY }).ToList();

            if (lpnInfos.IsEmpty()) throw new BusinessException(C.R("货位未查询到可用库存"));

            var lpnIds = lpnInfos.Select(x => x.LPN_ID).ToList();

            var lpns = _repo.GetByIDs<lpn>(x => x.LPN_ID, lpnIds).ToList();

            // LPN_COUNT counts inventory rows, so an LPN with two rows at the location counts
            // twice. LOC_WEIGHT is the sum of available quantity over those rows.
            var res = new LocInfoDTO()
            {
                LOC = loc,
                LPN_COUNT = lpnIds.Count,
                LOC_WEIGHT = lpnInfos.Sum(x => x.AVAILABLE_QTY).Value,
                CORNERS = new List<CornersInfoDTO>()
            };

            // Corners are grouped by the first PALLET_POSITION segment. Positions "1-1", "1-2" and
            // "2-1" give corner "1" with LAYER_COUNT 2 and corner "2" with 1. CORNER_WEIGHT sums
            // the available quantity of that corner's LPNs.
            foreach (var corner in lpns.GroupBy(x => x.PALLET_POSITION.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries)[0]))
            {
                var lids = corner.Select(x => x.LPN_ID).ToList();
                res.CORNERS.Add(new CornersInfoDTO()
                {
                    CORNER = corner.Key,
                    LAYER_COUNT = corner.Count(),
                    CORNER_WEIGHT = lpnInfos.Where(x => lids.Contains(x.LPN_ID)).Sum(x => x.AVAILABLE_QTY).Value,
                });
            }

            return res;

        }

        /// <summary>
        /// lpn批量移位
        /// </summary>
        /// <param name="LpnMoveDTOs"></param>
        /// <param name="options"></param>
        public void MultipleLpnMove(List<LpnMoveDTO> LpnMoveDTOs, InvMoveOptions? options)
        {
            using QuantumLockManagerProxy lockProxy = QuantumLockManagerProxy.GetQuantumLockManager($"TELTETEC-LpnMove");
            lockProxy.SetWhId(Common.CommonMethod.GetWhGid(Unity));

            foreach (var i in LpnMoveDTOs) { lockProxy.Init(i.LPN_ID, condition: QuantumLockManagerProxy.LockCondition.RetyThreeTimes); lockProxy.Lock(); }

            var appService = Unity.Resolve<InvMoveAppService>();
            // Uses the multiple-move generate process, but shares the lock name, additional
            // process and confirm call with LpnMove.
            var process = Unity.Resolve<GenerateMultipleInvMoveProcess>();
            var additionalProcess = Unity.Resolve<AdditionalLpnMoveProcess>();

            process.Init(LpnMoveDTOs);
            additionalProcess.Init(LpnMoveDTOs);

            // GetInvs is read only after process.Init has run on the same DTOs, and it is passed
            // to the additional process before either process is attached.
            additionalProcess.SetInvs(process.GetInvs());

            appService.SetGenerateProcess(process);
            appService.SetAdditionalProcess(additionalProcess);
            appService.CreatInvMoveOneKeyConfirm(options: options);
        }

        /// <summary>
        /// 强制上架
        /// </summary>
        public void AutoPutaway(string receiptId, List<string> lpnIds)
        {
            // Putaway details are selected by LPN alone. receiptId is used only when the tasks are
            // created below.
            var details = _repo.GetByQuery<putaway_detail>(x => lpnIds.Contains(x.LPN_ID), true, false);

            var suggestProcess = Unity.Resolve<CachePutawayDetailSuggestLocProcess>();
            // The suggestion process receives this service's work context before it is handed to
            // InboundInfoService.
            suggestProcess.SetUnity(Unity);

            var inboundInfoService = Unity.Resolve<InboundInfoService>();
            inboundInfoService.SetPutawayDetailSuggestLocProcess(suggestProcess);
            inboundInfoService.CreateTasks(Unity, receiptId, details);
        }
        /// <summary>
        /// 获取发运单查询数据
        /// </summary>
        /// <param name="search"></param>
        /// <param name="mercyType"></param>
        /// <param name="isCheckPriority"></param>
        /// <param name="sqlWhere"></param>
        /// <returns></returns>
        public List<ShippingOrderExtendQueryDTO> GetShippingOrderQueryList(SearchParameters search, string? mercyType = null, bool isCheckPriority = false, string? sqlWhere = null)
        {
            var res = new List<ShippingOrderExtendQueryDTO>();
            var result = _repo.GetByPage<v_shipping_list>(search).ToList();

            if (result.IsNotEmpty())
            {
                var shippingOrderIds = result.Select(x => x.SHIPPING_ORDER_ID).ToList();

                // Only the order id and LPN of pick details with picked quantity above zero are
                // loaded, for the page's orders only.
                var pickDetails = _repo.GetQueryableByQuery<shipping_pick_detail>(x => x.PICKED_QTY > 0 && shippingOrderIds.Contains(x.SHIPPING_ORDER_ID))
                    .Select(x => new { x.SHIPPING_ORDER_ID, x.LPN_ID }).ToList();

                // Shipping history rows with shipped quantity above zero are loaded the same way,
                // to count shipped LPNs.
                var historyPickDetails = _repo.GetQueryableByQuery<shipping_detail_history>(x => x.SHIPPED_QTY > 0 && shippingOrderIds.Contains(x.SHIPPING_ORDER_ID))
                    .Select(x => new { x.SHIPPING_ORDER_ID, x.LPN_ID }).ToList();


                foreach (var item in result)
                {

                    var dto = new ShippingOrderExtendQueryDTO();
                    dto.Extend(item, "", false);

                    dto = dto.ToConvertValue<ShippingOrderExtendQueryDTO>(true, 5);

                    // A DateTime.MinValue date left after conversion is cleared to null.
                    if (dto.REQUEST_SHIP_DATE == DateTime.MinValue) dto.REQUEST_SHIP_DATE = null;
                    if (dto.ACTUAL_SHIP_DATE == DateTime.MinValue) dto.ACTUAL_SHIP_DATE = null;
                    if (dto.REQUEST_ARRIVAL_DATE == DateTime.MinValue) dto.REQUEST_ARRIVAL_DATE = null;
                    // Counts distinct picked LPNs per order. Rows for LPN1, LPN1 and LPN2 give 2.
                    dto.LPN_PICK_COUNT = pickDetails.Where(x => x.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).Select(x => x.LPN_ID).Distinct().ToList().Count();
                    // Counts distinct LPNs per order that have shipped history rows.
                    dto.LPN_SHIPPING_COUNT = historyPickDetails.Where(x => x.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).Select(x => x.LPN_ID).Distinct().ToList().Count();

                    res.Add(dto);
                }

            }

            return res;
        }


        /// <summary>
        /// 拆托校验
        /// </summary>
        public void CheckLpnIsSplit(string shippingOrderId, string json)
        {
            // The json is expected to be a list of shipping detail rows, each carrying an LPN_ID
            // and an ALLOCATED_QTY.
            var datas = JsonConvert.DeserializeObject<List<ShippingWhDetailQueryDTO>>(json);

            var lpnIds = datas.Select(x => x.LPN_ID).ToList();

            var invDatas = _repo.GetQueryableByQuery<vinventory>(x => lpnIds.Contains(x.LPN_ID)).Select(x => new { x.LPN_ID, x.AVAILABLE_QTY }).ToList();
            foreach (var item in datas)
            {
                // Only the first inventory row found for the LPN is compared.
                var inv = invDatas.FirstOrDefault(x => x.LPN_ID == item.LPN_ID);
                if (inv == null) throw new BusinessException(C.R("LPN:" + item.LPN_ID + "未查询到库存"));
                // Throws when available stock exceeds the allocated quantity, meaning only part of
                // the pallet would be taken. Available 10 with 6 allocated throws; 10 with 10
                // passes.
                if (inv.AVAILABLE_QTY > item.ALLOCATED_QTY) throw new BusinessException(C.R("LPN:" + item.LPN_ID + "不允许拆托"));
            }

        }
    }
}
