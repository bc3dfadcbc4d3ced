/*
 * Carries out warehouse operations for one customs-declaration flow: confirming inventory counts,
 * receiving with suggested putaway locations, listing and confirming pre-QC, reviewing and
 * shipping load orders, building and picking stock-up details, and summing count lines by chosen
 * columns. Several methods that change data first take a named QuantumLock scoped to the warehouse
 * and a business id. They then hand the work to a resolved processor through Init followed by
 * Execute, and commit the unit of work while the lock is still held. Query methods return
 * anonymous objects wrapped as object lists. Most queries share the repository resolved in the
 * constructor, though a few resolve their own CrudRepositoryBase.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Applications.QuantumLock;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.QUALADOR;
using SCM.WMS7.DTO.CustomsDeclaration.QUALADOR;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.CustomsDeclaration.BRINEZO.LoadOrder;
using SCM.WMS7.Service.CustomsDeclaration.BRINEZO.Outbound;
using SCM.WMS7.Service.CustomsDeclaration.QUALADOR;
using SCM.WMS7.Service.CustomsDeclaration.QUALADOR.LoadOrder;
using SCM.WMS7.Service.CustomsDeclaration.QUALADOR.StockupPick;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.WebApiProxy.ThirdParty;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StockupProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.StockupProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// Application service whose methods each resolve the helpers they need from the work context,
    /// so apart from the two fields it keeps no state between calls.
    /// </summary>
    public class QUALADORService : AppServiceBase
    {
        /// <summary>
        /// crud仓储
        /// </summary>
        private CrudRepositoryBase _repo;
        /// <summary>
        /// unity
        /// </summary>
        private IWmsWorkContext _unity;
        /// <summary>
        /// The unit-of-work objects go to the base class, which supplies Commit and unitOfWork; the
        /// repository is resolved once here and reused by later queries.
        /// </summary>
        public QUALADORService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unity = unity;
        }

        /// <summary>
        /// The factory picks the count-process variant from the count id and invCountType, and that
        /// variant returns the detail for location Loc.
        /// </summary>
        public InvCountDetailQueryDTO GetInvCountLoc(string invCountId, string invCountType, string Loc)
        {
            var invCountProcess = InvCountProcessFactory.Build(Unity, invCountId, invCountType);

            return invCountProcess.GetInvCountLoc(Loc);
        }

        /// <summary>
        /// 盘点确认
        /// </summary>
        /// <param name="invCountId">盘点任务ID</param>
        /// <param name="invCountType">盘点类型</param>
        /// <param name="datas">盘点详情</param>
        public void InvCountConfirm(string invCountId, string invCountType, List<InvCountDetailEditDTO> datas, string isCheckInvCountQty)
        {
            // These request line ids decide both which count lines get locked and which cached
            // details are loaded.
            var lineIds = datas.Select(x => x.LINE_ID).ToList();

            // A single lock manager is re-initialised for each line, so every (count id, line id)
            // pair is locked before any detail is read; the locks last until the using block ends,
            // which comes after Commit.
            using (var quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("InvCountConfirm"))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(Unity));

                foreach (var lineId in lineIds)
                {
                    quantumLockManager.Init(invCountId, lineId, QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                    quantumLockManager.Lock();
                }

                var cacheInvCount = Unity.Resolve<CacheInvCountRelatedData>();
                // Register binds the cache to this count task, and the GetDetails filter below
                // reads from it.
                cacheInvCount.Register(invCountId);

                var invCountDetails = cacheInvCount.GetDetails(x => lineIds.Contains(x.LINE_ID));
                var invCountProcess = InvCountProcessFactory.Build(Unity, invCountId, invCountType);

                // Each stored detail is paired with the COUNT_QTY submitted for the same count id
                // and line id; a null submitted quantity becomes 0.
                var processDatas = invCountDetails.ToDictionary(x => x, y =>
                       datas.FirstOrDefault(x => x.INVCOUNT_ID == y.INVCOUNT_ID && x.LINE_ID == y.LINE_ID).COUNT_QTY.GetValueOrDefault());

                // Only the exact string "Y" turns on the no-overage check; null or any other value
                // skips it.
                if (isCheckInvCountQty == "Y")
                {
                    CheckProcessDatas(processDatas);
                }

                // The chosen count process applies the counted quantities, and Commit saves them
                // as one transaction while the line locks are still held.
                invCountProcess.Confirm(processDatas);
                // 保存事务
                this.Commit();
            }
        }

        /// <summary>
        /// Throws at the first line whose counted quantity is above its recorded INV_QTY. For
        /// example INV_QTY 5 with count 6 rejects the whole confirmation, while a count of 5 or
        /// less passes.
        /// </summary>
        private void CheckProcessDatas(Dictionary<inv_count_detail, decimal> processDatas)
        {
            foreach (var processData in processDatas)
            {
                var invQty = processData.Key.INV_QTY;
                var countQty = processData.Value;

                if (invQty < countQty)
                {
                    throw new BusinessException(C.R("资产盘点不允许盘盈，若实际资产未转固，请至ERP处理"));
                }
            }


        }

        /// <summary>
        /// 搜索收货详情
        /// </summary>
        /// <param name="search">查询条件</param>
        /// <returns></returns>
        public List<VReceiptDetailListQueryDTO> SearchVReceiptDetail(SearchParameters search)
        {
            // After the base search, a suggested location is worked out once per owner and SKU
            // group, using the LPN of the group's first row.
            var receiveDetaileDatas = _unity.Resolve<BaseInfoService>().SearchVReceiptDetail(search);

            foreach (var detail in receiveDetaileDatas.GroupBy(c => new { c.OWNER_ID, c.SKU_ID }))
            {
                SuggestLocRequestDTO request = new SuggestLocRequestDTO()
                {
                    SkuId = detail.Key.SKU_ID,
                    OwnerId = detail.Key.OWNER_ID,
                    LpnId = detail.First().LPN_ID
                };

                // A null or empty suggestion leaves the rows' existing LOC values as they are.
                var suggestLoc = GetSuggestLoc(request);
                if (!string.IsNullOrEmpty(suggestLoc))
                {
                    // Every row in the group gets the same location; the rows are the objects in
                    // receiveDetaileDatas, so the sort below sees the change.
                    detail.ForEach(c => c.LOC = suggestLoc);
                }
            }

            // Sorting by LOC puts rows that share a suggested location next to each other.
            return receiveDetaileDatas.OrderBy(x => x.LOC).ToList();
        }

        private string GetSuggestLoc(SuggestLocRequestDTO request)
        {
            // The lock key joins owner, SKU and LPN with no separator.
            string key = request.OwnerId + request.SkuId + request.LpnId;

            // The "SuggestPutawayLoc" lock serialises suggestion runs for the same key inside this
            // warehouse until it is disposed or expires.
            using (var quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("SuggestPutawayLoc", key, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
            {
                quantumLockManager.SetExpireTime(600000); // 10分钟
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                quantumLockManager.Lock();

                // The options ask for one location with a batch count of 500; only the first
                // returned id is used, and it is null when none is found.
                SuggestLocOptions middleOptions = new SuggestLocOptions()
                {
                    SuggestLocQty = 1,
                    SuggestLocBatchCount = 500,
                };

                var suggestLocResult = Unity.Resolve<IReceiptService>().CalcSuggestLocIds(request, middleOptions);
                var suggestLoc = suggestLocResult.LocIds.FirstOrDefault();

                return suggestLoc;
            }
        }

        /// <summary>
        /// 按SKU收货
        /// </summary>
        /// <param name="receiveData">收货数据</param>
        public void ReceivingBySku(List<VReceiptDetailListQueryDTO> receiveData)
        {
            // Init must come before Execute, because the service works on the rows given to Init.
            var lpnReceivingService = _unity.Resolve<LpnReceivingService>();
            lpnReceivingService.Init(receiveData);
            lpnReceivingService.Execute();
        }

        /// <summary>
        /// 预检明细
        /// </summary>
        /// <param name="orderFilter"></param>
        /// <param name="detailSearch"></param>
        /// <returns></returns>
        public object SearchPreQcList(QueryModel orderFilter, SearchParameters detailSearch = null)
        {
            // Narrows step by step: receipts matching orderFilter, then those whose
            // receipt_process has IS_RECEIPT_PREQC = Y, then their detail rows; each step returns
            // an empty list as soon as nothing is left.
            List<object> result = new List<object>();

            var receipts = _repo.GetQueryableByQuery<receipt>().Where(orderFilter, "").ToList();
            if (!receipts.Any())
            {
                return result;
            }

            var receiptIds = receipts.Select(x => x.RECEIPT_ID).ToList();
            // Only receiptIds is narrowed here; the full receipts list is used later just to look
            // up header fields.
            receiptIds = _repo.GetQueryableByQuery<receipt_process>(p => receiptIds.Contains(p.RECEIPT_ID) && p.IS_RECEIPT_PREQC == YOrN.Y, false).Select(x => x.RECEIPT_ID).ToList();
            if (!receiptIds.Any())
            {
                return result;
            }

            // A caller-supplied detailSearch is changed in place, since the RECEIPT_ID IN
            // condition is added to its query model.
            if (detailSearch == null)
            {
                detailSearch = new SearchParameters();
            }
            detailSearch.QueryModel.Items.Add(new ConditionItem()
            {
                Field = nameof(v_receipt_detail.RECEIPT_ID),
                Method = QueryMethod.IN,
                Value = receiptIds,
            });

            // Paging is not applied here; it happens in memory after rows marked Complete are
            // removed.
            var details = _repo.GetQueryableByQuery<v_receipt_detail>(detailSearch).ToList();
            if (!details.Any())
            {
                return result;
            }

            // 从明细往表体匹配
            var searchResult = GeneratePreQcList(receipts, details).Where(x => ((dynamic)x).Status != QcStatus.Complete)
                .Skip(detailSearch.PageInfo.PageSize * (detailSearch.PageInfo.CurrentPage - 1))
                .Take(detailSearch.PageInfo.PageSize);
            // The dynamic cast reads Status from the anonymous rows built in GeneratePreQcList.
            // With PageSize 20 and CurrentPage 3, it skips 40 rows that are not Complete and takes
            // the next 20.
            return searchResult.ToList();
        }

        /// <summary>
        /// 预检明细(移动端)
        /// </summary>
        /// <returns></returns>
        public object SearchPreQcDetails(List<PreQcRequestDTO> preQcRequestDTOs)
        {
            // Mobile variant: each request gives a receipt id and a list of line ids, and there is
            // no pre-QC flag filter, Complete filter or paging.
            List<object> result = new List<object>();

            var receiptIds = preQcRequestDTOs.Select(x => x.ReceiptId).ToList();
            var receipts = _repo.GetByQuery<receipt>(x => receiptIds.Contains(x.RECEIPT_ID), true).ToList();
            if (!receipts.Any())
            {
                return result;
            }

            // Every detail line of the requested receipts is loaded, then only the requested lines
            // of each receipt are kept; if the same receipt is requested twice, its lines are
            // added twice.
            var details = _repo.GetByQuery<v_receipt_detail>(x => receiptIds.Contains(x.RECEIPT_ID), true).ToList();

            List<v_receipt_detail> searchdetails = new List<v_receipt_detail>();
            foreach (var item in preQcRequestDTOs)
            {
                searchdetails.AddRange(details.Where(x => x.RECEIPT_ID == item.ReceiptId && item.LineId.Contains(x.LINE_ID)));
            }

            if (!searchdetails.Any())
            {
                return result;
            }

            return GeneratePreQcList(receipts, searchdetails);
        }

        /// <summary>
        /// Builds one row per detail line, joined to its receipt header and to the first qc_detail
        /// with the same receipt and receipt line; receipts must contain every detail's receipt.
        /// </summary>
        private IEnumerable<object> GeneratePreQcList(List<receipt> receipts, List<v_receipt_detail> details)
        {
            var receiptIds = details.Select(x => x.RECEIPT_ID).Distinct().ToList();

            // QC records are fetched once for all receipts involved, then matched in memory for
            // each line.
            var qcs = _repo.GetByQuery<qc_detail>(x => receiptIds.Contains(x.RECEIPT_ID), true).ToList();

            var qcStatus = CommonMethod.GetSysCodeDictonary("QcStatus", Unity);

            List<object> result = new List<object>();

            foreach (var item in details)
            {
                var receipt = receipts.Find(x => x.RECEIPT_ID == item.RECEIPT_ID);
                var qc = qcs.Find(x => x.RECEIPT_ID == item.RECEIPT_ID && x.RECEIPT_LINE_ID == item.LINE_ID);
                // A line with no QC record shows status New and QCD_QTY 0.
                var status = qc?.QC_STATUS_SC ?? QcStatus.New;
                // StatusDesc is the text from the "QcStatus" system-code dictionary, looked up by
                // the numeric status as a string.
                result.Add(new { item.RECEIPT_ID, item.LINE_ID, EXTERNAL_RECEIPT_ID = receipt.EXTERNAL_RECEIPT_ID, RECEIPT_TYPE_SC = receipt.RECEIPT_TYPE_SC, item.SKU_ID, item.SKU_NAME, item.LOT_ATTR05, item.EXPECTED_QTY, QCD_QTY = qc?.QCD_QTY ?? 0, Status = status, StatusDesc = qcStatus[status.ToString()] });
            }

            return result;
        }

        /// <summary>
        /// 预检确认(可批量确认)
        /// </summary>
        /// <param name="qcHistories"></param>
        public void ConfirmPreQc(List<QcInputDetailHistoryDTO> qcHistories)
        {
            //锁定预期数据
            List<string> receiptIds = qcHistories.Select(x => x.RECEIPT_ID).ToList();
            // The "PreQc" lock manager is re-initialised for each receipt id in the input, so all
            // receipts are locked before the processor runs, and Commit happens inside the lock
            // scope.
            using (var quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("PreQc"))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                foreach (var receiptId in receiptIds)
                {
                    quantumLockManager.Init(receiptId);
                    quantumLockManager.Lock();
                }
                // The processor takes the QC histories through Init and applies them in Execute.
                PreQcProcessor preQcProcessor = Unity.Resolve<PreQcProcessor>();
                preQcProcessor.Init(qcHistories);
                preQcProcessor.Execute();

                // 保存事务
                this.Commit();
            }
        }

        /// <summary>
        /// 装载复核(订单明细汇总)
        /// </summary>
        /// <param name="loadOrderId">装载单号</param>
        /// <param name="containerId">集装箱号(多个用,分割)</param>
        /// <returns></returns>
        public object LoadOrderDetailReivew(string loadOrderId, string containerId)
        {
            // The split does no trimming, so each container id must match SHIPPING_CONTAINER_ID
            // exactly.
            var containerIds = containerId.Split(',');

            // Every line of the load order is loaded, because EXPECTED_QTY sums the whole order
            // for each SKU, not just the chosen containers.
            var allDetails = this._repo.GetByQuery<load_order_detail>(c => c.LOAD_ID == loadOrderId, true).ToList();
            var details = allDetails.Where(c => containerIds.Contains(c.SHIPPING_CONTAINER_ID));
            // The LOAD_QTY of each chosen line is copied into LOD_UDF1 and committed, and
            // ACTUAL_QTY is later parsed back from that field.
            details.ForEach(x => x.LOD_UDF1 = x.LOAD_QTY.ToString());
            // Per SKU, COUNT_QTY is the number of distinct chosen containers. For a SKU with 5 in
            // C1 and 3 in C2 where only C1 is requested, COUNT_QTY is 1, EXPECTED_QTY is 8 and
            // ACTUAL_QTY is 5.
            this.unitOfWork.Commit();
            //按照SKU维度汇总
            return details.GroupBy(x => x.SKU_ID).ToList().Select(x => new
            {
                SKU_ID = x.Key,
                SKU_NAME = x.FirstOrDefault()?.SKU_NAME,
                COUNT_QTY = x.GroupBy(m => m.SHIPPING_CONTAINER_ID).Count(),
                EXPECTED_QTY = allDetails.Where(c => c.SKU_ID == x.Key).Sum(m => m.LOAD_QTY),
                ACTUAL_QTY = x.Where(c => !string.IsNullOrEmpty(c.LOD_UDF1)).Sum(m => m.LOD_UDF1.ToDecimal()),
            });
        }

        /// <summary>
        /// 装车复核检查
        /// </summary>
        /// <param name="loadOrder">LoadOrderQueryDTO的LOAD_UDF7是否含有装车单</param>
        public void GuardReview(bool isPass, LoadOrderQueryDTO loadOrder)
        {
            // A passed review ships the load order; a failed one sends it back to partial load.
            if (isPass)
            {
                ShippingContainerShipped(loadOrder);
            }
            else
            {
                ShippingContainerRejectShipped(loadOrder);
            }
        }

        private void ShippingContainerShipped(LoadOrderQueryDTO loadOrder)
        {
            var loadOrderShippedService = _unity.Resolve<LoadOrderShippedService>();
            // The lock is per LOAD_ID, so two ship requests for the same load order cannot run at
            // once in this warehouse.
            using (var quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerShipped", loadOrder.LOAD_ID))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                quantumLockManager.Lock();

                loadOrderShippedService.Init(loadOrder);
                var results = loadOrderShippedService.Execute();

                // Any result whose IS_OK is not Y fails the call, and the message lists each
                // failed entry as DATA_ID[ERROR_MSG], joined by commas.
                if (results.Any(c => c.IS_OK != YOrN.Y))
                {
                    throw new BusinessException(string.Join(",", results.Where(p => p.IS_OK == YOrN.N).Select(p => p.DATA_ID + "[" + p.ERROR_MSG + "]").ToArray()));
                }
            }
        }

        /// <summary>
        /// 装车单复核不通过
        /// </summary>
        private void ShippingContainerRejectShipped(LoadOrderQueryDTO loadOrder)
        {
            // The load order is put back to PartLoad, and LOAD_UDF7 and the driver details from
            // the request are stored on it; this path takes no lock.
            var update = _repo.GetByID<load_order>(loadOrder.LOAD_ID);
            update.LOAD_UDF7 = loadOrder.LOAD_UDF7;
            update.DRIVER_NAME = loadOrder.DRIVER_NAME;
            update.DRIVER_TEL = loadOrder.DRIVER_TEL;
            update.LOAD_STATUS = LoadOrderStatus.PartLoad.ToString();

            //修改装车单状态
            var loadOrderCheck = _repo.GetByQuery<load_status>(x => x.ORDER_ID == loadOrder.LOAD_ID && x.STATUS == LoadOrderStatus.Load, true).FirstOrDefault();

            // Only the first Load-stage status record is touched, and its execution end date is
            // cleared.
            if (loadOrderCheck != null)
            {
                loadOrderCheck.EXECUTE_E_DATE = null;
                CommonMethod.AutoFillModelData(loadOrderCheck, Unity);
            }

            // The audit fields of the load order are filled before the commit saves both records.
            CommonMethod.AutoFillModelData(update, Unity);
            this.unitOfWork.Commit();
        }

        /// <summary>
        ///  预检结果
        /// </summary>
        /// <returns></returns>
        public object SearchPreQcResults(SearchParameters search)
        {
            List<object> result = new List<object>();

            // The page of qc_detail rows comes from the search; QC histories are then loaded once
            // for all their QC ids.
            var qcs = _repo.GetByPage<qc_detail>(search);
            if (!qcs.Any())
            {
                return result;
            }
            var qcIds = qcs.Select(x => x.QC_ID).Distinct().ToList();

            var qchistorys = _repo.GetByQuery<qc_detail_history>(x => qcIds.Contains(x.QC_ID), true).ToList();

            // Each history is sorted into one bucket: OK with a concession reason, OK without one,
            // or damaged (any other result). For example OK 4, OK 2 with a reason, and NG 1 give
            // OK_QTY 4, CONCESSION_QTY 2 and DAMAGE_QTY 1.
            foreach (var item in qcs)
            {
                //良品数   不良数  让步接收数
                decimal okqty = 0;
                decimal nullqty = 0;
                decimal lrqty = 0;
                string rjsyreason = string.Empty;
                string lrReason = string.Empty;
                var qchistory = qchistorys.Where(x => x.QC_ID == item.QC_ID && x.QC_LINE_ID == item.LINE_ID).ToList();

                foreach (var history in qchistory)
                {
                    // A null QC_QTY counts as 0.
                    var historyQty = history.QC_QTY ?? 0;

                    if (history.QC_RESULT_SC == QcResult.OK)
                    {
                        if (!string.IsNullOrEmpty(history.CONCESSION_REASON))
                        {
                            lrqty += historyQty;
                            // When several histories carry a reason, the last one read is shown.
                            rjsyreason = history.CONCESSION_REASON;
                        }
                        else
                        {
                            okqty += historyQty;
                        }
                    }
                    else
                    {
                        nullqty += historyQty;
                        lrReason = history.DAMAGE_REASON_SC;
                    }
                }
                // REMARK comes from the first matching history, or is null when there is none.
                result.Add(new { item.SKU_ID, item.SKU_NAME, item.LOT_ATTR05, OK_QTY = okqty, DAMAGE_QTY = nullqty, CONCESSION_QTY = lrqty, DAMAGE_REASON = lrReason, CONCESSION_REASON = rjsyreason, REMARK = qchistory.FirstOrDefault()?.REMARK });
            }
            return result;
        }

        /// <summary>
        /// 根据VIN码获取物流单实际重量
        /// </summary>
        /// <param name="vinNumber"></param>
        /// <returns></returns>
        public decimal GetLoadOrderActualWeight(string vinNumber)
        {
            // Posts the VIN to the Pro/Api/GetLoadOrderActualWeight endpoint through DECClient,
            // sending the TTID of the logged-in user (null without a login), and returns the
            // decimal it gets back.
            var decClient = Unity.Resolve<DECClient>();
            var arg = new DECClient.DECArgs<object>();

            arg.TTID = UserContext.GetLoginUser()?.TTID;
            arg.Data = new { VIN_NUMBER = vinNumber };
            var api = $"Pro/Api/GetLoadOrderActualWeight";
            return decClient.Post<decimal, object>(api, arg);
        }

        /// <summary>
        /// The wave is found through the shipping order of the container's first detail; null is
        /// returned when the container has no details.
        /// </summary>
        public string GetContainerRelatedWaveId(string shippingContainerId)
        {
            var repo = Unity.Resolve<CrudRepositoryBase>();

            var cacheShippingContainer = Unity.Resolve<ShippingContainerRelatedData>();
            cacheShippingContainer.Register(shippingContainerId);
            var details = cacheShippingContainer.GetDetails();
            if (StringHelper.IsEmpty(details))
            {
                return null;
            }

            var shippingOrderId = details.FirstOrDefault().SHIPPING_ORDER_ID;
            var order = repo.GetByID<shipping_order>(shippingOrderId);

            return order.WAVE_ID;
        }

        /// <summary>
        /// 交运箱预捡货
        /// </summary>
        /// <param name="shippingContainerId">交运箱号</param>
        /// <returns></returns>
        public object LoadOrderGetShippingContainerInfo(string shippingContainerId)
        {
            // The result is built per SKU in the scanned container. COUNT_QTY is its quantity in
            // that container, EXPECTED_QTY is how many containers in the same wave still in Load
            // status hold the SKU, and ACTUAL_QTY is their total quantity.
            var repo = Unity.Resolve<CrudRepositoryBase>();

            var cacheShippingContainer = Unity.Resolve<ShippingContainerRelatedData>();
            cacheShippingContainer.Register(shippingContainerId);

            // The SKUs of the scanned container limit which container lines of the wave are looked
            // at.
            var skuIds = cacheShippingContainer.GetDetails().Select(s => s.SKU_ID).Distinct().ToList();

            //查需求波次单
            var waveId = GetContainerRelatedWaveId(shippingContainerId);

            //获取交运箱作业单号
            var shippingOrerIds = repo.GetQueryableByQuery<wave_detail>(o => o.WAVE_ID == waveId, false).Select(s => s.SHIPPING_ORDER_ID).ToList();

            //查询装运单
            var shippingOrders = repo.GetQueryableByQuery<shipping_container_detail>(d => shippingOrerIds.Contains(d.SHIPPING_ORDER_ID) && skuIds.Contains(d.SKU_ID), false).Select(s => new { s.SKU_ID, s.SKU_NAME, s.SHIPPING_CONTAINER_ID, s.SCONTAINER_QTY }).ToList();
            var shippingContainerInfo = shippingOrders.Select(s => new { s.SKU_ID, s.SKU_NAME, s.SHIPPING_CONTAINER_ID, s.SCONTAINER_QTY }).ToList();

            //获取pre_pick的交运箱集合
            var shippingContainerIds = shippingContainerInfo.Select(s => s.SHIPPING_CONTAINER_ID).Distinct().ToList();

            //未拣交运箱
            shippingContainerIds = repo.GetQueryableByQuery<shipping_container>(s => shippingContainerIds.Contains(s.SHIPPING_CONTAINER_ID) && s.STATUS == ShippingContainerStatus.Load, false).Select(s => s.SHIPPING_CONTAINER_ID).ToList();

            // Container lines are kept only when their container is still in Load status, so
            // containers already moved on drop out of the expected and actual figures.
            return cacheShippingContainer.GetDetails().GroupBy(g => g.SKU_ID).Select(s =>
            {
                //如果已拣了 就忽略
                var sMode = s.FirstOrDefault();
                var matchcContaienrInfo = shippingContainerInfo.Where(w => shippingContainerIds.Contains(w.SHIPPING_CONTAINER_ID) && w.SKU_ID == s.Key).ToList();

                return new
                {
                    SKU_ID = sMode.SKU_ID,
                    SKU_NAME = sMode.SKU_NAME,
                    COUNT_QTY = s.Sum(a => a.SCONTAINER_QTY),
                    EXPECTED_QTY = matchcContaienrInfo.Select(d => d.SHIPPING_CONTAINER_ID).Distinct().Count(),
                    ACTUAL_QTY = matchcContaienrInfo.Sum(e => e.SCONTAINER_QTY),
                };
            }).ToList();
        }


        /// <summary>
        /// Recalculates the wave's status under a per-wave "UpdateWave" lock; any exception,
        /// including a lock failure, is logged and not rethrown.
        /// </summary>
        public void UpdateWave(string waveId)
        {
            try
            {
                //加锁
                using (var quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager<WaveOperationDesc>("UpdateWave", waveId))
                {
                    quantumLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                    quantumLockManager.Lock();
                    var outBoundCommonMethod = Unity.Resolve<OutboundCommonMethod>();
                    outBoundCommonMethod.UpdateWaveStatus(string.Empty, waveId, CommonMethod.GetWh(Unity), Unity, true);
                }
            }
            catch(Exception e)
            {
                // The whole exception is serialised to JSON in the log, because the caller gets no
                // error.
                LogEx.LogError($"更新波次[{waveId}]失败:{JsonConvert.JsonSerializer(e)}");
            }      
        }

        /// <summary>
        /// 调拨生成备货Detail
        /// </summary>
        /// <param name="waveId">波次号</param>
        /// <param name="lpnId">调出LPN</param>
        public List<ShippingStockupDetailQueryDTO> GetStockupDetailByInvLpn(string waveId, string lpnId)
        {
            var repo = _repo;
            // Only inventory on this LPN with AVAILABLE_QTY above zero counts, and the method
            // throws when there is none.
            var vInvs = repo.GetByQueryAsync<vinventory>(q => q.LPN_ID == lpnId && q.AVAILABLE_QTY > 0, true).Result;
            if (!vInvs.Any())
            {
                throw new BusinessException($"{C.R("LPN")}[{lpnId}]{C.R("InvTransferServiceNew_00004")}");
            }

            // Inventory is grouped by owner and SKU, because stock-up rules are looked up per
            // owner and SKU.
            var skuVinvs = vInvs.GroupBy(g => new { g.SKU_OWNER_ID, g.SKU_ID }).ToList();

            var cacheOwnerIno = Unity.Resolve<CacheOwnerInfo>();
            // SKU rules are loaded into the owner cache first, then the union of their stock-up
            // rule ids is gathered, and those rule details are cached so the loop below can read
            // them.
            skuVinvs.GroupBy(g => g.Key.SKU_OWNER_ID).ToList().ForEach(f =>
            {
                cacheOwnerIno.AddSkuRules(f.Key, f.Select(s => s.Key.SKU_ID).Distinct().ToArray());
            });

            List<string> stockupRuleIDs = new List<string>();
            skuVinvs.GroupBy(g => g.Key.SKU_OWNER_ID).ToList().ForEach(f =>
            {
                stockupRuleIDs = stockupRuleIDs.Union(cacheOwnerIno.GetSkuRules(f.Key).Select(s => s.STOCKUP_RULE_ID).Distinct()).ToList();
            });
            var cacheRuleInfo = Unity.Resolve<CacheRuleInfo>();
            cacheRuleInfo.AddStockupRuleDetails(stockupRuleIDs.ToArray());

            // Only wave stock-up details that are New or PartStockup can be matched.
            List<int> canStocupStatus = new List<int>() { OrderStockupStatus.New, OrderStockupStatus.PartStockup };
            var shippingStockupDetail = repo.GetByQueryAsync<shipping_stockup_detail>(q => q.WAVE_ID == waveId && canStocupStatus.Contains(q.STOCKUP_STATUS_SC), true).Result;

            var result = new List<ShippingStockupDetailQueryDTO>();
            foreach (var item in skuVinvs.OrderBy(o => o.Key.SKU_ID))
            {
                // The tracking fields are the FIELD_IDs of the rule details marked
                // IS_STOCKUP_TRACKING = Y.
                var stockupTrackFields = cacheRuleInfo.GetStockupRuleDetails(cacheOwnerIno.GetSkuRule(item.Key.SKU_OWNER_ID, item.Key.SKU_ID).STOCKUP_RULE_ID)
                    .Where(w => w.IS_STOCKUP_TRACKING == YOrN.Y).Select(s => s.FIELD_ID).ToList();

                // Inventory rows of one SKU are grouped by their values in the tracking fields;
                // each group becomes one vinventory with those fields copied from its first row
                // and AVAILABLE_QTY summed.
                foreach (var vs in item.GroupBy(g => CommonMethod.GenerateUniqueKey(g, stockupTrackFields.ToArray()))
                 .Select(s =>
                 {
                     vinventory hRinventory = new vinventory();
                     hRinventory.Extend(s.First(), null, false, null, stockupTrackFields.ToArray());
                     hRinventory.AVAILABLE_QTY = s.Sum(s1 => s1.AVAILABLE_QTY);
                     return hRinventory;
                 }).ToList())
                {
                    SearchParameters searchParameters = new SearchParameters();

                    // Query conditions are built from the merged row's tracking values and then
                    // applied in memory to the wave's stock-up details.
                    CommonMethod.GetSqlWhereByModel<vinventory, shipping_stockup_detail>(searchParameters, vs, "");
                    
                    var matchResult = shippingStockupDetail.AsQueryable().Where(searchParameters.QueryModel).ToList();

                    var details = WmsAutoMapper.Mapper.Map<List<shipping_stockup_detail>, List<ShippingStockupDetailQueryDTO>>(matchResult.ToList());

                    //如果已备货的数量大于库存，备货数量减少
                    details.ForEach(f =>
                    {
                        // When the quantity still to pick is above what is available, it is cut
                        // down. For example STOCKUP 10, PICKED 2, available 5 gives 8 > 5, so
                        // STOCKUP becomes 7. Each matched detail is capped against the same
                        // available quantity.
                        f.STOCKUP_QTY = (f.STOCKUP_QTY - f.PICKED_QTY > vs.AVAILABLE_QTY) ? (f.PICKED_QTY + vs.AVAILABLE_QTY.Value) : f.STOCKUP_QTY;
                    });

                    result.AddRange(details);
                }
            }

            return result;
        }

        /// <summary>
        /// Rules are checked in order and the first broken one throws; an empty list passes every
        /// check.
        /// </summary>
        private void CheckStockupPickParam(List<StockupParamDTO> pickDatas)
        {
            if (pickDatas == null)
            {
                throw new BusinessException(C.R("请求参数") + C.R("IS_NOT_NULL"));
            }

            if (pickDatas.Any(a => string.IsNullOrWhiteSpace(a.SHIPPING_ORDER_ID)))
            {
                throw new BusinessException(C.R("SHIPPING_ORDER_ID") + C.R("IS_NOT_NULL"));
            }
            if (pickDatas.Any(a => a.LINE_ID <= default(decimal)))
            {
                throw new BusinessException(C.R("LINE_ID") + C.R("IS_NOT_NULL"));
            }
            if (pickDatas.Any(a => a.PICKED_QTY <= 0))
            {
                throw new BusinessException(C.R("PICKED_QTY") + C.R("必须大于0"));
            }
        }

        private void SetCheckOrder(CacheShippingOrderRelatedData relatedData, List<string> orderids)
        {
            List<v_shipping_list> vOrders = new List<v_shipping_list>();
            // Only the v_shipping_list slot of Fill is asked for; the method throws when no order
            // is found.
            relatedData.Fill(orderids,
              null, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
              vOrders, null, null);
            if (vOrders == null || !vOrders.Any())
            {
                throw new BusinessException(C.R("Outbound_001142"));
            }

            // Each requested order id is looked up among the loaded orders and passed to
            // CheckExists.
            orderids.ForEach(f =>
            {
                vOrders.FirstOrDefault(f1 => f1.SHIPPING_ORDER_ID == f).CheckExists(Tips.Outbound_00001, "");
            });
        }
        /// <summary>
        /// 备货拣货
        /// </summary>
        /// <param name="pickDatas">备货扫描数据</param>
        /// <param name="toInvKey"></param>
        public void StockupPick(List<StockupParamDTO> pickDatas, InvKeyDTO toInvKey)
        {
            // Validation and the order check run before any processor is set up.
            CheckStockupPickParam(pickDatas);

            var cacheOrderRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();

            SetCheckOrder(cacheOrderRelatedData, pickDatas.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList());

            var shippingOrderStockupConfirm = Unity.Resolve<ShippingOrderStockupConfirmAppService>();

            var qualadorGenerateShippingStockupDetail = Unity.Resolve<QUALADORGenerateShippingStockupDetail>();

            var qualadorContainerAdditionalProcessor = Unity.Resolve<QUALADORPickGenerateContainerAddtionalProcess>();//生成装箱详情

            // Init fills the generator from the cached orders and scan data; the same object is
            // then registered both as the stock-up generator and as the detail-extra handler, and
            // OrderIds is read from it after Init.
            qualadorGenerateShippingStockupDetail.Init(cacheOrderRelatedData, pickDatas);
            shippingOrderStockupConfirm.SetGenerateShippingStockup(qualadorGenerateShippingStockupDetail);
            shippingOrderStockupConfirm.SetShippingStockupDetailExtra(qualadorGenerateShippingStockupDetail);

            //新增装箱信息
            qualadorContainerAdditionalProcessor.Init(cacheOrderRelatedData);
            // The container processor adds packing details as an extra step of the manual stock-up
            // confirmation.
            shippingOrderStockupConfirm.SetAdditionalProcess(qualadorContainerAdditionalProcessor);
            shippingOrderStockupConfirm.ManualConfirm(qualadorGenerateShippingStockupDetail.OrderIds, toInvKey);
        }

        /// <summary>
        /// 出库解析备货量
        /// </summary>
        public void Stockup(CacheShippingOrderRelatedData relatedData)
        {
            // With no order or no detail lines, the method returns without doing anything.
            if (relatedData.GetOrder() == null || relatedData.GetDetails() == null || !relatedData.GetDetails().Any())
            {
                return;
            }

            var stockupProcessor = Unity.Resolve<StockupProcessor>();
            //是否足额发货
            StockupOptions stockupOptions = new StockupOptions();

            // Auto-commit is turned off, so saving is left to the caller.
            stockupProcessor.SetRelatedData(relatedData);
            //必须外部设置
            stockupProcessor.SetIsAutoCommit(false);
            //必须外部设置
            stockupProcessor.SetAutoStockup();

            stockupOptions.IsAllStockuped = true;
            //设置减少有结存数的备货未完成标识为结存数
            stockupOptions.IsReduceAllUnCompletedStockupDetail = true;

            stockupProcessor.SetOptions(stockupOptions);
            // The ShippingOrderOptions from InitOption are changed to create stock-up details and
            // to allow order updates, then set again.
            ShippingOrderOptions middleSuggestOption = stockupProcessor.InitOption();
            middleSuggestOption.IsCreateStockupDetail = true;
            middleSuggestOption.ProhibitUpdateOrder = false;
            stockupProcessor.SetOptions(middleSuggestOption);

            // The processor works from the details built here, and its StockupDetails are attached
            // to the cache so later steps on the same data can see them.
            stockupProcessor.SetProcessData(BuildStockupDetail(relatedData));
            stockupProcessor.Exceute(relatedData.OrderId);

            relatedData.AttachStockupDetails(stockupProcessor.StockupDetails);
        }

        private List<shipping_stockup_detail> BuildStockupDetail(CacheShippingOrderRelatedData relatedData)
        {
            List<shipping_stockup_detail> result = new List<shipping_stockup_detail>();
            var dict = relatedData.GetDetails().ToDictionary(k => k.LINE_ID, v => 1);
            foreach (var d in relatedData.GetDetails())
            {
                shipping_stockup_detail middle_2 = new shipping_stockup_detail();

                // Fields are copied from the order line first and then from that line's lot.
                middle_2.Extend(d);
                middle_2.Extend(relatedData.GetDetailLot(d.LINE_ID));

                middle_2.ORDER_LINE_ID = d.LINE_ID;
                middle_2.LINE_ID = d.LINE_ID * 10000 + dict[d.LINE_ID]++;

                middle_2.STOCKUP_STATUS_SC = OrderStockupStatus.New;

                // Each new stock-up line asks for the full order quantity with nothing picked yet.
                middle_2.STOCKUP_QTY = d.ORDER_QTY;
                middle_2.PICKED_QTY = default(decimal);

                result.Add(middle_2);
            }
            return result;
        }

        /// <summary>
        /// GetInvCountDetailGroupsFileds
        /// </summary>
        /// <returns></returns>
        public IList<InvCountDetailSumDTO> GetInvCountDetailGroupsFileds(SearchParameters queryParameters, List<string> groupsFields)
        {
            // Area and location permission conditions are added to the search before the WHERE
            // text is built from it.
            CommonMethod.SearchAddAuthAreaOrLoc<inv_count_detail>(queryParameters, CommonMethod.GetWh(Unity));

            // 基础SQL模板
            string sqlTemplate = "SELECT {0} FROM {1} WHERE 1=1 {2} {3}";
            // 生成 SUM 字段
            var sumFields = string.Join(",",
                typeof(inv_count_detail).GetProperties()
                .Where(w => w.PropertyType == typeof(decimal) || w.PropertyType == typeof(decimal?))
                .Select(s => $"SUM({s.Name}) AS {s.Name}"));

            // Counts distinct LPNs, leaving out the 'N/A' placeholder value.
            sumFields += ",COUNT(DISTINCT CASE WHEN LPN_ID != 'N/A' THEN LPN_ID ELSE NULL END) AS LPN_ID_COUNT";

            var whereString = queryParameters.GetSqlWhereEnhanceGroup();

            if (groupsFields == null || !groupsFields.Any())
            {
                // When no group fields are given, the fields used in the query conditions are used
                // instead.
                groupsFields = queryParameters.QueryModel.Items.Select(s => s.Field).Distinct().ToList();
            }

            // 分组字段只允许本表的列名
            if (groupsFields != null)
            {
                var columnNames = typeof(inv_count_detail).GetProperties().Select(s => s.Name).ToList();
                // Group fields are kept only if they match a property name of inv_count_detail,
                // ignoring case; with none left, an empty list is returned.
                groupsFields = groupsFields.Where(w => columnNames.Contains(w, StringComparer.OrdinalIgnoreCase)).ToList();
            }

            //带出SUM相关字段只能在同一表内
            if (groupsFields != null && groupsFields.Any())
            {
                // For group field SKU_ID this builds "SELECT sums,SKU_ID FROM inv_count_detail
                // WHERE 1=1 AND conditions GROUP BY SKU_ID"; the table name is the entity class
                // name.
                sqlTemplate = string.Format(
                      sqlTemplate,
                      sumFields + "," + string.Join(",", groupsFields),
                      nameof(inv_count_detail),
                      string.IsNullOrWhiteSpace(whereString) ? "" : $" AND {whereString}",
                      " GROUP BY " + string.Join(",", groupsFields)
                  );
            }
            else
            {
                return new List<InvCountDetailSumDTO>();
            }

            var crud = Unity.Resolve<CrudRepositoryBase>();

            // The raw SQL results map onto InvCountDetailSumDTO by column alias, so the sum
            // aliases must match its property names.
            return crud.SqlQuery<InvCountDetailSumDTO>(sqlTemplate);
        }
    }
}
