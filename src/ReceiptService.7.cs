/*
 * Receipt operations, some working on explicit ids and some on a current receipt held in _order:
 * editing line UDFs, building owner-transfer lines from receiving records, lookups, closing,
 * declining and measuring lines, billing reversal, ASN label numbering, receiving cancellation and
 * OMS resend. The lazy private properties read and cache rows keyed by _order.RECEIPT_ID, so
 * _order must be loaded before they are read (BatchCancelReceiving and SendMes call Init per
 * receipt), and the caches last as long as the service instance. Writes go through _repo and are
 * saved by _unitofWork.Commit, inside a database transaction where a receipt's changes must
 * succeed or fail together. Batch calls report each item as a SyncResult with IS_OK "Y" or "N".
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore.Storage;
using Panda.DynamicWebApi.Attributes;
using Quantum.Applications;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.MultiDatabase;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI.Filter;
using SCM.Contract.Configration.IService;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApiClient;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Mes;
using SCM.WMS7.Service.Common.Oms;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service
{
    public partial class ReceiptService : BaseService, IReceiptService
    {
        #region service function

        /// <summary>
        /// 修改收货单UDF
        /// </summary>
        /// <param name="receiptDetailUdfList"></param>
        /// <returns></returns>
        public List<SyncResult> ModifyReceiptUdf(List<ReceiptDetailUdfQueryDTO> receiptDetailUdfList)
        {
            // Only the first DTO is read: its RECEIPT_ID may hold several comma-separated receipt
            // ids, and its other values are copied onto every UDF row of all of them; any further
            // list items are ignored.
            var firstQ = receiptDetailUdfList.FirstOrDefault();
            var upids = "";
            if (firstQ != null)
            {
                upids = firstQ.RECEIPT_ID;
            }
            var result = new List<SyncResult>();
            // A null first item or a blank RECEIPT_ID yields a single "N" result carrying
            // ReceiptService_Check3 and no DATA_ID.
            if (!string.IsNullOrEmpty(upids))
            {

                // Split keeps empty parts, so "R1,,R2" gives three ids; the empty one matches no
                // rows and gets an "N" result with Inbound_000214. A duplicated id is processed
                // and reported each time it appears.
                var editids = new List<string>(upids.Split(','));
                //取得receiptlist
                var lists = _repo.GetByQuery<receipt_detail_udf>(d => editids.Contains(d.RECEIPT_ID), true);
                // One SyncResult per id, starting as "N" and set to "Y" only after every UDF row
                // of that receipt was updated and committed.
                foreach (var upid in editids)
                {
                    var sresult = new SyncResult() { DATA_ID = upid, IS_OK = "N" };
                    // The rows come from the single query above and are matched to each id in
                    // memory.
                    var models = lists.Where(d => d.RECEIPT_ID == upid).ToList();
                    if (models == null || models.Count == 0)
                    {
                        sresult.ERROR_MSG = WebUI.C.R("Inbound_000214");
                    }
                    else
                    {
                        foreach (var model in models)
                        {
                            var receiptDetailUdfModel = new receipt_detail_udf();
                            receiptDetailUdfModel = model;
                            // Writing the row's own key into firstQ before mapping keeps
                            // MapProperties from moving the values onto another receipt or line;
                            // the caller's DTO is left holding the last id and line processed.
                            firstQ.RECEIPT_ID = upid;
                            firstQ.LINE_ID = model.LINE_ID;
                            receiptDetailUdfModel = CommonMethod.MapProperties<ReceiptDetailUdfQueryDTO, receipt_detail_udf>(firstQ, receiptDetailUdfModel);
                            // The audit fields are set after mapping so the DTO's values can't
                            // overwrite them.
                            receiptDetailUdfModel.UPDATED_BY = UserContext.GetLoginUser().UserID;
                            receiptDetailUdfModel.UPDATED_DATE = DateTime.Now;
                            _repo.Update<receipt_detail_udf>(receiptDetailUdfModel);
                            // Each row is committed on its own; an exception from Update or Commit
                            // is not caught here, so it leaves the method without returning the
                            // results gathered so far, while rows committed before it stay saved.
                            _unitofWork.Commit();
                        }
                        sresult.IS_OK = "Y";
                    }
                    // Reset is called after each id, whether or not rows were found for it.
                    _unitofWork.Reset();
                    result.Add(sresult);
                }
            }
            else
            {
                var sresult = new SyncResult() { IS_OK = "N", ERROR_MSG = WebUI.C.R("ReceiptService_Check3") };
                result.Add(sresult);
            }
            return result;

        }


        #endregion


        #region  转移单服务
        /// <summary>
        /// An owner transfer needs two different owners; equal OWNER_ID and TO_OWNER_ID throw
        /// Inbound_000215.
        /// </summary>
        private void CheckData(ReceiptToOtransferDto dataDto)
        {
            if (dataDto.OWNER_ID == dataDto.TO_OWNER_ID)
            {
                throw new BusinessException(WebUI.C.R("Inbound_000215"));
            }
        }
        /// <summary>
        /// Header of a manual, normal-mode owner transfer; the receipt id is kept in OTR_UDF1 so
        /// the transfer can be traced back to the receipt.
        /// </summary>
        private InvOtransferEditDTO GenerateOtransfer(ReceiptToOtransferDto dataDto)
        {
            return new InvOtransferEditDTO()
            {
                OWNER_ID = dataDto.OWNER_ID,
                TO_OWNER_ID = dataDto.TO_OWNER_ID,
                OTRANSFER_MODE_SC = "Normal",
                OTRANSFER_TYPE_SC = "Normal",
                ORDER_FROM_SC = "FromManual",
                OTR_UDF1 = dataDto.RECEIPT_ID
            };
        }
        private List<InvOtransferDetailEditDTO> GenerateOtransferDetails(ReceiptToOtransferDto dataDto)
        {
            List<InvOtransferDetailEditDTO> details = new List<InvOtransferDetailEditDTO>();
            decimal line = 1;
            foreach (var his in ReceiptDetailHistories)
            {
                var detail = MapToData(his, new InvOtransferDetailEditDTO());
                detail.TO_OWNER_ID = dataDto.TO_OWNER_ID;
                detail.SKU_OWNER_ID = string.Empty;
                detail.TO_SKU_OWNER_ID = string.Empty;
                detail.LINE_ID = line++;
                detail.OTRANSFER_STATUS_SC = CommonStatus.New;
                detail.OTRANSFER_QTY = his.RECEIVED_QTY;
                detail.TO_OTRANSFER_QTY = his.RECEIVED_QTY;
                details.Add(detail);
            }
            return details;
        }
        /// <summary>
        /// Copies every non-null property of the receiving record onto the transfer line twice,
        /// first to the property of the same name and then to the one prefixed "TO_", so a record
        /// value X fills both X and TO_X when the line has them. Null values and names with no
        /// match are skipped, leaving the line's value as it was; PropertyInfo.SetValue throws when
        /// the two property types are incompatible. The property lists are read by reflection on
        /// every call.
        /// </summary>
        private InvOtransferDetailEditDTO MapToData(receipt_detail_history hismodel, InvOtransferDetailEditDTO detail)
        {
            var mapNames = new List<string>();
            mapNames.Add("");
            mapNames.Add("TO_");
            var hismprops = typeof(receipt_detail_history).GetProperties();
            var detailprops = typeof(InvOtransferDetailEditDTO).GetProperties();
            foreach (var mapitem in mapNames)
            {
                foreach (var item in hismprops)
                {
                    var v = item.GetValue(hismodel, null);
                    if (v != null)
                    {
                        var detailmprop = detailprops.FirstOrDefault(f => f.Name == mapitem + item.Name);
                        if (detailmprop != null)
                        {
                            detailmprop.SetValue(detail, v);
                        }
                    }
                }
            }
            return detail;
        }
        #endregion


        #region  private function
        /// <summary>
        /// Receiving records of the current receipt, queried on first read and cached in
        /// _receiptDetailHistories; the Set methods and BatchCancelReceiving fill the cache
        /// directly. Only null triggers the query, so a list set from outside is returned as is
        /// even when empty. A query that finds nothing throws Processor_000045, but the empty
        /// result is already cached, so a later read returns it without querying or throwing.
        /// </summary>
        private List<receipt_detail_history> ReceiptDetailHistories
        {
            get
            {
                if (_receiptDetailHistories == null)
                {
                    _receiptDetailHistories = _repo.GetByQuery<receipt_detail_history>(
                                q => q.RECEIPT_ID == _order.RECEIPT_ID, true);
                    if (_receiptDetailHistories == null || !_receiptDetailHistories.Any())
                    {
                        throw new Exception(WebUI.C.R("Processor_000045"));
                    }
                }
                return _receiptDetailHistories;
            }
        }
        /// <summary>
        /// The process steps of the current receipt (tracked, so a step changed in this unit of work
        /// is read back with its change).
        /// </summary>
        private List<receipt_process_list> AllProcess => _repo.GetByQuery<receipt_process_list>(q => q.RECEIPT_ID == _order.RECEIPT_ID);

        /// <summary>
        /// Collaborators taken once from the work context in the constructor and used for the
        /// service's whole lifetime.
        /// </summary>
        private IWmsWorkContext _unity;
        private BaseDataServiceEx _baseDataEx;
        private WMSCrudRepository _repo;
        private UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// Warehouse configuration read once when the service is built.
        /// </summary>
        private SCM.RoleManage.DTO.WHConfigQueryDTO _whModel;
        private CacheOwnerInfo _cacheOwner;
        private SCM.WMS7.Service.Common.Cache.CacheSysSetting _sysSetting;
        private SCM.WMS7.Service.Common.Cache.CacheRuleInfo ruleInfo;
        private SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData _relatedData;
        private Inbound.InboundFunction _inboundFunctiion;
        private Inbound.InboundCommonMethod _incommonmethod;

        // Field lists read by the receiving code (declared nowhere; the same lists as
        // MIVETROService's): lot attribute columns, receiving UDF columns, receiving target columns.
        private List<string> lotAttrFileds = new List<string>()
        {
            "LOT_ATTR01", "LOT_ATTR02", "LOT_ATTR03", "LOT_ATTR04","LOT_ATTR05","LOT_ATTR06",
            "LOT_ATTR07","LOT_ATTR08", "LOT_ATTR09", "LOT_ATTR10","LOT_ATTR11","LOT_ATTR12",
            "LOT_ATTR13","LOT_ATTR14", "LOT_ATTR15", "EXTERNAL_LOT","PRODUCE_DATE","EXPIRE_DATE",
            "SKU_PROPERTY","VENDOR_ID"
        };
        private List<string> recevingUdfFileds = new List<string>()
        {
            "RDH_UDF1","RDH_UDF2", "RDH_UDF3","RDH_UDF4", "RDH_UDF5", "RDH_UDF6", "RDH_UDF7","RDH_UDF8", "RDH_UDF9", "RDH_UDF10"
        };
        private List<string> recevingToFileds = new List<string>() { "TO_LOC", "TO_LPN_ID", "TO_CASE_ID" };
        // The detail fields CheckReceiptDetails requires to be filled.
        private List<string> receiptDetailCheckFields = new List<string>();

        /// <summary>
        /// 操作日志 of the current receipt: operationPar holds the comma-separated resource keys (and
        /// texts) the log template's {1}, {2}... show; the first of them names the operation.
        /// </summary>
        private void SaveOperation(string operationPar, bool isSuccess = true, string operationLog = "{1}")
        {
            // The status text is the Description of Success or Failure; operationPar "Key1,Text"
            // logs operation Key1 with the whole string as the template's parameters.
            var status = SCM.WMS7.Service.EnumExtensions.Description(isSuccess ? SCM.WMS7.Service.OperationLog.OperationStatus.Success : SCM.WMS7.Service.OperationLog.OperationStatus.Failure);
            _incommonmethod.ReceiptOperationNew(_order.RECEIPT_ID, status, operationPar.Split(',')[0], operationLog, operationPar, _unity, _unitofWork);
        }
        private ReceivingProcessor _receivingProc;
        private DataFieldModify _dataFieldModify;

        private string _receiptId;
        /// <summary>
        /// Header of the current receipt. The lazy properties read _order.RECEIPT_ID and fail with
        /// a NullReferenceException when it is not loaded, while Process and ReceiptId yield null
        /// instead.
        /// </summary>
        private receipt _order;
        private receipt_udf _udf;
        /// <summary>
        /// Caches of the current receipt's rows; each is filled on the first read of its property
        /// and reused afterwards.
        /// </summary>
        private List<receipt_detail> _details;
        private List<receipt_detail_lot> _detailLots;
        private List<receipt_detail_udf> _detailUdfs;
        private List<receipt_equipment_detail> _receiptEquipmentDetails;
        private List<ReceiptDetailEditDTO> _receiptDetails;
        private List<receipt_detail_history> _receiptDetailHistories;
        private SCM.WMS7.DTO.SystemSetting.PDASetting.ExtendInfoSetting<ReceiptDetailHistoryQueryDTO> _receiptDetailHistoryQueryExtendInfo;
        private receipt_detail_history _rdh;
        private List<billing_payable> _payables;
        private List<billing_receivable> _receivables;
        private bool _isPalletized;
        private List<string> _nowReceivingOrderIds;
        // Read by CylaTroService after ReceivingBySku (the records the last receiving booked).
        internal List<receipt_detail_history> receivingInfo;

        /// <summary>
        /// Resolves each collaborator from the given context; the system-setting cache is
        /// constructed per service instead of being resolved.
        /// </summary>
        public ReceiptService(BaseDataServiceEx baseDataEx, IWmsWorkContext unity)
        {
            _baseDataEx = baseDataEx;
            _unity = unity;
            _repo = unity.Resolve<WMSCrudRepository>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _whModel = CommonMethod.GetWh(unity);
            _cacheOwner = unity.Resolve<CacheOwnerInfo>();
            _sysSetting = new SCM.WMS7.Service.Common.Cache.CacheSysSetting(unity);
            ruleInfo = unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheRuleInfo>();
            _relatedData = unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData>();
            _inboundFunctiion = unity.Resolve<Inbound.InboundFunction>();
            _incommonmethod = unity.Resolve<Inbound.InboundCommonMethod>();
        }

        /// <summary>
        /// 收货处理器(首次使用时从工作上下文取得)
        /// </summary>
        private ReceivingProcessor receivingProc => _receivingProc ??= _unity.Resolve<ReceivingProcessor>();

        /// <summary>
        /// Reads a receipt header by id without touching the current receipt or its caches.
        /// </summary>
        public receipt Get(string receiptId)
        {
            return _repo.GetByID<receipt>(receiptId);
        }

        /// <summary>The transport row of the current receipt.</summary>
        private receipt_transport GetTransport()
        {
            // Transport, trade partner and arrival rows are keyed by the receipt id alone, one row
            // each per receipt, and are read anew on every call.
            return _repo.GetByID<receipt_transport>(_order.RECEIPT_ID);
        }

        /// <summary>The trade partner row of the current receipt.</summary>
        private receipt_trade_partner GetTradePartner()
        {
            return _repo.GetByID<receipt_trade_partner>(_order.RECEIPT_ID);
        }

        /// <summary>The arrival row of the current receipt.</summary>
        private receipt_arrival GetArrival()
        {
            return _repo.GetByID<receipt_arrival>(_order.RECEIPT_ID);
        }

        /// <summary>
        /// The lines of the current receipt, read on first use; Split hands the loaded lines to its clone.
        /// </summary>
        public List<receipt_detail> Details
        {
            // The ??= caches the first result, an empty list included, so later reads never query
            // again; the private setter replaces the list.
            get { return _details ??= _repo.GetByQuery<receipt_detail>(n => n.RECEIPT_ID == _order.RECEIPT_ID); }
            private set { _details = value; }
        }

        /// <summary>The id of the receipt loaded by Init.</summary>
        public string ReceiptId => _order?.RECEIPT_ID;

        /// <summary>The lines of the receipt loaded by Init.</summary>
        public List<receipt_detail> ReceiptDetailData => Details;

        /// <summary>根据单号获取入库信息</summary>
        public List<ReceiptQueryDTO> GetReceipts(List<string> Ids)
        {
            // An empty Ids list matches no rows and yields an empty result.
            return WmsAutoMapper.Mapper.Map<List<v_receipt_list>, List<ReceiptQueryDTO>>(_repo.GetByQuery<v_receipt_list>(n => Ids.Contains(n.RECEIPT_ID), true, true));
        }

        /// <summary>根据单号获取入库明细</summary>
        public List<ReceiptDetailQueryDTO> GetReceiptDetailsByIds(List<string> Ids)
        {
            return WmsAutoMapper.Mapper.Map<List<v_receipt_detail_list>, List<ReceiptDetailQueryDTO>>(_repo.GetByQuery<v_receipt_detail_list>(n => Ids.Contains(n.RECEIPT_ID), true, true));
        }

        public List<ReceiptTradePartnerQueryDto> GetReceiptTradePartnerQueryByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<receipt_trade_partner, ReceiptTradePartnerQueryDto>(seachParameters);
        }

        public receipt_detail_udf GetReceiptDetailUdf(string receiptId, decimal lineId)
        {
            // UDF and lot rows are keyed by receipt id and line id together, one row per receipt
            // line.
            return _repo.GetByID<receipt_detail_udf>(receiptId, lineId);
        }

        public receipt_detail_lot GetReceiptDetailLot(string receiptId, decimal lineId)
        {
            return _repo.GetByID<receipt_detail_lot>(receiptId, lineId);
        }

        public List<receipt_equipment_detail> GetReceiptEquipmentDetails(List<string> receiptIds)
        {
            // Unlike ReceiptEquipmentDetails this spans several receipts and is not cached.
            return _repo.GetByQuery<receipt_equipment_detail>(n => receiptIds.Contains(n.RECEIPT_ID));
        }

        /// <summary>
        /// The process row of the current receipt (null while no receipt is loaded).
        /// </summary>
        private receipt_process Process => _order == null ? null : _repo.GetByID<receipt_process>(_order.RECEIPT_ID);

        /// <summary>
        /// DetailLots, DetailUdfs and ReceiptEquipmentDetails cache their first result for the
        /// current receipt; DetailUdfs goes through GetDetailUdfs rather than a direct query.
        /// </summary>
        private List<receipt_detail_lot> DetailLots => _detailLots ??= _repo.GetByQuery<receipt_detail_lot>(n => n.RECEIPT_ID == _order.RECEIPT_ID);

        private List<receipt_detail_udf> DetailUdfs => _detailUdfs ??= GetDetailUdfs(_order.RECEIPT_ID);

        private List<receipt_equipment_detail> ReceiptEquipmentDetails => _receiptEquipmentDetails ??= _repo.GetByQuery<receipt_equipment_detail>(n => n.RECEIPT_ID == _order.RECEIPT_ID);

        /// <summary>
        /// The udf row of the current receipt, read on first use (reset to null when another receipt
        /// is loaded, or set to the row just created).
        /// </summary>
        private receipt_udf Udf => _udf ??= _repo.Get<receipt_udf>(n => n.RECEIPT_ID == _order.RECEIPT_ID);

        /// <summary>
        /// 验证箱号不存在: an LPN that still holds stock can't take an empty-container receipt.
        /// </summary>
        private void CheckLpnInv(string lpnId)
        {
            // Only rows with INV_QTY above 0 count, so an LPN whose stock rows are all zero
            // passes; the message names the LPN_ID label and the id.
            if (_repo.GetQueryableByQuery<vinventory>(x => x.LPN_ID == lpnId && x.INV_QTY > 0, false).Any())
            {
                throw new BusinessException(string.Format(WebUI.C.R("{0}[{1}]存在库存"), WebUI.C.R("LPN_ID"), lpnId));
            }
        }

        /// <summary>The stock of those SKUs on the LPN (complete-set receiving adds it to the received parts).</summary>
        private List<vinventory> GetInventorys(string lpnId, List<string> skuIds)
        {
            // Only rows with a positive AVAILABLE_QTY count, so stock with no available quantity
            // is left out.
            return _repo.GetByQuery<vinventory>(x => x.LPN_ID == lpnId && skuIds.Contains(x.SKU_ID) && x.AVAILABLE_QTY > 0);
        }

        /// <summary>
        /// 完成收货: receives the parts onto the receipt's open lines of their SKUs
        /// (CompleteReceivingGenerateDataProcess) and, for a complete set, recalculates the LPN's BOM
        /// (CompleteReceivingAdditionalProcess).
        /// </summary>
        public void CompleteReceiving(CompleteReceivingInfo receivingInfo, CompleteInfo completeInfo = null)
        {
            // The generate step gets the receiving data before it is handed to the application
            // service, and the additional step is attached only when completeInfo is given;
            // Receiving then runs for the receipt named in receivingInfo, not for _order.
            var appService = _unity.Resolve<SCM.WMS7.Service.Common.ApplicationService.ReceiptReceivingAppService>();
            var generate = _unity.Resolve<SCM.WMS7.Service.Common.Receiving.CompleteReceiving.CompleteReceivingGenerateDataProcess>();
            generate.SetReceivingInfo(receivingInfo);
            appService.SetGenerateProcess(generate);
            if (completeInfo != null)
            {
                var additional = _unity.Resolve<SCM.WMS7.Service.Common.Receiving.CompleteReceiving.CompleteReceivingAdditionalProcess>();
                additional.SetCompleteInfo(completeInfo);
                appService.SetAdditionalProcess(additional);
            }
            appService.Receiving(receivingInfo.RECEIPT_ID);
        }

        /// <summary>再次下传: sends the receipt's status and receiving records to the OMS again.</summary>
        private void SendOmsMessage()
        {
            _incommonmethod.SyncUpdateOMSStatus(_unity, _order, Details, null, true);
        }

        /// <summary>获取入库接收单的信息: the receiving records of those receipts.</summary>
        public List<ReceiptDetailHistoryQueryDTO> GetReceivingByIds(List<string> Ids)
        {
            return WmsAutoMapper.Mapper.Map<List<receipt_detail_history>, List<ReceiptDetailHistoryQueryDTO>>(_repo.GetByQuery<receipt_detail_history>(n => Ids.Contains(n.RECEIPT_ID), true, true));
        }

        /// <summary>获得收货信息: the receiving records of the receipt.</summary>
        public List<object> GetReceivingInfos(string receiptId)
        {
            // Each DTO is cast to object so callers get an untyped list; an unknown id yields an
            // empty list.
            return GetReceivingByIds(new List<string> { receiptId }).Cast<object>().ToList();
        }

        /// <summary>更新入库明细的物品性质</summary>
        public void updateReceiptDetailSkuProperty(string receiptID, List<decimal> lineIDs, string SkuProterty)
        {
            // Lines outside lineIDs or of other receipts are untouched; all changes are saved by
            // the one Commit after the loop, which also runs when no line matched.
            foreach (var detail in _repo.GetByQuery<receipt_detail>(n => n.RECEIPT_ID == receiptID && lineIDs.Contains(n.LINE_ID)))
            {
                detail.SKU_PROPERTY = SkuProterty;
                detail.AutoFillModelData(_unity, true);
                _repo.Update(detail);
            }
            _unitofWork.Commit();
        }

        /// <summary>关闭入库单明细 (lineids comma-separated), through the receipt process's CloseDetail.</summary>
        public List<SyncResult> CloseDetail(string receiptid, string lineids)
        {
            var result = new List<SyncResult>();
            try
            {
                List<decimal> lineIds = lineids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => decimal.Parse(s)).ToList();
                var process = _unity.Resolve<SCM.WMS7.Service.Inbound.IReceiptProcessService>();
                // The process service must be initialised with the receipt before CloseDetail;
                // Commit runs only when CloseDetail returns, so a failure gives an "N" result
                // without a commit here.
                process.Init(receiptid);
                process.CloseDetail(lineIds);
                _unitofWork.Commit();
                result.Add(new SyncResult() { IS_OK = "Y", DATA_ID = receiptid, DATA_LINE_ID = lineids });
            }
            catch (Exception ex)
            {
                result.Add(new SyncResult() { IS_OK = "N", DATA_ID = receiptid, DATA_LINE_ID = lineids, ERROR_MSG = ex.Message });
            }
            return result;
        }

        /// <summary>
        /// 红冲: deletes the billing invoice of each billed receipt and marks it unbilled, one
        /// transaction a receipt; a failure is reported in that receipt's result.
        /// </summary>
        public List<SyncResult> RevokerBillingInvoice(List<string> receiptIds)
        {
            // Receipts the query doesn't find produce no result at all, so the list can be shorter
            // than receiptIds.
            var result = new List<SyncResult>();
            var billingService = _unity.Resolve<BillingService>();
            // Each receipt gets its own transaction, so a failure rolls back only that receipt's
            // invoice deletion and flag change.
            foreach (var receiptModel in _repo.GetByQuery<receipt>(x => receiptIds.Contains(x.RECEIPT_ID)))
            {
                using IDbContextTransaction tran = _unitofWork.DataContext.Database.BeginTransaction();
                try
                {
                    // A receipt whose IS_BILLING is anything but WMS_YES throws Inv_000176 and is
                    // reported as "N".
                    if (SCM.WMS7.DTO.SystemSetting.PDASetting.WorkContextCommon.WMS_YES != receiptModel.IS_BILLING)
                    {
                        throw new BusinessException(string.Format(WebUI.C.R("Inv_000176"), receiptModel.RECEIPT_ID));
                    }
                    billingService.DeleteBillingInvoice(receiptModel.RECEIPT_ID, BillBusinessType.Inbound);
                    receiptModel.IS_BILLING = SCM.WMS7.DTO.SystemSetting.PDASetting.WorkContextCommon.WMS_NO;
                    _repo.Update(receiptModel);
                    // The unit of work is committed first so its changes fall inside the open
                    // transaction, then the transaction itself; the deletion message is sent only
                    // after both.
                    _unitofWork.Commit();
                    tran.Commit();
                    result.Add(new SyncResult() { IS_OK = "Y", DATA_ID = receiptModel.RECEIPT_ID });
                    billingService.SendMessageForDeleteBillingInvoice();
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    result.Add(new SyncResult() { IS_OK = "N", DATA_ID = receiptModel.RECEIPT_ID, ERROR_MSG = ex.Message });
                }
            }
            return result;
        }

        /// <summary>
        /// 查询入库订单列表: the v_receipt_list rows the search selects, filtered by the user's data
        /// rights for that pre-arrangement type and device (BaseDataServiceEx.GetQueryModeList's defaults when not given).
        /// </summary>
        public List<VReceiptListQueryDTO> SearchReceiptAll(SearchParameters seachParameters, string EquipmentType = null, string MercyType = null)
        {
            return _baseDataEx.GetQueryModeList<v_receipt_list, VReceiptListQueryDTO>(seachParameters, MercyType ?? "", null, EquipmentType ?? "PC");
        }

        /// <summary>
        /// 批次必录检查: every lot attribute the SKU's lot template marks mandatory on receipt
        /// (LOT_ATTR_MANDATORY_IN) must be filled on the line, as InboundFunction.CheckMandatoryLotAttribute
        /// checks it on a receiving record.
        /// </summary>
        public void CheckLotAttribute(string receiptId, ReceiptDetailEditDTO detaillotmodel)
        {
            // The SKU is looked up under the SKU owner when one is set, otherwise under the line's
            // owner.
            var ownerId = string.IsNullOrEmpty(detaillotmodel.SKU_OWNER_ID) ? detaillotmodel.OWNER_ID : detaillotmodel.SKU_OWNER_ID;
            var skuModel = _repo.Get<sku>(s => s.OWNER_ID == ownerId && s.SKU_ID == detaillotmodel.SKU_ID);
            // A SKU that isn't found gives an empty template list, which
            // CheckLotTemplateDetailExist rejects just like a template with no entries.
            var lotTemplateDetails = skuModel == null ? new List<lot_template_detail>() : _repo.GetByQuery<lot_template_detail>(d => d.LOT_TEMPLATE_ID == skuModel.LOT_TEMPLATE_ID);
            CheckLotTemplateDetailExist(lotTemplateDetails);
            var missing = lotTemplateDetails.Where(x =>
            {
                if (x.LOT_ATTR_MANDATORY_IN != "Y")
                {
                    return false;
                }
                // The template field is matched to a ReceiptDetailEditDTO property by exact name,
                // and a field with no such property is never reported missing. An empty label
                // falls back to the localized field name, so a mandatory LOT_ATTR01 labelled
                // "Batch" and left "" on the line is listed as Batch.
                var pi = typeof(ReceiptDetailEditDTO).GetProperty(x.LOT_ATTR_FIELD);
                var value = pi?.GetValue(detaillotmodel);
                return pi != null && (value == null || string.IsNullOrEmpty(value.ToString()));
            }).Select(x => string.IsNullOrEmpty(x.LOT_ATTR_LABEL) ? WebUI.C.R(x.LOT_ATTR_FIELD) : x.LOT_ATTR_LABEL).ToList();
            if (missing.Any())
            {
                throw new BusinessException(WebUI.C.R("Subscriber_000001") + "[" + detaillotmodel.SKU_ID + "]" + WebUI.C.R("批次属性") + "[" + string.Join(",", missing) + "]" + WebUI.C.R("必输项为空"));
            }
        }

        /// <summary>
        /// 增加拒收明细: declines the quantities on the receipt line (InboundDetailDecline), committing
        /// itself unless DisabledAutoCommit was called.
        /// </summary>
        public void Decline(string receiptId, decimal lineId, List<ReceiptDetailDeclineDTO> declines, ReceiptDeclineOptions options = null)
        {
            // Options are applied only when given, and the auto-commit flag is set before Decline
            // runs so it governs that call.
            var decline = _unity.Resolve<SCM.WMS7.Service.Common.Processor.Inbound.IInboundDetailDecline>();
            decline.Init(receiptId, lineId);
            if (options != null)
            {
                decline.SetOptions(options);
            }
            decline.SetIsAutoCommit(isAutoCommit);
            decline.Decline(declines);
        }

        /// <summary>取消拒收: the rejected quantity of each line (lineIds comma-separated) goes back to 0.</summary>
        public List<SyncResult> CancelReject(string Id, string lineIds)
        {
            var result = new List<SyncResult>();
            // Each line id is handled and reported on its own: blanks are skipped, and a
            // non-numeric id gives an "N" result for that id while the rest go on.
            foreach (var lineId in lineIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    UpdateRejectedQty(Id, decimal.Parse(lineId), 0);
                    result.Add(new SyncResult() { IS_OK = "Y", DATA_ID = Id, DATA_LINE_ID = lineId });
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult() { IS_OK = "N", DATA_ID = Id, DATA_LINE_ID = lineId, ERROR_MSG = ex.Message });
                }
            }
            return result;
        }

        /// <summary>
        /// 获取入库单的虚加单数据: the shipping order lines the receipt line can still be distributed to
        /// (DistributeService under the owner's distribution rule), in packs (ConvertQty, a missing pack size counting 1 as in the confirm, which
        /// turns them back).
        /// </summary>
        public List<VirtualAdditionQueryDTO> GetVirtualAdditionData(string receiptid, string lineid)
        {
            // lineid must be numeric or decimal.Parse throws; a missing line returns an empty list
            // instead of failing.
            var detail = _repo.GetByID<receipt_detail>(receiptid, decimal.Parse(lineid));
            if (detail == null)
            {
                return new List<VirtualAdditionQueryDTO>();
            }
            var distributeService = new DistributeService(_unity);
            distributeService.Init(detail, 0, false);
            // An owner that isn't found passes a null rule id to RegisterRule.
            distributeService.RegisterRule(_repo.GetByID<owner>(detail.OWNER_ID)?.DISTRIBUTE_RULE_ID);
            var details = distributeService.GetDetail().Select(d => new VirtualAdditionQueryDTO
            {
                SHIPPING_ORDER_ID = d.SHIPPING_ORDER_ID,
                LINE_ID = d.LINE_ID,
                CUSTOMER_ID = d.CUSTOMER_ID,
                OWNER_ID = d.OWNER_ID,
                SKU_OWNER_ID = d.SKU_OWNER_ID,
                SKU_ID = d.SKU_ID,
                ORDER_QTY = d.ORDER_QTY,
                DISTRIBUTED_QTY = d.DISTRIBUTED_QTY,
                DISTRIBUTE_QTY = d.DISTRIBUTE_QTY,
                PACK_ID = d.PACK_ID,
                PACK_QTY = d.PACK_QTY > 0 ? d.PACK_QTY : 1,
                UOM_ID = d.UOM_ID,
                EA_UOM_ID = d.EA_UOM_ID
            }).ToList();
            ConvertQty(details, true);
            return details;
        }

        /// <summary>
        /// 批量编辑长宽高: each row's length, width and height go onto its receipt line; one result a row
        /// (a failed one carries the row in DATA), and one commit for the rows found.
        /// </summary>
        public List<SyncResult> BatchMeasureReceiptDetail(List<ReceiptDetailMeasureDTO> receiptDetailMeasureList)
        {
            // A row whose line is missing gets an "N" result carrying the row in DATA and is
            // skipped; found lines are changed in place.
            var result = new List<SyncResult>();
            foreach (var item in receiptDetailMeasureList)
            {
                var detail = _repo.GetByID<receipt_detail>(item.RECEIPT_ID, item.LINE_ID);
                if (detail == null)
                {
                    result.Add(new SyncResult() { IS_OK = "N", DATA = item, DATA_ID = item.RECEIPT_ID, DATA_LINE_ID = item.LINE_ID.ToString(), ERROR_MSG = string.Format(WebUI.C.R("Inbound_000179"), item.RECEIPT_ID + "_" + item.LINE_ID) });
                    continue;
                }
                detail.LENGTH = item.LENGTH;
                detail.WIDTH = item.WIDTH;
                detail.HEIGHT = item.HEIGHT;
                detail.AutoFillModelData(_unity, true);
                _repo.Update(detail);
                result.Add(new SyncResult() { IS_OK = "Y", DATA_ID = item.RECEIPT_ID, DATA_LINE_ID = item.LINE_ID.ToString() });
            }
            // One Commit covers every found row, so a commit failure throws out of the method and
            // no results are returned, even for rows already marked "Y".
            _unitofWork.Commit();
            return result;
        }

        /// <summary>
        /// Receipt lines of the current receipt from v_receipt_detail_list, mapped to edit DTOs on
        /// first read. When none exist Processor_000045 is thrown, but the mapped result is cached
        /// before the check, so a later read returns the empty list without throwing.
        /// </summary>
        private List<ReceiptDetailEditDTO> ReceiptDetails
        {
            get
            {
                if (_receiptDetails == null)
                {
                    _receiptDetails = AutoMapperTool.Map<List<v_receipt_detail_list>, List<ReceiptDetailEditDTO>>(_repo.GetByQuery<v_receipt_detail_list>(
                            q => q.RECEIPT_ID == _order.RECEIPT_ID, true));
                    if (_receiptDetails == null || !_receiptDetails.Any())
                    {
                        throw new Exception(WebUI.C.R("Processor_000045"));
                    }
                }
                return _receiptDetails;
            }
        }
        /// <summary>
        /// No process row or an empty ORPS_GUID means lots are required. Otherwise the receiving
        /// process settings of the owner (the SKU owner if set) are searched for that GUID, and
        /// only IS_LOT_REQUIRED "Y" gives true; a matching setting with "N", or no matching
        /// setting, gives false. Process is queried again on each read.
        /// </summary>
        public bool IsLotRequired
        {
            get
            {
                if (string.IsNullOrEmpty(Process?.ORPS_GUID))
                {
                    return true;
                }
                if (_order == null)
                {
                    return true;
                }
                var ownerid = string.IsNullOrEmpty(_order.SKU_OWNER_ID) ? _order.OWNER_ID : _order.SKU_OWNER_ID;
                var req = _cacheOwner.GetOwnerRpSettings(ownerid)?.FirstOrDefault(f => f.ORPS_GUID == Process.ORPS_GUID)?.IS_LOT_REQUIRED;
                return req == "Y";
            }
        }
        /// <summary>
        /// An empty template list throws, with the texts of Subscriber_000001 and Inbound_000004
        /// joined by a comma.
        /// </summary>
        private void CheckLotTemplateDetailExist(List<lot_template_detail> lot_template_detaillist)
        {
            if (lot_template_detaillist.IsEmpty())
            {
                throw new BusinessException(WebUI.C.R("Subscriber_000001") + "," + WebUI.C.R("Inbound_000004"));
            }
        }
        /// <summary>
        /// Each line's properties named in receiptDetailCheckFields must be filled; the first null
        /// or CheckIsNull value throws Inbound_000216 with the localized property name. With no
        /// fields listed or no lines nothing is checked, and names that aren't ReceiptDetailEditDTO
        /// properties are ignored.
        /// </summary>
        private void CheckReceiptDetails(List<ReceiptDetailEditDTO> receiptDetailsList)
        {
            if (receiptDetailCheckFields.Count > 0 && receiptDetailsList.Any())
            {
                var checkprops = typeof(ReceiptDetailEditDTO).GetProperties().Where(w => receiptDetailCheckFields.Contains(w.Name)).ToList();
                foreach (var d in receiptDetailsList)
                {
                    foreach (var prop in checkprops)
                    {
                        var val = prop.GetValue(d, null);
                        if (val == null || val.ToString().CheckIsNull())
                        {
                            throw new BusinessException(string.Format(WebUI.C.R("Inbound_000216"), WebUI.C.R(prop.Name)));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Throws Inbound_000217 for the current receipt when its udf row has R_UDF16 "Y" and a
        /// non-empty R_UDF17.
        /// </summary>
        private void CheckIsToOtransfer()
        {
            if (Udf.R_UDF16 == "Y" && !string.IsNullOrEmpty(Udf.R_UDF17))
            {
                throw new BusinessException(WebUI.C.R(string.Format(WebUI.C.R("Inbound_000217"), _order.RECEIPT_ID)));
            }
        }
        #endregion

        #region ASN打印
        /// <summary>
        /// Returns null rather than an empty list when the receipt has no appointment rows, so
        /// callers must check for null.
        /// </summary>
        public List<ReceiptAppointmentDetailQueryDTO> GetReceiptAppointmentDatas(string receiptid)
        {
            var models = _repo.GetByQuery<receipt_appointment_detail>(q => q.RECEIPT_ID == receiptid, true);
            if (models != null && models.Any())
            {
                return WmsAutoMapper.Mapper.Map<List<receipt_appointment_detail>, List<ReceiptAppointmentDetailQueryDTO>>(models);
            }
            return null;
        }

        /// <summary>
        /// 计算打印标签id
        /// </summary>
        /// <param name="count"></param>
        /// <returns></returns>
        public List<ASNPrintEditDTO> CalculatePrintID(string id, int count)
        {
            // R_UDF13 of the receipt's udf row keeps the last label number issued; numbering
            // resumes after it, or at 1 when it is empty or not an integer. A label is the receipt
            // id without its first five characters (the whole id when it has five or fewer), a
            // dash, and a number of at least three digits that wraps from 999 back to 1.
            List<ASNPrintEditDTO> result = new List<ASNPrintEditDTO>();
            var udfmodel = _repo.GetByQuery<receipt_udf>(q => q.RECEIPT_ID == id, true).FirstOrDefault();
            if (udfmodel == null)
            {
                throw new Exception(WebUI.C.R("Inbound_000218"));
            }
            int start = 1;
            var lastnoStr = udfmodel.R_UDF13;
            if (!string.IsNullOrEmpty(lastnoStr))
            {
                if (!int.TryParse(lastnoStr, out start))
                {
                    start = 1;
                }
                else
                {
                    start = start + 1;
                }
            }
            // For the id "RCPT-00042" the prefix is "00042".
            var rid = id.Length > 5 ? id.Substring(5) : id;
            for (int i = 0; i < count; i++)
            {
                var nd = new ASNPrintEditDTO();
                nd.RECEIPT_ID = id;
                nd.ASN_PRINT = rid + "-" + GetNextNumber(start);
                result.Add(nd);
                start++;
                // Wrap example: last number "998" and count 3 give 00042-999, 00042-001 and
                // 00042-002, and start ends at 3.
                if (start > 999)
                {
                    start = 1;
                }
            }
            // start - 1 is the last number issued, so "002" is saved in the example; when the loop
            // ends right after a wrap start is 1 and "000" is saved, which the next call turns
            // into 001. With count 0 the previous number is saved again, or "000" when it wasn't
            // an integer.
            udfmodel.R_UDF13 = GetNextNumber(start - 1);
            _repo.Update(udfmodel);
            _unitofWork.Commit();
            return result;
        }

        /// <summary>
        /// 取得下个数
        /// </summary>
        /// <param name="number"></param>
        /// <returns></returns>
        private string GetNextNumber(int number)
        {
            // D3 pads to at least three digits: 7 gives "007", 42 gives "042", and 1000 stays
            // "1000".
            var format = "D" + "3";
            return number.ToString(format);
        }
        #endregion

        #region  收货取消
        /// <summary>
        /// 设置实收记录
        /// </summary>
        /// <param name="historyDtoList"></param>
        public void SetReceivingDetailHistoryData(List<ReceiptDetailHistoryQueryDTO> historyDtoList)
        {
            // Replaces the cached receiving records with the mapped DTOs, so later cancel steps
            // work on exactly these records instead of querying.
            _receiptDetailHistories = AutoMapperTool.Map(historyDtoList, new List<receipt_detail_history>());
        }

        /// <summary>
        /// 设置实收记录
        /// </summary>
        /// <param name="historyDtoList"></param>
        public void SetReceivingDetailHistoryData(List<receipt_detail_history> historyDtoList)
        {
            // Caches the caller's list instance itself, so later changes to that list are seen by
            // the service.
            _receiptDetailHistories = historyDtoList;
        }
        /// <summary>
        /// 设置实收记录
        /// </summary>
        /// <param name="query"></param>
        public void SetReceivingDetailsByQuery(QueryModel query)
        {
            // Filters the current receipt's receiving records with the dynamic query; _order must
            // be loaded, and an empty match is cached and then rejected by CheckReceivingQuery.
            _receiptDetailHistories = _repo.GetQueryableByQuery<receipt_detail_history>(q => q.RECEIPT_ID == _order.RECEIPT_ID).Where(query).ToList();
        }

        /// <summary>
        /// 校验明确存在记录数据中
        /// </summary>
        private void CheckReceivingQuery()
        {
            // The getter throws only when its own query finds nothing, so this check is what
            // rejects an empty list set through the Set methods or cached by an earlier failed
            // read.
            if (ReceiptDetailHistories == null || !ReceiptDetailHistories.Any())
            {
                throw new Exception(WebUI.C.R("Processor_000045"));
            }
        }
        /// <summary>
        /// 按照api参数取消
        /// </summary>
        /// <param name="receivingDto"></param>
        public void BatchCancelReceiving(ReceiptDetailHistoryDto receivingDto)
        {
            // Builds a filter from the DTO's values with GetSqlWhereByModel and applies it to the
            // receiving records of all receipts; no match throws Processor_000045.
            var sr = new SearchParameters();
            CommonMethod.GetSqlWhereByModel<ReceiptDetailHistoryDto, receipt_detail_history>(sr, receivingDto);
            var datas = _repo.GetQueryableByQuery<receipt_detail_history>(q => true).Where(sr.QueryModel).ToList();
            if (!datas.Any())
            {
                throw new BusinessException(WebUI.C.R("Processor_000045"));
            }
            // Each receipt is cancelled in its own CancelReceiving transaction, so when a later
            // receipt fails the earlier ones stay cancelled and the exception leaves the loop.
            var groups = datas.GroupBy(g => g.RECEIPT_ID);
            foreach (var g in groups)
            {
                Init(g.Key);
                // Set after Init so the cancel covers only this group's records, not every record
                // of the receipt.
                _receiptDetailHistories = g.ToList();
                CancelReceiving();
            }
        }

        /// <summary>
        /// 取消收货
        /// </summary>
        public void CancelReceiving()
        {
            #region 事务控制
            // One transaction for the whole receipt: it must exist, have status 40 or 35 and have
            // receiving records before any line is cancelled.
            using (IDbContextTransaction ts = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {

                    //检查单据
                    CheckExist();
                    //检查状态
                    CheckOrderStatus(new int[] { 40, 35 });
                    //检查收货服务
                    CheckReceivingQuery();

                    var histories = ReceiptDetailHistories;
                    var groups = histories.GroupBy(g => new { g.RECEIPT_ID, g.RECEIPT_LINE_ID });
                    foreach (var g in groups)
                    {

                        receivingProc.SetProcessData(g.Key.RECEIPT_ID, g.Key.RECEIPT_LINE_ID, true);
                        receivingProc.Cancel(g.ToList());

                    }
                    // The unit of work is committed before the transaction so its saved changes
                    // fall inside it; any exception before this point rolls back every line of the
                    // receipt.
                    _unitofWork.Commit();
                    ts.Commit();

                }
                catch (Exception ex)
                {
                    try
                    {
                        // A rollback failure is only logged at debug level, so the original
                        // exception is the one rethrown.
                        ts.Rollback();
                    }
                    catch (Exception rollex)
                    {
                        LogEx.LogDebug(rollex.Message);
                    }
                    throw ex;
                }
            }
            #endregion


        }


        /// <summary>
        /// 再次下传Mes
        /// </summary>
        /// <param name="rids"></param>
        /// <returns></returns>
        public List<SyncResult> SendMes(List<string> rids)
        {
            // Each id is loaded, checked and resent on its own, with failures reported rather than
            // thrown; DATA_LINE_ID is "1" in every result.
            var result = new List<SyncResult>();
            foreach (var rid in rids)
            {
                try
                {
                    Init(rid);
                    CheckExist();
                    // Only part-received or received receipts that came from the OMS are resent.
                    CheckOrderStatus(new int[] { ReceiptStatus.PartReceived, ReceiptStatus.Received });
                    CheckFromOMS();
                    SendOmsMessage();
                    result.Add(new SyncResult() { IS_OK = "Y", DATA_ID = rid, DATA_LINE_ID = "1" });
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult() { IS_OK = "N", DATA_ID = rid, DATA_LINE_ID = "1", ERROR_MSG = ex.Message });
                }
            }
            return result;
        }

        /// <summary>
        /// 是否是OMS的数据
        /// </summary>
        private void CheckFromOMS()
        {
            // Both the origin FromOms and an INBOUND_ID are needed; either one missing throws
            // Processor_000113.
            if (!_order.RECEIPT_FROM_SC.Equals("FromOms") || string.IsNullOrEmpty(_order.INBOUND_ID))
            {
                throw new BusinessException(WebUI.C.R("Processor_000113"));
            }
        }



        #endregion

        #region 收货费用重算
        private void CheckSyncBillingReceipt(receipt receiptModel)
        {
            // Recalculation needs a billed receipt: IS_BILLING other than "Y" throws
            // Inbound_000221.
            if ("Y" != receiptModel.IS_BILLING)
            {
                throw new BusinessException(string.Format(WebUI.C.R("Inbound_000221"), receiptModel.RECEIPT_ID));
            }
        }

        #endregion

        #region  api服务
        /// <summary>
        /// 取得 收货单模型
        /// </summary>
        /// <returns></returns>
        public receipt GetReceiptModel()
        {
            // Returns the header loaded as the current receipt, or null when none is loaded; it is
            // the same instance the service works on, so changes made to it reach later steps.
            return _order;
        }

        #endregion
    }
}
