/*
 * Abstract base for the QC processing flows of one receipt. Init or SetQcID binds a receipt id,
 * registers it on the shared receipt-related data and loads the QC header and its detail history,
 * preferring cached data over the repository, then clears per-receipt flags. Create queues a new
 * header, and CreateDetails asks the subclass hooks for lines, applies owner data-default rules
 * and queues their insert. DeleteDetails removes lines only while they are New. Sampling
 * quantities come from the SKU or owner QC rule. Changes are queued on unitOfWork, except in the
 * return-shipping methods, which commit inside their own database transaction.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;

using SCM.WMS7.Model.Views;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Define;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using SCM.WMS7.Service.Common.Processor.DataCentral;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Inbound.OrderCross;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Data;
using SCM.WMS7.Service.Common.Processor.InboundToOuntBound;
using SCM.WMS7.Contract.WMS7.IService.Shipping;
using SCM.WMS7.Contract.WMS7.IService.Inventory;
using SCM.WMS7.Service.Common.Processor.SerialManage;

namespace SCM.WMS7.Service.Inbound.Qc
{
    using AutoMapper = SCM.WMS7.DTO.AutoMapper;
    public abstract partial class QcBaseProcessService : IQcProcessService, IQcProcessProvider, IHasReceiptRelatedData, IHasWhService
    {
        protected IWmsWorkContext unity;
        private CrudRepositoryBase repo;//only for query
        protected UnitOfWorkWrap<scmwmsContext> unitOfWork;//for query or save
        /// <summary>
        /// The raw unit of work whose DataContext opens the database transactions in the
        /// return-shipping methods; the saves themselves still go through unitOfWork.
        /// </summary>
        protected UnitOfWork<scmwmsContext> _unitOfWork;
        protected CacheOwnerInfo ownerData;
        private CacheParterData parterData;
        private CacheRuleInfo ruleData;
        private ReceiptRelatedData relatedData;
        /// <summary>
        /// Resolved lazily on first use unless SetRelatedData supplied an instance first. Receipt,
        /// ReceiptDetail, the QC header and the process rows are all read through it.
        /// </summary>
        protected ReceiptRelatedData RelatedData => relatedData ??= unity.Resolve<CacheReceiptRelatedData>();

        protected BaseService baseService;
        protected qc order;
        private List<qc_detail_history> history;
        /// <summary>
        /// Cached vendor-exemption result: null until IsExemption is first read, and Reset does not
        /// clear it.
        /// </summary>
        private bool? isExemption;
        /// <summary>
        /// While true, CreateDetails throws when the subclass generates no lines.
        /// SetNoCheckDetailIsExist turns it off so that an empty result simply returns.
        /// </summary>
        private bool CheckQcDetailIsExist = true;
        private ReceiptEditDTO orderDTO;
        private DTO_LOGIN_USER_INFO _loginUser;
        protected WHConfigQueryDTO _whModel;
        private BaseInfoService _baseInfoService;
        protected DataDefaultRuleQcDetailProcessor dataDefaultProcessor;
        protected DataDefaultRuleQcProcessor dataDefaultQcProcessor;
        /// <summary>
        /// Lines generated by the latest CreateDetails. RefreshOrderStatus reopens a completed QC
        /// only when this list is non-empty.
        /// </summary>
        private List<qc_detail> nowSaveQcDetails;

        protected QcBaseProcessService(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.unitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this._unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            this.ownerData = unity.Resolve<CacheOwnerInfo>();
            this.parterData = unity.Resolve<CacheParterData>();
            this.ruleData = unity.Resolve<CacheRuleInfo>();
            this.baseService = unity.Resolve<BaseService>();
            // _whModel is fetched once here, whereas the WhConfig property calls GetWh again on
            // every read.
            this._whModel = CommonMethod.GetWh(unity);
            this._baseInfoService = unity.Resolve<BaseInfoService>();
            this.dataDefaultProcessor = unity.Resolve<DataDefaultRuleQcDetailProcessor>();
            this.dataDefaultQcProcessor = unity.Resolve<DataDefaultRuleQcProcessor>();
        }

        /// <summary>
        /// Flow is written into QC_FLOW_SC of a created header and compared by IsFlow. Step picks
        /// the receipt process row that RefreshOrderStatus reopens.
        /// </summary>
        public abstract string Flow { get; }
        protected abstract int Step { get; }

        protected abstract List<qc_detail> GetProcessDetailData();
        protected abstract void AttachReceiptDetailInfos();
        protected abstract void DetachReceiptDetailInfos();
        protected abstract List<qc_detail> GenrateDetails();
        /// <summary>
        /// Subclass hooks used by CreateDetails and DeleteDetails. LoadProcessData runs first, then
        /// GenrateDetails or GetProcessDetailData supplies the lines. Attach or
        /// DetachReceiptDetailInfos runs after the insert or delete is queued.
        /// </summary>
        public abstract void LoadProcessData();

        protected DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (_loginUser == null)
                {
                    // Fetched once per service instance; later reads reuse it.
                    _loginUser = UserContext.GetLoginUser();
                }
                return _loginUser;
            }
        }

        public string ReceiptId { get; private set; }

        /// <summary>
        /// Set true only by CreateDetails and cleared by Reset; RefreshOrderStatus acts only while
        /// it is true.
        /// </summary>
        protected bool IsForward { get; private set; }

        public WHConfigQueryDTO WhConfig
        {
            get
            {
                return CommonMethod.GetWh(unity);
            }
        }

        /// <summary>
        /// Both are read through RelatedData on every access, so they follow whichever receipt was
        /// last registered.
        /// </summary>
        private receipt Receipt { get { return RelatedData.GetOrder(); } }
        private receipt_detail ReceiptDetail { get { return RelatedData.GetDetail(); } }

        /// <summary>
        /// QC資料
        /// </summary>
        public qc Order
        {
            get { return order; }
            private set { order = value; }
        }
        /// <summary>
        /// qc_detail的歷史紀錄
        /// </summary>
        public List<qc_detail_history> DetailHistory
        {
            get { return history; }
            private set { history = value; }
        }
        /// <summary>
        /// Create sets this true, and GetMaxLineId then returns 0 without querying the database.
        /// </summary>
        public bool IsCreateOrder { get; private set; }
        public bool IsExemption
        {
            get
            {
                if (!isExemption.HasValue)
                {
                    isExemption = IsVendorExemption();
                }
                return isExemption.Value;
            }
        }
        private ReceiptEditDTO OrderDTO
        {
            get
            {
                // Mapped on first read from the v_receipt_list row for ReceiptId, and only when
                // the receipt exists. Reset clears it, so the next receipt is mapped again.
                if (orderDTO == null && Receipt != null)
                {
                    orderDTO = AutoMapper.BuilderDTO<ReceiptEditDTO>(repo.Get<v_receipt_list>(n => n.RECEIPT_ID == ReceiptId, true));
                }
                return orderDTO;
            }
        }

        public CrudRepositoryBase Repo
        {
            get { return repo; }
        }

        /// <summary>
        /// 是否同一Flow
        /// </summary>
        /// <param name="qcflow"></param>
        /// <returns></returns>
        public bool IsFlow(string qcflow)
        {
            return Flow == qcflow;
        }

        /// <summary>
        /// 取得供應商是否免檢
        /// </summary>
        /// <returns></returns>
        private bool IsVendorExemption()
        {
            // A vendor missing from the cache counts as not exempt. Only IS_SKIP_QC equal to "Y"
            // exempts the vendor.
            vendor vendorData = parterData.GetVendor(Receipt.VENDOR_ID);
            //chk vendor 是否為免檢 
            return vendorData == null ? false : vendorData.IS_SKIP_QC == "Y";
        }

        /// <summary>
        /// 初始化QC
        /// </summary>
        /// <param name="receiptId"></param>
        public void Init(string receiptId)
        {
            // ReceiptId is registered before Receipt is read, because Receipt resolves through the
            // registered related data.
            ReceiptId = receiptId;
            this.RelatedData.Register(receiptId);

            if (Receipt != null)
            {
                // The cached QC header is preferred; the repository is queried only when the cache
                // has none.
                qc qcData = RelatedData.GetQc();
                if (qcData == null)
                {
                    qcData = repo.Get<qc>(n => n.RECEIPT_ID == ReceiptId, false);
                }
                Order = qcData;
            }

            if (Order != null)
            {
                // n => true takes every history row the related data holds. Only a null list, not
                // an empty one, triggers the fallback query by QC_ID.
                List<qc_detail_history> qc_historys = RelatedData.GetQcDetailHistory(n => true);
                if (qc_historys == null)
                {
                    qc_historys = repo.GetByQuery<qc_detail_history>(c => c.QC_ID == Order.QC_ID, true, false);

                }
                DetailHistory = qc_historys;
            }

            // Reset runs last, so flags from an earlier receipt do not carry into this one.
            Reset();
        }

        /// <summary>
        /// Takes the header as given and reads the history only from the related data, with no
        /// repository fallback. qcData must not be null, because its RECEIPT_ID is read first.
        /// </summary>
        public void Init(qc qcData)
        {
            ReceiptId = qcData.RECEIPT_ID;
            this.RelatedData.Register(ReceiptId);
            Order = qcData;
            if (Order != null)
            {

                DetailHistory = RelatedData.GetQcDetailHistory(q => true);
            }

            Reset();
        }

        /// <summary>
        /// 補足QC_ID
        /// </summary>
        /// <param name="id"></param>
        public void SetQcID(string id)
        {
            // id must name an existing QC header, because Order.RECEIPT_ID is read right after.
            // DetailHistory is not reloaded here.
            Order = repo.Get<qc>(n => n.QC_ID == id, false);
            ReceiptId = Order.RECEIPT_ID;
            RelatedData.Register(ReceiptId);
            Reset();
        }

        /// <summary>
        /// Virtual. The base clears the mapped receipt DTO, IsForward and IsCreateOrder on each
        /// Init and SetQcID.
        /// </summary>
        protected virtual void Reset()
        {
            orderDTO = null;
            IsForward = false;
            IsCreateOrder = false;
        }

        /// <summary>
        /// 創建QC單
        /// </summary>
        /// <returns></returns>
        public string Create()
        {
            this.IsCreateOrder = true;
            // The checks run in order: the receipt exists, it has no QC header yet, and it is not
            // Cancelled. Any failure throws BusinessException before anything is queued.
            CheckReceiptExist();

            CheckAleadyExist();

            CheckReceiptStatus();

            var generateOrder = Generate();
            Order = generateOrder;
            // The insert is only queued. SetDataDefault next modifies this same instance before
            // any commit by the caller.
            unitOfWork.Insert<qc>(generateOrder);
            SetDataDefault(generateOrder);
            this.AttachReceipt();
            SaveMessage();
            return generateOrder.QC_ID;
        }

        /// <summary>
        /// The QC header of the receipt, in this service's flow, as InboundFunction builds one for received goods.
        /// </summary>
        private qc Generate()
        {
            // Copies the receipt's keys, owner and vendor into a New header with type "Normal" and
            // this subclass's flow. QC_ID comes from the "QC" number sequence, and QC_BY/QC_DATE
            // are the login user and the current time.
            var generateOrder = new qc
            {
                WH_ID = Receipt.WH_ID,
                QC_ID = unity.Resolve<NextNumGenService>().GenNextNumStr("QC", WhConfig),
                OWNER_ID = Receipt.OWNER_ID,
                SKU_OWNER_ID = Receipt.SKU_OWNER_ID,
                RECEIPT_ID = Receipt.RECEIPT_ID,
                EXTERNAL_RECEIPT_ID = Receipt.EXTERNAL_RECEIPT_ID,
                PO_ID = Receipt.PO_ID,
                INBOUND_ID = Receipt.INBOUND_ID,
                QC_TYPE_SC = "Normal",
                QC_STATUS_SC = QcStatus.New,
                QC_FLOW_SC = Flow,
                IS_QC = "Y",
                VENDOR_ID = Receipt.VENDOR_ID,
                VENDOR_NAME = Receipt.VENDOR_NAME,
                QC_BY = LoginUser.UserID,
                QC_DATE = DateTime.Now
            };
            CommonMethod.AutoFillModelData(generateOrder, unity);
            return generateOrder;
        }

        /// <summary>
        /// The event message of a created QC order: none is due. The event codes (Tools/StandardEventCode.cs) have no
        /// QC-create code (only QC_DETAIL_HISTORY_CONFIRM, which the confirmation registers), and the inbound flow
        /// processors' own SaveMessage (InboundFlowAbstratorProcessor) is empty by design: the inbound steps show their
        /// messages where they are handled. So creating the order sends nothing and goes on.
        /// </summary>
        private void SaveMessage()
        {
        }

        /// <summary>
        /// Only owners with a default-rule setting are changed. The processor gets the receipt DTO
        /// and the header before it writes defaults into the header.
        /// </summary>
        public void SetDataDefault(qc order)
        {
            this.dataDefaultQcProcessor.Init(order.OWNER_ID);
            if (this.dataDefaultQcProcessor.HasSetting)
            {
                this.dataDefaultQcProcessor.SetReceiptData(this.OrderDTO);
                this.dataDefaultQcProcessor.SetQcData(order);
                this.dataDefaultQcProcessor.SetDataDefault(order);
            }
        }

        /// <summary>
        /// Receipt進QC 單據
        /// </summary>
        private void AttachReceipt()
        {
            Receipt.IS_GENERATE_QC = "Y";
        }

        private void CheckReceiptExist()
        {
            if (this.Receipt == null)
            {
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("QcBaseProcessService_Check1"), Quantum.FrameWorkCore.WebUI.C.R("RECEIPT_ID"), ReceiptId));
            }
        }

        private void CheckAleadyExist()
        {
            // After Init, Order is non-null when the receipt already has a QC header, so Create
            // refuses to make a second one.
            if (this.Order != null)
            {
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("QcBaseProcessService_Check2"), Quantum.FrameWorkCore.WebUI.C.R("RECEIPT_ID"), ReceiptId));
            }
        }
        protected void CheckExist()
        {
            if (this.Order == null)
            {
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("QcBaseProcessService_Check3"), Quantum.FrameWorkCore.WebUI.C.R("RECEIPT_ID"), ReceiptId));
            }
        }
        /// <summary>
        /// 驗證單據是否已取消
        /// </summary>
        private void CheckReceiptStatus()
        {
            if (this.Receipt.RECEIPT_STATUS_SC == CommonStatus.Cancelled)
            {
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("QcBaseProcessService_Check4"), Quantum.FrameWorkCore.WebUI.C.R("RECEIPT_ID"), ReceiptId));
            }
        }

        /// <summary>
        /// 產生QCDetail
        /// </summary>
        public void CreateDetails()
        {
            // Marks this call as adding lines, which ResetOrderStatus needs in order to reopen a
            // completed QC.
            IsForward = true;

            CheckReceiptExist();

            CheckExist();

            CheckReceiptStatus();

            LoadProcessData();

            var details = GenrateDetails();

            // With the check on, an empty list throws. With it off, the empty list returns below
            // without any insert, defaults or attach.
            CheckHasDetails(details);
            if (!details.Any())
            {
                return;
            }
            // Remembered so that RefreshOrderStatus can see lines were added by this call.
            this.nowSaveQcDetails = details;
            this.SetDataDefault(details);
            unitOfWork.Insert<qc_detail>(details);
            AttachReceiptDetailInfos();
        }

        public void SetDataDefault(List<qc_detail> details)
        {
            // The processor is re-initialised for each line's own owner. When that owner has
            // settings, the SKU, receipt, receipt detail, QC header and line are passed in before
            // defaults are written to the line.
            foreach (var item in details)
            {
                this.dataDefaultProcessor.Init(item.OWNER_ID);
                if (this.dataDefaultProcessor.HasSetting)
                {
                    this.ownerData.RegisterSku(item.OWNER_ID, item.SKU_ID);
                    this.dataDefaultProcessor.SetSkuData(this.ownerData.BuildDTO());
                    this.dataDefaultProcessor.SetReceiptData(this.OrderDTO);
                    this.dataDefaultProcessor.SetReceiptDetailData(AutoMapper.BuilderDTO<ReceiptDetailEditDTO>(this.ReceiptDetail));
                    this.dataDefaultProcessor.SetQcData(order);
                    this.dataDefaultProcessor.SetQcDetailData(item);
                    this.dataDefaultProcessor.SetDataDefault(item);
                }
            }
        }


        /// <summary>
        /// 刷新 QC order 狀態
        /// </summary>
        public void ResetOrderStatus()
        {
            RefreshOrderStatus();
        }
        /// <summary>
        /// 修改Order狀態
        /// </summary>
        /// <returns></returns>
        private void RefreshOrderStatus()
        {
            // When CreateDetails added lines to a QC that was Complete, the header goes back to
            // Processing. Its Step process row also goes to Processing with no end date, and the
            // operation flow is rebuilt. In every other case nothing changes.
            if (IsForward && nowSaveQcDetails != null && nowSaveQcDetails.Any()
                && order.QC_STATUS_SC == QcStatus.Complete)
            {
                order.QC_STATUS_SC = QcStatus.Processing;
                // GetProcess(Step) must return a row here, because its fields are set without a
                // null check.
                var process = this.RelatedData.GetProcess(this.Step);
                process.PROCESS_STATUS = ProcessStatus.Processing;//QC中
                process.EXECUTE_E_DATE = null;
                UpdateOrderFlow();
            }
        }

        /// <summary>
        /// 刪除QCDetail
        /// </summary>
        public void DeleteDetails()
        {
            CheckReceiptExist();

            CheckExist();

            CheckReceiptStatus();

            LoadProcessData();

            var details = GetProcessDetailData();

            // Any line not in New status stops the whole delete, with its LINE_ID in the message,
            // before anything is queued.
            CheckDetailStatusCanDelete(details);

            unitOfWork.Delete<qc_detail>(details);
            DetachReceiptDetailInfos();
        }

        private void CheckDetailStatusCanDelete(List<qc_detail> details)
        {
            foreach (var item in details)
            {
                if (item.QC_STATUS_SC != QcStatus.New)
                {
                    throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("QcBaseProcessService_Check5"), Quantum.FrameWorkCore.WebUI.C.R("RECEIPT_ID"), ReceiptId, item.LINE_ID));
                }
            }
        }

        private void CheckHasDetails(List<qc_detail> details)
        {
            if (CheckQcDetailIsExist)
            {
                if (details.Count == 0)
                {
                    throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("QcBaseProcessService_Check6"), Quantum.FrameWorkCore.WebUI.C.R("RECEIPT_ID"), ReceiptId));
                }
            }
        }

        /// <summary>
        /// The QC rule line that sets a QC line's sampling: from the SKU's QC rule (the owner's
        /// when the SKU has none; none when the SKU is not checked), the active checking lines for
        /// the receipt type whose SKU quantity range holds the quantity to check, narrowed by the
        /// rule filters (as InboundFunction.CreateReceiptQc picks it).
        /// </summary>
        protected qc_rule_detail GetCalcQCQtyRuleDetail(qc_detail detail)
        {
            var skuRule = ownerData.GetSkuRule(detail.OWNER_ID, detail.SKU_ID);
            // A SKU rule with IS_QC "N" skips QC. A missing SKU rule does not skip it and falls
            // back to the owner's QC_RULE_ID.
            if (skuRule?.IS_QC == "N")
            {
                return null;
            }
            var qcRuleId = !string.IsNullOrEmpty(skuRule?.QC_RULE_ID) ? skuRule.QC_RULE_ID : ownerData.GetOwner(detail.OWNER_ID)?.QC_RULE_ID;
            if (string.IsNullOrEmpty(qcRuleId) || Receipt == null)
            {
                return null;
            }
            // QC_SKIP_QTY, the quantity still unchecked, is the range key here; a null value
            // counts as 0.
            var qty = detail.QC_SKIP_QTY ?? 0;
            // RECEIPT_TYPE_SC is matched as a substring, so one rule line can list several types.
            // The range is inclusive: qty 50 passes MIN 1 / MAX 100, and so does qty 100.
            var ruleDetails = ruleData.GetQcRuleDetails(qcRuleId).Where(d => d.RECEIPT_TYPE_SC != null && d.RECEIPT_TYPE_SC.Contains(Receipt.RECEIPT_TYPE_SC)
                && d.IS_ACTIVE == "Y" && d.IS_QC == "Y" && d.MAX_SKU_QTY >= qty && d.MIN_SKU_QTY <= qty).ToList();
            if (!ruleDetails.Any())
            {
                return null;
            }
            // The receipt line is looked up by the QC line's RECEIPT_LINE_ID, or 0 when that is
            // null, so the filter sees that line's data.
            var detailDto = AutoMapper.BuilderDTO<ReceiptDetailEditDTO>(RelatedData.GetDetail(detail.RECEIPT_LINE_ID.GetValueOrDefault()));
            return unity.Resolve<InboundCommonMethod>().QcRuleDetailFilter(unity, ruleDetails, OrderDTO, detailDto);
        }

        /// <summary>
        /// Rebuilds the receipt's operation flow from its process steps after a step changed.
        /// </summary>
        private void UpdateOrderFlow()
        {
            var receiptProcess = RelatedData.GetOrderProcess();
            // Passes the current flow value, every process row and "IN", so the flow is recomputed
            // for the inbound side.
            receiptProcess.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(receiptProcess.RECEIPT_ID, receiptProcess.RECEIPT_OPERATION_FLOW, RelatedData.GetAllProcess(), "IN");
        }

        /// <summary>
        /// 計算QC Qty
        /// </summary>
        /// <param name="qcRuleDetail"></param>
        /// <param name="detail"></param>
        protected void CalcQCQty(qc_rule_detail qcRuleDetail, qc_detail detail)
        {
            // Moves the sample out of the unchecked quantity. With QC_SKIP_QTY 100 and a sample of
            // 10, QC_QTY becomes 10 and QC_SKIP_QTY 90; with no rule line the sample is 0.
            var qty = this.GetQcQty(qcRuleDetail, detail.QC_SKIP_QTY ?? 0);
            detail.QC_QTY = qty;
            detail.QC_SKIP_QTY -= qty;
        }

        /// <summary>
        /// 取得QC 數量
        /// </summary>
        /// <param name="qcRuleDetail"></param>
        /// <param name="totalQty"></param>
        /// <returns></returns>
        private decimal GetQcQty(qc_rule_detail qcRuleDetail, decimal totalQty)
        {
            decimal qty = 0;

            if (qcRuleDetail == null)
            {
                return qty;
            }

            var samplingQty = CommonMethod.GetDecValue(qcRuleDetail.SAMPLING_QTY);//固定數量

            // A fixed SAMPLING_QTY takes precedence and is capped at the total: a sample of 20
            // from a total of 15 gives 15.
            if (samplingQty > 0)
            {
                qty = totalQty > samplingQty ? samplingQty : totalQty;
            }

            // The percentage is used only when no fixed sample applied or the total is 0. The
            // decimal fraction is kept: 5 percent of 30 gives 1.5.
            if (qty == 0)
            {
                qty = ((CommonMethod.GetDecValue(qcRuleDetail.QC_PERCENTAGE) * 0.01m) * totalQty / 1);//抽樣比例
            }

            // MAX clamps first and MIN second, so MIN wins when they conflict: with MAX 8 and MIN
            // 12, a sample of 10 becomes 8, then 12.
            if (CommonMethod.GetDecValue(qcRuleDetail.MAX_QC_QTY) > 0)
            {
                qty = Math.Min(qcRuleDetail.MAX_QC_QTY ?? 0, qty);
            }

            if (CommonMethod.GetDecValue(qcRuleDetail.MIN_QC_QTY) > 0)
            {
                qty = Math.Max(qcRuleDetail.MIN_QC_QTY ?? 0, qty);
            }

            return qty;
        }

        /// <summary>
        /// 取得料號是否免計
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        private bool IsSkuExemption(string ownerId, string skuId)
        {
            // A missing SKU rule counts as exempt here, whereas GetCalcQCQtyRuleDetail skips QC
            // only for IS_QC "N".
            var sku_rule = this.ownerData.GetSkuRule(ownerId, skuId);
            return sku_rule?.IS_QC != "Y";
        }

        /// <summary>
        /// Lets a caller share one ReceiptRelatedData instance. Call it before Init so that the
        /// registration and lookups use it.
        /// </summary>
        public void SetRelatedData(ReceiptRelatedData relatedData)
        {
            this.relatedData = relatedData;
        }

        protected decimal GetMaxLineId()
        {
            decimal returnVal = 0;
            if (!this.IsCreateOrder)
            {
                // Returns the highest LINE_ID already stored for the receipt, or 0 when there is
                // none.
                returnVal = this.Repo.GetQueryableByQuery<qc_detail>(n => n.RECEIPT_ID == ReceiptId, false).OrderByDescending(n => n.LINE_ID).Select(n => n.LINE_ID).FirstOrDefault();
            }
            return returnVal;
        }

        public void CreateReturnShippingOrder(QcReturnType qcReturnType, string orderTypeSC)
        {
            // The Normal inbound-to-outbound processor builds the return shipping order from this
            // receipt, with UDF copying and the return type passed in its options.
            var inbToOutb = unity.Resolve<IInboundToOuntBoundProcessor>(InboundToOuntBoundType.Normal.ToString());
            ShippingOrderEditDTO shipOrder = new ShippingOrderEditDTO() { ORDER_TYPE_SC = orderTypeSC };
            inbToOutb.SetOptions(new QcResultInboundToOuntBoundOptions() { IsCopyUDF = true, ReturnType = qcReturnType });
            var errMsg = string.Empty;
            // The shipping order and the history flags are written inside this transaction;
            // unitOfWork.Commit runs before transaction.Commit.
            IDbContextTransaction transaction = _unitOfWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                var shippingOrderId = inbToOutb.CreateShippingOrder(this.ReceiptId, shipOrder);
                // An empty id marks nothing and commits nothing; the transaction is only disposed.
                if (!string.IsNullOrEmpty(shippingOrderId))
                {
                    // Completed history rows not yet returned are marked with the new order id.
                    // With ReturnAllAbnormal, only rows whose QC_RESULT_SC is not "OK" are marked.
                    var qcDetailHisNotReturn = DetailHistory.Where(c => c.IS_RETURN == "N" && c.STATUS_SC == QcStatus.Complete);
                    if (qcReturnType == QcReturnType.ReturnAllAbnormal)
                    {
                        qcDetailHisNotReturn = qcDetailHisNotReturn.Where(c => c.QC_RESULT_SC != "OK");
                    }
                    qcDetailHisNotReturn.ToList().ForEach(c =>
                    {
                        c.IS_RETURN = "Y";
                        c.RETURN_SHIPPING_ORDER_ID = shippingOrderId;
                    });
                    unitOfWork.Commit();//会触发任务项Check
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                // The message is kept and thrown as a BusinessException after finally disposes the
                // transaction. A failure during rollback is only logged.
                try
                {
                    errMsg = ex.Message;
                    unitOfWork.Reset();
                    transaction.Rollback();
                }
                catch (Exception exRollback)
                {

                    Quantum.FrameWorkCore.Log.LogEx.LogDebug(exRollback.Message);
                }
            }
            finally
            {
                if (transaction != null)
                {
                    transaction.Dispose();
                }
            }
            if (!string.IsNullOrEmpty(errMsg))
            {
                throw new BusinessException(errMsg);
            }
        }

        public List<SyncResult> DeleteReturnShippingOrder()
        {
            var results = new List<SyncResult>();
            var inbToOutb = unity.Resolve<IInboundToOuntBoundProcessor>(InboundToOuntBoundType.Normal.ToString());
            IDbContextTransaction transaction = _unitOfWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                // Only rows marked returned and holding a shipping order id are candidates, and
                // their distinct order ids are deleted together.
                var qcDetailHistoryReturn = DetailHistory.Where(c => c.IS_RETURN == "Y" && !string.IsNullOrEmpty(c.RETURN_SHIPPING_ORDER_ID)).ToList();
                var shippingOrderIds = qcDetailHistoryReturn.Select(c => c.RETURN_SHIPPING_ORDER_ID).Distinct().ToList();
                results = inbToOutb.DeleteShippingOrder(this.ReceiptId, shippingOrderIds);
                // When results come back, only rows whose order reported IS_OK "Y" are unmarked.
                // An empty result list unmarks every candidate.
                if (results.Count > 0)
                {
                    var filterIds = results.Where(c => c.IS_OK == "Y").Select(c => c.DATA_ID).ToList();
                    qcDetailHistoryReturn = qcDetailHistoryReturn.Where(c => filterIds.Contains(c.RETURN_SHIPPING_ORDER_ID)).ToList();
                }
                qcDetailHistoryReturn.ForEach(c =>
                {
                    c.IS_RETURN = "N";
                    c.RETURN_SHIPPING_ORDER_ID = string.Empty;
                });
                unitOfWork.Commit();//会触发任务项Check
                transaction.Commit();
            }
            catch (Exception)
            {
                // After rollback, the original exception is rethrown as it is.
                try
                {
                    unitOfWork.Reset();
                    transaction.Rollback();
                }
                catch (Exception exRollback)
                {
                    Quantum.FrameWorkCore.Log.LogEx.LogDebug(exRollback.Message);
                }
                throw;
            }
            finally
            {
                if (transaction != null)
                {
                    transaction.Dispose();
                }
            }
            return results;
        }



        /// <summary>
        /// Only turns the empty-detail check off; nothing in this class turns it back on, Reset
        /// included.
        /// </summary>
        public void SetNoCheckDetailIsExist()
        {
            this.CheckQcDetailIsExist = false;
        }

    }
}
