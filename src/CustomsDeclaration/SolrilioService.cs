/*
 * Creates quality-check (QC) records for a receipt before it is put away, resets QC results on
 * chosen receipt lines, and holds the parameters used to build inventory-count detail filters.
 * CreatePreQc validates the receipt, loads its header, line, lot and SKU-rule data, and reuses or
 * creates one qc header. It inserts a qc_detail for each receipt line whose arrived quantity
 * differs from the quantity already sent to QC, then commits once at the end. RejectQc takes a
 * named lock, zeroes the QC results of the listed lines and deletes their history rows.
 * SetInvcountTaskParam must run before BuildInvcountDetailLambda, because the builder reads the
 * ids and scan info it stores.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using Autofac;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using Microsoft.EntityFrameworkCore;
using Quantum.Applications.QuantumLock;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.Inbound;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// Keeps per-instance state: cached user data, and the inventory-count parameters stored by
    /// SetInvcountTaskParam and read by later calls. A call sequence that depends on those
    /// parameters has to use the same instance.
    /// </summary>
    public class SolrilioService : ISolrilioService
    {
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private WHConfigQueryDTO _whModel;
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;
        /// <summary>
        /// The constructor already assigns _unitOfWorkWrap, so this normally returns that same
        /// wrapper. It resolves a new one only when the field is still null.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => _unitOfWorkWrap ??= _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        private ISkuPackService _skuPackService;
        private CacheOwnerInfo cacheOwnerInfo;
        private IShippingOrderService _orderService;
        public UnitOfWork<scmwmsContext> UnitOfWork { get { return _unitofWork; } }

        private DTO_LOGIN_USER_INFO _user;
        /// <summary>
        /// Reads the login user on first access and caches it. Because the check is on null, a null
        /// result is fetched again on the next read.
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (_user == null)
                {
                    _user = UserSession.UserContext.GetLoginUser();
                }

                return _user;
            }
        }

        private InvOtransferEditDTO _order;
        private string _ssid;

        /// <summary>
        /// Caches the session id per instance in the same way as LoginUser. A null id is requested
        /// again on every read.
        /// </summary>
        private string UserSSID
        {
            get
            {
                if (_ssid == null)
                {
                    _ssid = UserSession.UserContext.GetUserSessionID();
                }

                return _ssid;
            }
        }

        private InboundFunction _inboundFunction;
        private InboundCommonMethod _inboundCommonMethod;
        private DataDefaultRuleQcDetailProcessor dataDefaultProcessor;
        private NextNumGenService _nextNumberGenService;
        private bool _IsScanPick;

        /// <summary>
        /// Resolves every collaborator eagerly from the work context, so all of them share that
        /// context's scope.
        /// </summary>
        public SolrilioService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _whModel = unity.Resolve<WHConfigQueryDTO>();
            _unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _skuPackService = unity.Resolve<ISkuPackService>();
            cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            _orderService = unity.Resolve<IShippingOrderService>();
            _inboundFunction = unity.Resolve<InboundFunction>();
            _inboundCommonMethod = unity.Resolve<InboundCommonMethod>();
            dataDefaultProcessor = unity.Resolve<DataDefaultRuleQcDetailProcessor>();
            _nextNumberGenService = unity.Resolve<NextNumGenService>();
        }

        /// <summary>
        /// Rejects a receipt that is missing, has a total expected quantity of zero, is closed or
        /// cancelled, or is already marked as fully sent to QC. The null check comes first so that
        /// the later property reads are safe. The first two messages fall back to an empty string
        /// when C.R returns null.
        /// </summary>
        private void CheckReceipt(receipt order)
        {
            if (order == null)
            {
                throw new BusinessException(C.R("Inbound_000133") ?? "");
            }
            if (order.TOTAL_EXPECTED_QTY == 0)
            {
                throw new BusinessException(C.R("Inbound_000134") ?? "");
            }
            if (order.RECEIPT_STATUS_SC.Equals(CommonStatus.Closed) || order.RECEIPT_STATUS_SC.Equals(CommonStatus.Cancelled))
            {
                throw new BusinessException(C.R("Inbound_000129") ?? "");
            }
            // CreatePreQc sets this header flag once expected and arrived totals match, so after
            // that this check refuses any further pre-QC call for the receipt.
            if (order.IS_GENERATE_QC == "Y")
            {
                throw new BusinessException(C.R("InboundReceivingFunction_Check30"));
            }
        }

        /// <summary>
        /// Builds or extends the pre-receipt QC for a receipt. The receipt must pass CheckReceipt,
        /// and its receipt_process row must exist with IS_RECEIPT_PREQC set to "Y".
        /// </summary>
        public void CreatePreQc(string receiptId)
        {
            var receiptModel = _repo.GetByID<receipt>(receiptId);
            CheckReceipt(receiptModel);
            receipt_process receiptProcess = _repo.GetByID<receipt_process>(receiptId);
            if (receiptProcess == null)
            {
                throw new BusinessException(C.R("InboundReceivingFunction_Check31"));
            }
            if (receiptProcess.IS_RECEIPT_PREQC != "Y")
            {
                throw new BusinessException(C.R("InboundReceivingFunction_Check32"));
            }
            // Holds back commits so that the qc inserts and the flag changes on tracked rows stay
            // pending until ResetCommit and Commit at the end. If anything throws before then,
            // this method commits nothing.
            _unitOfWorkWrap.ProhibitCommit();

            receipt_arrival r_arrival = _repo.GetByID<receipt_arrival>(receiptId);
            receipt_trade_partner r_trade = _repo.GetByID<receipt_trade_partner>(receiptId);
            receipt_transport r_transport = _repo.GetByID<receipt_transport>(receiptId);
            // Loaded with tracking so that the IS_GENERATE_QC change on each line is saved by the
            // final commit without an explicit update.
            List<receipt_detail> receiptDetails = _repo.GetByQuery<receipt_detail>(x => x.RECEIPT_ID == receiptId, asNoTracking: false);
            // An existing qc for the receipt is reused, so repeated calls append details under the
            // same QC_ID instead of creating a second header.
            qc qcModel = _repo.Get<qc>(d => d.RECEIPT_ID == receiptModel.RECEIPT_ID, isNoTracking: false);
            var receiptLot = _repo.GetByQuery<receipt_detail_lot>(x => x.RECEIPT_ID == receiptId, asNoTracking: false);
            List<string> skuIds = receiptDetails.Select(d => d.SKU_ID).Distinct().ToList();
            // Rules for the receipt's distinct SKUs under its SKU owner are fetched in one query
            // and then matched per line in memory.
            List<sku_rule> skuRules = _repo.GetByQuery<sku_rule>(x => x.OWNER_ID == receiptModel.SKU_OWNER_ID && skuIds.Contains(x.SKU_ID), asNoTracking: false);
            try
            {
                // All four sources map into the same DTO, so where they share member names the
                // later source overwrites the earlier one. The resulting DTO is passed to the rule
                // filter for every line.
                ReceiptEditDTO recepitEdit = new ReceiptEditDTO();
                WmsAutoMapper.Mapper.Map(receiptModel, recepitEdit);
                WmsAutoMapper.Mapper.Map(r_arrival, recepitEdit);
                WmsAutoMapper.Mapper.Map(r_trade, recepitEdit);
                WmsAutoMapper.Mapper.Map(r_transport, recepitEdit);
                string receiptRemark = string.Empty;
                if (!string.IsNullOrEmpty(receiptModel.VENDOR_ID))
                {
                    var oo = _repo.GetByID<vendor>(receiptModel.VENDOR_ID);
                    if (oo != null)
                    {
                        receiptRemark = oo.IS_SKIP_QC == "Y" ? oo.SKIP_QC_REMARK : string.Empty;
                    }
                }
                // Only a newly built header gets status New and flow PreQc. Its id comes from the
                // "QC" number sequence, and it is queued for insert, not saved yet.
                if (qcModel == null)
                {
                    qcModel = new qc
                    {
                        WH_ID = receiptModel.WH_ID,
                        QC_ID = _nextNumberGenService.GenNextNumStr("QC"),
                        OWNER_ID = receiptModel.OWNER_ID,
                        SKU_OWNER_ID = receiptModel.SKU_OWNER_ID,
                        RECEIPT_ID = receiptModel.RECEIPT_ID,
                        EXTERNAL_RECEIPT_ID = receiptModel.EXTERNAL_RECEIPT_ID,
                        PO_ID = receiptModel.PO_ID,
                        INBOUND_ID = receiptModel.INBOUND_ID,
                        QC_TYPE_SC = "Normal",
                        QC_STATUS_SC = QcStatus.New,
                        QC_FLOW_SC = QcFlow.PreQc,
                        IS_RECEIVED = "N",
                        IS_QC = "Y",
                        VENDOR_ID = receiptModel.VENDOR_ID,
                        VENDOR_NAME = receiptModel.VENDOR_NAME,
                        QC_BY = UserSession.UserContext.GetLoginUser().UserID,
                        QC_DATE = DateTime.Now
                    };
                    CommonMethod.AutoFillModelData<qc>(qcModel, _unity, true, true, null);
                    CommonMethod.ConvertNULL<qc>(qcModel, true);
                    CommonMethod.CheckQty<qc>(qcModel);
                    _unitOfWorkWrap.Insert<qc>(qcModel);
                }
                //表头的IS_GENERATE_QC暂定在插入明细的时候回写
                List<qc_detail> qcDetailModels = _repo.GetByQuery<qc_detail>(d => d.RECEIPT_ID == receiptModel.RECEIPT_ID, asNoTracking: false);
                List<v_receipt_detail> v_receipt_detail = _repo.GetByQuery<v_receipt_detail>(d => d.RECEIPT_ID == receiptModel.RECEIPT_ID, asNoTracking: false);
                decimal startLineId = qcDetailModels.Any() ? qcDetailModels.Max(n => n.LINE_ID) : 0;
                foreach (var item in receiptDetails)
                {
                    // The lot row is matched by receipt line number, and its lot attributes and
                    // dates are copied onto the new detail.
                    var lots = receiptLot.FirstOrDefault(n => n.LINE_ID == item.LINE_ID);
                    qc_rule_detail ruleDetail = null;
                    var sku = skuRules.FirstOrDefault(n => n.SKU_ID == item.SKU_ID);
                    string qcRuleId = sku?.QC_RULE_ID ?? _repo.GetByID<owner>(item.OWNER_ID)?.QC_RULE_ID;
                    if (sku?.IS_QC == "N")
                    {
                        qcRuleId = string.Empty;
                    }
                    if (!string.IsNullOrEmpty(qcRuleId))
                    {
                        List<qc_rule_detail> qcRuleDetails = new List<qc_rule_detail>();
                        // Candidates must be active, QC-enabled, list the receipt type within
                        // RECEIPT_TYPE_SC, and satisfy MIN_SKU_QTY ≤ expected ≤ MAX_SKU_QTY. For
                        // example, with a range of 1 to 100, a line expecting 50 qualifies and a
                        // line expecting 150 does not.
                        qcRuleDetails = _repo.GetByQuery<qc_rule_detail>(d => d.QC_RULE_ID.Equals(qcRuleId)
                        && d.RECEIPT_TYPE_SC.Contains(receiptModel.RECEIPT_TYPE_SC)
                        && d.IS_ACTIVE.Equals("Y")
                        && d.IS_QC.Equals("Y")
                        && d.MAX_SKU_QTY >= item.EXPECTED_QTY
                        && d.MIN_SKU_QTY <= item.EXPECTED_QTY, asNoTracking: false).ToList();
                        // QcRuleDetailFilter picks the rule detail from the candidates, using the
                        // receipt DTO and the view row for this line.
                        ruleDetail = _inboundCommonMethod.QcRuleDetailFilter(_unity, qcRuleDetails, recepitEdit, WmsAutoMapper.Mapper.Map<ReceiptDetailEditDTO>(v_receipt_detail.FirstOrDefault(n => n.LINE_ID == item.LINE_ID)));
                    }
                    //只有系统计算出来待生成质检的数量有值时才进行质检信息创建
                    decimal? receiptArriveQty = qcDetailModels.Where(n => n.RECEIPT_LINE_ID == item.LINE_ID).Sum(n => n.QC_QTY);
                    // A detail is added only when arrival differs from what QC already covers.
                    // With 10 arrived and 6 already in QC, a detail for the GetDecReduce
                    // difference is added; with 10 and 10, the line is skipped.
                    if (item.ARRIVED_QTY != receiptArriveQty)
                    {
                        decimal qty = CommonMethod.GetDecReduce(item.ARRIVED_QTY, receiptArriveQty);
                        #region 自动生成质检单
                        // Expected and QC quantities both take the computed difference, and all
                        // result quantities start at zero. Lot and key lot are fixed to "N/A".
                        qc_detail qcDetailModel = new qc_detail
                        {
                            WH_ID = receiptModel.WH_ID,
                            QC_ID = qcModel.QC_ID,
                            LINE_ID = ++startLineId,
                            QC_STATUS_SC = QcStatus.New,
                            RECEIPT_ID = item.RECEIPT_ID,
                            RECEIPT_LINE_ID = item.LINE_ID,
                            RECEIVED_ID = "",
                            OWNER_ID = item.OWNER_ID,
                            SKU_OWNER_ID = item.SKU_OWNER_ID,
                            SKU_ID = item.SKU_ID,
                            SKU_NAME = item.SKU_NAME,
                            PACK_ID = item.PACK_ID,
                            UOM_ID = item.UOM_ID,
                            EA_UOM_ID = item.EA_UOM_ID,
                            PACK_QTY = item.PACK_QTY,
                            EXPECTED_QTY = qty,
                            QC_QTY = qty,
                            QC_SKIP_QTY = 0,
                            QCD_SKIP_QTY = 0,
                            QCD_QTY = 0,
                            GOOD_QTY = 0,
                            DAMAGE_QTY = 0,
                            HOLD_QTY = 0,
                            QC_RESULT_SC = "",
                            LOT = "N/A",
                            KEY_LOT = "N/A",
                            LOC = item.LOC,
                            LPN_ID = item.LPN_ID,
                            CASE_ID = item.CASE_ID,
                            LOT_ATTR01 = lots.LOT_ATTR01,
                            LOT_ATTR02 = lots.LOT_ATTR02,
                            LOT_ATTR03 = lots.LOT_ATTR03,
                            LOT_ATTR04 = lots.LOT_ATTR04,
                            LOT_ATTR05 = lots.LOT_ATTR05,
                            LOT_ATTR06 = lots.LOT_ATTR06,
                            LOT_ATTR07 = lots.LOT_ATTR07,
                            LOT_ATTR08 = lots.LOT_ATTR08,
                            LOT_ATTR09 = lots.LOT_ATTR09,
                            LOT_ATTR10 = lots.LOT_ATTR10,
                            LOT_ATTR11 = lots.LOT_ATTR11,
                            LOT_ATTR12 = lots.LOT_ATTR12,
                            LOT_ATTR13 = lots.LOT_ATTR13,
                            LOT_ATTR14 = lots.LOT_ATTR14,
                            LOT_ATTR15 = lots.LOT_ATTR15,
                            LOT_ATTR16 = lots.LOT_ATTR16,
                            LOT_ATTR17 = lots.LOT_ATTR17,
                            LOT_ATTR18 = lots.LOT_ATTR18,
                            LOT_ATTR19 = lots.LOT_ATTR19,
                            LOT_ATTR20 = lots.LOT_ATTR20,
                            LOT_ATTR21 = lots.LOT_ATTR21,
                            LOT_ATTR22 = lots.LOT_ATTR22,
                            LOT_ATTR23 = lots.LOT_ATTR23,
                            LOT_ATTR24 = lots.LOT_ATTR24,
                            LOT_ATTR25 = lots.LOT_ATTR25,
                            LOT_ATTR26 = lots.LOT_ATTR26,
                            LOT_ATTR27 = lots.LOT_ATTR27,
                            LOT_ATTR28 = lots.LOT_ATTR28,
                            LOT_ATTR29 = lots.LOT_ATTR29,
                            LOT_ATTR30 = lots.LOT_ATTR30,
                            FACTORY_CODE = lots.FACTORY_CODE,
                            STORAGE_LOCATION = lots.STORAGE_LOCATION,
                            EXTERNAL_LOT = lots.EXTERNAL_LOT,
                            PRODUCE_DATE = lots.PRODUCE_DATE,
                            EXPIRE_DATE = lots.EXPIRE_DATE,
                            SKU_PROPERTY = lots.SKU_PROPERTY,
                            RECEIPT_DATE = item.RECEIPT_DATE,
                            VENDOR_ID = item.VENDOR_ID,
                            VOLUME = item.VOLUME,
                            GROSS_WGT = item.GROSS_WGT,
                            NET_WGT = item.NET_WGT,
                            UNIT_PRICE = item.UNIT_PRICE,
                            QC_RULE_ID = ruleDetail == null ? "" : ruleDetail.QC_RULE_ID,
                            QC_RULE_LINE_ID = ruleDetail == null ? 0 : ruleDetail.LINE_ID
                        };
                        // The default-rule processor is initialised per line with that line's
                        // owner. SKU data and defaults are applied only when that owner has
                        // settings.
                        dataDefaultProcessor.Init(qcDetailModel.OWNER_ID, null);
                        if (dataDefaultProcessor.HasSetting)
                        {
                            cacheOwnerInfo.RegisterSku(qcDetailModel.OWNER_ID, qcDetailModel.SKU_ID);
                            dataDefaultProcessor.SetSkuData(cacheOwnerInfo.BuildDTO());
                            dataDefaultProcessor.SetQcDetailData(qcDetailModel);
                            dataDefaultProcessor.SetDataDefault<qc_detail>(qcDetailModel);
                        }
                        CommonMethod.AutoFillModelData<qc_detail>(qcDetailModel, _unity, true, true, null);
                        CommonMethod.ConvertNULL<qc_detail>(qcDetailModel, true);
                        CommonMethod.CheckQty<qc_detail>(qcDetailModel);
                        _unitOfWorkWrap.Insert<qc_detail>(qcDetailModel);
                        // Marks the receipt line itself. The header flag is decided separately
                        // below from the quantity totals.
                        item.IS_GENERATE_QC = "Y";
                        #endregion
                    }
                }
                // The header is flagged only when the summed expected and arrived quantities
                // match. For example, expected 10+5=15 with arrived 10+3=13 leaves it open for
                // another call, while arrived 15 flags it and CheckReceipt then refuses further
                // calls.
                if (receiptDetails.Sum(n => n.EXPECTED_QTY) == receiptDetails.Sum(n => n.ARRIVED_QTY))
                {
                    receiptModel.IS_GENERATE_QC = "Y";
                }
                // Only a reused header can be Complete here, since a new one starts as New. Such a
                // header is reopened to Processing, the receipt process step with code 45 is set
                // back to Processing with its end date cleared, and the step status is written
                // into the operation-flow JSON.
                if (qcModel.QC_STATUS_SC == QcStatus.Complete)
                {
                    qcModel.QC_STATUS_SC = QcStatus.Processing;
                    //质检步骤开始执行
                    receipt_process_list receiptProcessList = _repo.Get<receipt_process_list>(n => n.RECEIPT_ID == receiptId && n.EXECUTE_RPSTEP_SC == 45, isNoTracking: false);
                    receiptProcessList.EXECUTE_E_DATE = null;
                    receiptProcessList.PROCESS_STATUS = ProcessStatus.Processing;
                    CommonMethod.AutoFillModelData<receipt_process_list>(receiptProcessList, _unity, true, true, null);

                    receipt_process model = _repo.GetByID<receipt_process>(receiptId);
                    model.RECEIPT_OPERATION_FLOW = CommonMethod.JsonGenerateOperationFlowStatus(model.RECEIPT_OPERATION_FLOW, receiptProcessList.EXECUTE_RPSTEP_SC, receiptProcessList.PROCESS_STATUS);
                }
                // Lifts the hold set at the start, then commits the queued inserts together with
                // all tracked changes in one call.
                _unitOfWorkWrap.ResetCommit();
                _unitOfWorkWrap.Commit();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Inventory-count context set by SetInvcountTaskParam and read by SetInvCount,
        /// CheckInvcountExist and BuildInvcountDetailLambda.
        /// </summary>
        private string _invcountDetailType;
        private string _invCountId;
        private inv_count _invCount;
        private SysCodeSetting _InvcountStatus;
        private SysCodeSetting _invcountMode;
        private string _invcountTaskId;
        private string _loc, _skuId, _ownerId;
        private InvCountScanPara _scanInfo;

        /// <summary>
        /// Stores the count context for later calls. It also clears the cached count and the cached
        /// detail list, so neither carries over from a previous count id.
        /// </summary>
        public void SetInvcountTaskParam(string invcountDetailType, string invcountId, string loc = null, InvCountScanPara scanInfo = null,
            string invCountTaskId = null, string ownerId = null, string skuId = null, InvCountEditDTO invCountEditDTO = null)
        {
            _invcountDetailType = invcountDetailType;
            _invCountId = invcountId;
            _loc = loc;
            _scanInfo = scanInfo;
            _invcountTaskId = invCountTaskId;
            _ownerId = ownerId;
            _skuId = skuId;
            _canInvCountTaskDatas = null;
            _invCount = null;
            _invCountEditDTO = invCountEditDTO;
        }

        /// <summary>
        /// Must run before CheckInvcountExist, which only inspects the loaded field.
        /// </summary>
        private void SetInvCount()
        {
            _invCount = _repo.GetByID<inv_count>(_invCountId);
        }


        private void CheckInvcountExist()
        {
            if (_invCount == null)
            {
                // The message includes the count id that was requested.
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000095"), _invCountId));
            }
        }

        /// <summary>
        /// Cached count details. SetInvcountTaskParam resets the cache to null whenever new
        /// parameters are stored.
        /// </summary>
        List<inv_count_detail> _canInvCountTaskDatas;

        private InvCountEditDTO _invCountEditDTO;

        /// <summary>
        /// The base condition fixes the count id and detail type. Because the lambda reads these
        /// fields through the instance, it uses whatever values they hold when it is evaluated.
        /// _scanInfo must be non-null, so SetInvcountTaskParam has to be given scan info first.
        /// Each non-empty scan value adds one condition.
        /// </summary>
        private DefaultLambdaExpression<inv_count_detail> BuildInvcountDetailLambda()
        {
            DefaultLambdaExpression<inv_count_detail> lambda = new DefaultLambdaExpression<inv_count_detail>(
                n => n.INVCOUNT_ID == _invCountId && n.INVCOUNT_DETAIL_TYPE == _invcountDetailType);
            if (!string.IsNullOrEmpty(_scanInfo.receiptid))
            {
                lambda.Append("RECEIPT_ID", _scanInfo.receiptid);
            }
            if (!string.IsNullOrEmpty(_scanInfo.externallot))
            {
                lambda.Append("EXTERNAL_LOT", _scanInfo.externallot);
            }
            if (!string.IsNullOrEmpty(_scanInfo.skuproperty))
            {
                lambda.Append("SKU_PROPERTY", _scanInfo.skuproperty);
            }
            if (!string.IsNullOrEmpty(_loc))
            {
                lambda.Append("LOC", _loc);
            }
            if (!string.IsNullOrEmpty(_scanInfo.skuid))
            {
                lambda.Append("SKU_ID", _scanInfo.skuid);
            }
            if (!string.IsNullOrEmpty(_scanInfo.lpnId))
            {
                lambda.Append("LPN_ID", _scanInfo.lpnId);
            }
            if (!string.IsNullOrEmpty(_scanInfo.lot))
            {
                lambda.Append("LOT", _scanInfo.lot);
            }
            if (!string.IsNullOrEmpty(_scanInfo.keylot))
            {
                lambda.Append("KEY_LOT", _scanInfo.keylot);
            }
            // Dates are added only when they have a value, so a missing date does not narrow the
            // filter.
            if (_scanInfo.producedate.HasValue)
            {
                lambda.Append("PRODUCE_DATE", _scanInfo.producedate);
            }
            if (_scanInfo.expiredate.HasValue)
            {
                lambda.Append("EXPIRE_DATE", _scanInfo.expiredate);
            }
            // Lot attributes 01 to 15 go through Contains rather than Append. For example, a scan
            // with skuid "A" and lotattr01 "X" yields the count and type conditions, an Append on
            // SKU_ID and a Contains on LOT_ATTR01.
            if (!string.IsNullOrEmpty(_scanInfo.lotattr01))
            {
                lambda.Contains("LOT_ATTR01", _scanInfo.lotattr01);
            }
            if (!string.IsNullOrEmpty(_scanInfo.lotattr02))
            {
                lambda.Contains("LOT_ATTR02", _scanInfo.lotattr02);
            }
            if (!string.IsNullOrEmpty(_scanInfo.lotattr03))
            {
                lambda.Contains("LOT_ATTR03", _scanInfo.lotattr03);
            }
            if (!string.IsNullOrEmpty(_scanInfo.lotattr04))
            {
                lambda.Contains("LOT_ATTR04", _scanInfo.lotattr04);
            }
            if (!string.IsNullOrEmpty(_scanInfo.lotattr05))
            {
                lambda.Contains("LOT_ATTR05", _scanInfo.lotattr05);
            }
            if (!string.IsNullOrEmpty(_scanInfo.lotattr06))
            {
                lambda.Contains("LOT_ATTR06", _scanInfo.lotattr06);
            }
            if (!string.IsNullOrEmpty(_scanInfo.lotattr07))
            {
                lambda.Contains("LOT_ATTR07", _scanInfo.lotattr07);
            }
            if (!string.IsNullOrEmpty(_scanInfo.lotattr08))
            {
                lambda.Contains("LOT_ATTR08", _scanInfo.lotattr08);
            }
            if (!string.IsNullOrEmpty(_scanInfo.lotattr09))
            {
                lambda.Contains("LOT_ATTR09", _scanInfo.lotattr09);
            }
            if (!string.IsNullOrEmpty(_scanInfo.lotattr10))
            {
                lambda.Contains("LOT_ATTR10", _scanInfo.lotattr10);
            }
            if (!string.IsNullOrEmpty(_scanInfo.lotattr11))
            {
                lambda.Contains("LOT_ATTR11", _scanInfo.lotattr11);
            }
            if (!string.IsNullOrEmpty(_scanInfo.lotattr12))
            {
                lambda.Contains("LOT_ATTR12", _scanInfo.lotattr12);
            }
            if (!string.IsNullOrEmpty(_scanInfo.lotattr13))
            {
                lambda.Contains("LOT_ATTR13", _scanInfo.lotattr13);
            }
            if (!string.IsNullOrEmpty(_scanInfo.lotattr14))
            {
                lambda.Contains("LOT_ATTR14", _scanInfo.lotattr14);
            }
            if (!string.IsNullOrEmpty(_scanInfo.lotattr15))
            {
                lambda.Contains("LOT_ATTR15", _scanInfo.lotattr15);
            }
            return lambda;
        }

        public void RejectQc(string receiptId, string receiptLineId, string remark)
        {
            qc qcModel = _repo.Get<qc>(d => d.RECEIPT_ID == receiptId, isNoTracking: true);
            if (qcModel == null)
            {
                throw new Exception(string.Format("{0},质检单信息不存在或已被删除!", receiptId));
            }
            if (qcModel.QC_STATUS_SC.Equals(CommonStatus.Closed))
            {
                throw new Exception(string.Format("{0},质检单为【关闭】状态,不能取消质检!", qcModel.QC_ID));
            }
            string[] receiptLineIDs = receiptLineId.Split(",", StringSplitOptions.RemoveEmptyEntries);
            // These details are read without tracking, which is why each one is saved below
            // through an explicit Update.
            List<qc_detail> removeQcDetails = _repo.GetQueryableByQuery<qc_detail>(d =>
            d.RECEIPT_ID == receiptId
            && receiptLineIDs.Contains(d.RECEIPT_LINE_ID.ToString()), isNoTracking: true).ToList();
            List<SyncResult> syncResults = new List<SyncResult>();
            var receiptDetailRepo = _unity.Resolve<CrudRepository<receipt_detail>>();
            var qcDetailRepo = _unity.Resolve<CrudRepository<qc_detail>>();
            var qcHistoryDetailRepo = _unity.Resolve<CrudRepository<qc_detail_history>>();
            var processRepo = _unity.Resolve<CrudRepository<receipt_process>>();
            var InboundService = _unity.Resolve<InboundFunction>();
            var InboundCommonMethod = _unity.Resolve<InboundCommonMethod>();
            var unitOfWorkWrap = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            // The lock is keyed by QC_ID and scoped to the warehouse. Every change happens after
            // Lock() returns and inside this using block, which disposes the manager only after
            // the commit.
            using (var quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager<ReceiptOperationDesc>("QcDetailHistory", qcModel.QC_ID))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                quantumLockManager.SetExpireTime(10000);
                quantumLockManager.Lock();
                // This is the same wrapper CreatePreQc uses, so commits are held back here in the
                // same way.
                UnitOfWorkWrap.ProhibitCommit();
                #region 清理质检明细
                // Receipt lines are loaded with tracking, so clearing their rejected quantity and
                // damage reason below needs no Update call.
                var recepitDetails = receiptDetailRepo.GetByQuery(n => receiptId == n.RECEIPT_ID && receiptLineIDs.Contains(n.LINE_ID.ToString()), asNoTracking: false);
                foreach (var item in removeQcDetails)
                {
                    item.DAMAGE_QTY = 0;
                    item.GOOD_QTY = 0;
                    item.QCD_QTY = 0;
                    item.GOOD_SKIP_QTY = 0;
                    item.QCD_SKIP_QTY = 0;
                    // QC quantity goes back to expected minus the skipped quantity. For example,
                    // expected 10 with 2 skipped gives 8. The remark is stored on each detail.
                    item.QC_QTY = item.EXPECTED_QTY - item.QC_SKIP_QTY;
                    item.QC_RESULT_SC = "";
                    item.QC_STATUS_SC = QcStatus.New;
                    item.QCD_REMARK = remark;
                    qcDetailRepo.Update(item);
                }
                List<decimal> lineids = removeQcDetails.Select(s => s.LINE_ID).ToList();
                // History rows are matched on QC line numbers taken from the reset details, not on
                // receipt line numbers.
                qcHistoryDetailRepo.BatchDelete(n => n.QC_ID.Equals(qcModel.QC_ID) && lineids.Contains(n.QC_LINE_ID));
                foreach (var item in recepitDetails.Where(n => n.RECEIPT_ID.Equals(receiptId)))
                {
                    item.REJECTED_QTY = 0;
                    item.DAMAGE_REASON_SC = "";
                }
                #endregion
                List<SyncResult> notOkResults = syncResults.FindAll(d => d.IS_OK == "N");
                if (notOkResults != null && notOkResults.Any())
                {
                    throw new Exception(string.Join(",", notOkResults.Select(d => d.ERROR_MSG)));
                }
                // The commit runs while the lock is still held, inside the using block.
                AppServiceCommon.Commit(_unity, () =>
                {
                });
            }
        }

        private void RunWarehouseTask()
        {
            var taskContext = new TaskContextWithWh(_unity);
            TaskContextExtensions.RunAsync(taskContext, context =>
            {
            });
        }
    }
}
