/*
 * Runs one inbound receipt through its life: creating the header with its arrival, transport,
 * partner, UDF and step rows, editing it, adding or deleting lines, deleting the whole receipt,
 * and closing or cancelling it. It also runs palletizing, receiving, putaway and repair through
 * processors resolved from the work context. Every operation acts on the receipt chosen by Init,
 * or registered by Create, and reads it through a shared ReceiptRelatedData cache while staging
 * inserts and deletes on one unit of work. Lines an operation touches collect in processDetails,
 * and UpdateOrder or UpdateReceipt then carry them into the header's SKU count, totals, status and
 * step progress and save the post-event message. Event codes are registered on MessageTool as
 * operations start and are sent by SendMessage; CompleteFunc holds an appointment notice for the
 * caller to invoke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Tools.Messages;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Log;
using SCM.WMS7.Service.Log.Logger;
using SCM.WMS7.Proxy.ThirdParty;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.DTO.Enum.V2;
using SCM.WMS7.Service.Tools.Busi;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailHistoryProcess;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.Putaway;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.QC;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.DTO;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor;

namespace SCM.WMS7.Service.Inbound
{
    /// <summary>
    /// 入库单相关处理服务
    /// </summary>
    public partial class ReceiptProcessService : IReceiptProcessService, IHasInboundInfoService,IHasReceiptRelatedData,IHasWhService, IHasCloseProcessor
    {
        /// <summary>
        /// Work context from which the constructor and the lazy properties resolve every
        /// collaborator, and which is passed on to CommonMethod helpers and processors.
        /// </summary>
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        /// <summary>
        /// Shared unit of work on which inserts and batch deletes are staged. CreateDetail,
        /// CreateSerialDetail and UpdateUdf commit it themselves; Create, Edit, DeleteDetail and
        /// WholeDelete only stage their changes on it.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private ReceiptRelatedData relatedData;
        /// <summary>
        /// Falls back to resolving a CacheReceiptRelatedData only when the field is null. Several
        /// methods read the relatedData field directly rather than this property, so SetRelatedData
        /// changes what both paths see.
        /// </summary>
        private ReceiptRelatedData RelatedData => relatedData ??= unity.Resolve<CacheReceiptRelatedData>();
        private CacheOwnerInfo ownerInfo;
        private CacheParterData parterData;
        private CacheSysSetting sysSetting;
        private InboundCommonMethod commonmethod;
        private InboundInfoService inboundInfoService;
        /// <summary>
        /// Lines touched by the current operation. UpdateSkuCount, UpdateTotalQty and
        /// UpdateOrderStatus2 read it; Init and SetProcessData replace it, and DeleteDetail and
        /// CreateDetail append to it.
        /// </summary>
        private List<receipt_detail> processDetails;

        /// <summary>
        /// Maps a touched line to its values before the change. UpdateTotalQty reads the snapshot
        /// through dynamic, so any object with EXPECTED_QTY, RECEIVED_QTY, REJECTED_QTY,
        /// TOTAL_AMOUNT and the weight and volume totals can serve as the snapshot.
        /// </summary>
        private Dictionary<receipt_detail, object> orgProcessDetailMap;

        /// <summary>
        /// Cached header DTO behind OrderDTO. Create seeds it with the incoming DTO; Edit and
        /// SendAppointmentMessage set it to null so the next read rebuilds it from the stored rows.
        /// </summary>
        private ReceiptEditDTO orderDTO;
        private BaseService baseService;
        private MessageTool messageTool;
        private MessageTool MessageTool => messageTool ??= unity.Resolve<MessageTool>();
        private CacheLocationData cacheLocationData;
        /// <summary>
        /// With isCancel set, UpdateTotalQty subtracts the touched lines instead of adding them,
        /// and UpdateOrderProcess may return the current step to New. Add isDelete and the lines
        /// are treated as removed: they are left out of the status and the step is completed.
        /// </summary>
        private bool isCancel;
        private bool isDelete;
        /// <summary>
        /// Marks a receipt created by this instance. maxLineId then returns 0, UpdateSkuCount
        /// counts only processDetails, and SendAppointmentMessage picks the create message rather
        /// than the update message.
        /// </summary>
        private bool isCreateOrder;
        private string closeReason;
        private string remark;
        /// <summary>
        /// Runs each time OrderDTO is rebuilt. Cancel sets it to overlay the UDF row onto the DTO.
        /// Init leaves it set.
        /// </summary>
        private Action updateOrderDTOFunc;
        /// <summary>
        /// Set by Edit. While it is true, UpdateOrderStatus, UpdateOrderStatus2 and
        /// UpdateOrderProcess return before touching status or steps. Init does not reset it.
        /// </summary>
        private bool isEditOrder;
        /// <summary>
        /// Points to the same BaseService as baseService. The detail, lot, UDF, serial and LPN rows
        /// are filled through this field.
        /// </summary>
        private BaseService fillService;
        /// <summary>
        /// New lpn rows that SetDetailDefault creates during CreateDetail. ResetDetail starts a
        /// fresh list for each call, and the rows are inserted together with the lines.
        /// </summary>
        private List<lpn> insertLpns;
        private DataDefaultRuleInboundDetailProcessor dataDefaultInboundDetailProcessor;
        private ISkuPackService skuPackService;
        private CacheEquipmentManagementData equipmentData;
        private ReceiptCloseProcessor closeProcessor;
        private ReceiptCancelProcessor cancelProcessor;
        /// <summary>
        /// Passed to UpdateReceiptProcess by UpdateOrderStatus. Once SetUpdateStatusNotCommit
        /// clears it, it stays false for the life of the instance, because Init does not restore
        /// it.
        /// </summary>
        private bool isUpdateStatusCommit = true;
        /// <summary>
        /// When cleared by SetIsNotCheckIsIntransit, CheckIsIntransit lets WholeDelete remove a
        /// receipt that has a FROM_WH_ID.
        /// </summary>
        private bool isCheckIsIntransit = true;
        /// <summary>
        /// Resolved on first use. Close hands it this instance's related data and close reason
        /// before each run.
        /// </summary>
        public ReceiptCloseProcessor CloseProcessor => closeProcessor ??= unity.Resolve<ReceiptCloseProcessor>();
        private ReceiptCancelProcessor CancelProcessor => cancelProcessor ??= unity.Resolve<ReceiptCancelProcessor>();

        /// <summary>
        /// Resolves every collaborator once from the work context. The receipt itself is chosen
        /// later by Init or Create.
        /// </summary>
        public ReceiptProcessService(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<WMSCrudRepository>();
            this.unitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this.relatedData = unity.Resolve<CacheReceiptRelatedData>();
            this.ownerInfo = unity.Resolve<CacheOwnerInfo>();
            this.parterData = unity.Resolve<CacheParterData>();
            this.sysSetting = unity.Resolve<CacheSysSetting>();
            this.commonmethod = unity.Resolve<InboundCommonMethod>();
            this.baseService = unity.Resolve<BaseService>();
            this.fillService = this.baseService;
            this.cacheLocationData = unity.Resolve<CacheLocationData>();
            this.dataDefaultInboundDetailProcessor = unity.Resolve<DataDefaultRuleInboundDetailProcessor>();
            this.skuPackService = unity.Resolve<ISkuPackService>();
            this.equipmentData = unity.Resolve<CacheEquipmentManagementData>();
            this.processDetails = new List<receipt_detail>();
            this.orgProcessDetailMap = new Dictionary<receipt_detail, object>();
        }



        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="receiptId"></param>
        public void Init(string receiptId)
        {
            // Init resets the per-receipt state, including step, isCancel and isDelete. The
            // cached LPNs are not reset here.
            this.ReceiptId = receiptId;
            this.step = null;
            this.isCancel = false;
            this.isDelete = false;
            // Points the shared cache at this receipt, so Order, the partner, arrival, UDF and
            // step getters all read its rows.
            RelatedData.Register(receiptId);
            this.orderDTO = null;
            // A fresh list and map, so the totals and counts of a previous receipt cannot leak
            // into this one.
            this.processDetails = new List<receipt_detail>();
            this.orgProcessDetailMap = new Dictionary<receipt_detail, object>();
            // Cleared so that maxLineId and UpdateSkuCount read the stored lines of an existing
            // receipt.
            this.isCreateOrder = false;
        }
        /// <summary>
        /// 目标明细
        /// </summary>
        public List<receipt_detail> ProcessDetails { get { return this.processDetails; } }
        /// <summary>
        /// Makes the UpdateReceiptProcess call in UpdateOrderStatus run with its commit flag false.
        /// </summary>
        public void SetUpdateStatusNotCommit()
        {
            this.isUpdateStatusCommit = false;
        }

        public void SetIsNotCheckIsIntransit()
        {
            this.isCheckIsIntransit = false;
        }

        /// <summary>
        /// Read from the related-data cache on every access. It is null when the registered id has
        /// no receipt, which CheckExist turns into error IN000005.
        /// </summary>
        private receipt Order { get { return this.RelatedData.GetOrder(); } }

        /// <summary>
        /// 入库单DTO
        /// </summary>
        private ReceiptEditDTO OrderDTO
        {
            get
            {
                // The DTO is built only once, and only when the receipt exists. It starts from the
                // v_receipt_list view row, and the receipt entity is then mapped over it, so the
                // header's own values win over the view's. After Create seeds orderDTO, this
                // branch is skipped.
                if (this.orderDTO == null && this.Order != null)
                {
                    var vorder = repo.Get<v_receipt_list>(n => n.RECEIPT_ID == this.ReceiptId, true);
                    this.orderDTO = WmsAutoMapper.Mapper.Map<v_receipt_list, ReceiptEditDTO>(vorder);
                    WmsAutoMapper.Mapper.Map<receipt, ReceiptEditDTO>(this.Order, this.orderDTO);

                    // Runs after both mappings, so a hook such as the one set by Cancel has the
                    // last word on the fields it maps.
                    if (this.updateOrderDTOFunc != null)
                        this.updateOrderDTOFunc();
                }
                return this.orderDTO;
            }
        }

        /// <summary>
        /// 当前入库ID
        /// </summary>
        public string ReceiptId { get; private set; }
        /// <summary>
        /// Looked up through CommonMethod.GetWh on every read. SendMessagePreCloseReceipt and
        /// GenerateId use it.
        /// </summary>
        public SCM.RoleManage.DTO.WHConfigQueryDTO WhConfig
        {
            get { return CommonMethod.GetWh(unity); }
        }
        /// <summary>
        /// 校验入库设置
        /// </summary>
        /// <param name="editDTO"></param>
        /// <param name="rpSetting"></param>
        private void CheckOwnerRPSetting(ReceiptEditDTO editDTO, owner_rp_setting rpSetting)
        {
            // A missing setting for the owner and type is an error. Each of the five source flags
            // set to "N" then blocks its matching RECEIPT_FROM_SC (FromManual, FromPo, FromOms,
            // FromEdi, FromImport); any other source passes.
            if (rpSetting == null)
                throw new BusinessException(C.R("InboundInfoService_000007") + " " + editDTO.SKU_OWNER_ID + ",[" + editDTO.RECEIPT_TYPE_SC + "]" + C.R("InboundInfoService_000008"));
            if (rpSetting.IS_MANUL.Equals("N") && editDTO.RECEIPT_FROM_SC.Equals("FromManual"))
                throw new
                    BusinessException(C.R("BaseInfoService_000010") + editDTO.OWNER_ID + " " + C.R("RECEIPT_TYPE_SC") + ":" + editDTO.RECEIPT_TYPE_SC + " " + C.R("InboundInfoService_000009"));
            if (rpSetting.IS_PO.Equals("N") && editDTO.RECEIPT_FROM_SC.Equals("FromPo"))
                throw new
                    BusinessException(C.R("BaseInfoService_000010") + editDTO.OWNER_ID + " " + C.R("RECEIPT_TYPE_SC") + ":" + editDTO.RECEIPT_TYPE_SC + " " + C.R("InboundInfoService_000010") + "PO");
            if (rpSetting.IS_OMS.Equals("N") && editDTO.RECEIPT_FROM_SC.Equals("FromOms"))
                throw new
                    BusinessException(C.R("BaseInfoService_000010") + editDTO.OWNER_ID + " " + C.R("RECEIPT_TYPE_SC") + ":" + editDTO.RECEIPT_TYPE_SC + " " + C.R("InboundInfoService_000010") + "OMS!");
            if (rpSetting.IS_EDI.Equals("N") && editDTO.RECEIPT_FROM_SC.Equals("FromEdi"))
                throw new
                    BusinessException(C.R("BaseInfoService_000010") + editDTO.OWNER_ID + " " + C.R("RECEIPT_TYPE_SC") + ":" + editDTO.RECEIPT_TYPE_SC + " " + C.R("InboundInfoService_000010") + C.R("InboundInfoService_000011"));
            if (rpSetting.IS_IMPORT.Equals("N") && editDTO.RECEIPT_FROM_SC.Equals("FromImport"))
                throw new
                    BusinessException(C.R("BaseInfoService_000010") + editDTO.OWNER_ID + " " + C.R("RECEIPT_TYPE_SC") + ":" + editDTO.RECEIPT_TYPE_SC + " " + C.R("InboundInfoService_000010") + " " + C.R("InboundInfoService_000012"));
        }

        private void CheckOwnerRPSettingDetail(ReceiptEditDTO editDTO, List<owner_rp_setting_list> rpSettingDetails)
        {
            // The chosen setting must have at least one step row, because Create builds the
            // receipt's step list from these rows.
            if (rpSettingDetails.Count == 0)
                throw new BusinessException(C.R("BaseInfoService_000010") + editDTO.OWNER_ID + " " + C.R("RECEIPT_TYPE_SC") + ":" +
                                                    editDTO.RECEIPT_TYPE_SC + " " + C.R("InboundInfoService_000013"));
        }

        /// <summary>
        /// 入库单Id生成
        /// </summary>
        /// <returns></returns>
        private string GenerateId(ReceiptEditDTO editDTO)
        {
            // The owner is read even when an id is supplied. A supplied RECEIPT_ID is kept as it
            // is; otherwise the owner's ASN_ALPHA_PREFIX is joined to the next "RECEIPT" number
            // for this warehouse. For example, prefix "IN" and number "0001" give "IN0001".
            owner owner = ownerInfo.GetOwner(editDTO.OWNER_ID, true);
            if (!string.IsNullOrEmpty(editDTO.RECEIPT_ID)) return editDTO.RECEIPT_ID;
            return owner.ASN_ALPHA_PREFIX + NextNumGenService.GetInstance().GenNextNumStr("RECEIPT", this.WhConfig);
        }

        private void CheckOMSIdDuplicate(string inboundId)
        {
            // Runs only when an inbound id is given. It fails as soon as the cache holds at least
            // one relation order of the OMS inbound type; the id itself only decides whether the
            // check runs and is quoted in the message.
            if (!string.IsNullOrEmpty(inboundId))
                if (this.RelatedData.GetRelationOrders(ReceiptRelationType.OmsInboundNoType)?.Count > 0)
                {
                    throw new
                        BusinessException(C.R("INBOUND_ID") + "：" + inboundId + C.R("InboundInfoService_000006"));
                }
        }

        /// <summary>
        /// 验证重复 of a new receipt, as ReceiptService.CheckDuplicate checks a copied one: the owner's SYS-10001 empty or
        /// "Y" allows duplicates, "N" makes EXTERNAL_RECEIPT_ID unique, any other value lists further receipt fields
        /// (comma separated) that must not all match a receipt that is not cancelled.
        /// </summary>
        private void CheckDuplicate(ReceiptEditDTO editDTO)
        {
            // Without an external id nothing is checked at all, even when SYS-10001 lists other
            // fields.
            if (string.IsNullOrEmpty(editDTO.EXTERNAL_RECEIPT_ID))
                return;
            sysSetting.Register(editDTO.OWNER_ID, new[] { "SYS-10001" });
            owner_work_setting wsRepeat = sysSetting.Get(editDTO.OWNER_ID, "SYS-10001");
            if (wsRepeat == null || string.IsNullOrWhiteSpace(wsRepeat.VALUE) || wsRepeat.VALUE == "Y")
                return;
            // EXTERNAL_RECEIPT_ID is always compared. For example, VALUE "N" compares only it,
            // while VALUE "VENDOR_ID,PO_ID" compares EXTERNAL_RECEIPT_ID, VENDOR_ID and PO_ID.
            List<string> settingFieldsList = new List<string>() { "EXTERNAL_RECEIPT_ID" };
            if ("N" != wsRepeat.VALUE)
                settingFieldsList.AddRange(wsRepeat.VALUE.Split(',').RemoveNull().Distinct().ToList());
            var receiptFields = typeof(receipt).GetProperties().ToList();
            // Every configured name must be a receipt property, matched case-sensitively. An
            // unknown name raises Inbound_000196 before any query is made.
            var notExistProp = settingFieldsList.FirstOrDefault(p => !receiptFields.Any(f => f.Name == p));
            if (!string.IsNullOrEmpty(notExistProp))
                throw new BusinessException(string.Format(C.R("Inbound_000196"), notExistProp));
            var dtoFields = typeof(ReceiptEditDTO).GetProperties().ToDictionary(p => p.Name);
            // Receipts with status Cancelled never count as duplicates.
            DefaultLambdaExpression<receipt> expression = new DefaultLambdaExpression<receipt>(p => p.RECEIPT_STATUS_SC != CommonStatus.Cancelled);
            Dictionary<string, string> dict = new Dictionary<string, string>();
            foreach (var field in settingFieldsList.Distinct())
            {
                // Each value is read from the DTO property of the same name. A field the DTO
                // lacks, or one whose value is empty, is skipped, so it does not narrow the match.
                // For example, external id "E1" with an empty VENDOR_ID queries only status and
                // external id.
                var value = dtoFields.ContainsKey(field) ? dtoFields[field].GetValue(editDTO, null) : null;
                if (value != null && !CommonMethod.CheckIsNull(value.ToString()))
                {
                    expression.Append(field, value);
                    dict.Add(field, value.ToString());
                }
            }
            // The first matching receipt is enough. The message lists each compared field with its
            // value, then the existing receipt id, under code IN000006.
            receipt receipt = repo.GetQueryableByQuery<receipt>(expression.GetExpression(), false).FirstOrDefault();
            if (receipt != null)
            {
                string messageInfo = string.Empty;
                foreach (var item in dict)
                {
                    messageInfo += $"{C.R(item.Key)}：{item.Value},";
                }
                messageInfo += string.Format(C.R("Inbound_000197"), receipt.RECEIPT_ID);
                throw new BusinessException(messageInfo, "IN000006");
            }
        }

        /// <summary>
        /// 设置默认值 of a new receipt, as the shipping twin (ShippingOrderProcessService.SetDefault): the goods owner falls
        /// back to the receipt's owner (Create reads the owner's flow settings by SKU_OWNER_ID next) and the receipt starts New.
        /// </summary>
        private void SetDefault(ReceiptEditDTO editDTO)
        {
            editDTO.SKU_OWNER_ID = string.IsNullOrEmpty(editDTO.SKU_OWNER_ID) ? editDTO.OWNER_ID : editDTO.SKU_OWNER_ID;
            editDTO.RECEIPT_STATUS_SC = ReceiptStatus.New.ToString();
        }

        /// <summary>
        /// Edits the Init'ed receipt's header from the DTO: owner, type and source may not change (CheckNotAllowChanged),
        /// the partners it names must exist, and the values it carries go onto the receipt and its arrival, transport,
        /// partner and UDF rows - not its id, status, totals or creation stamp, which its lines and steps keep. The edit
        /// leaves the status and the steps alone (isEditOrder) and is told as IN_POST_EDIT.
        /// </summary>
        public void Edit(ReceiptEditDTO editDTO)
        {
            // The create-or-edit event code is registered before the checks, so a failing check
            // leaves it registered but saves nothing.
            MessageTool.RegisterStandardPostEventCode(StandardPostEventCode.IN_POST_EDIT);
            this.CheckExist();
            this.CheckStatusCanRepair();
            this.CheckNotAllowChanged(editDTO);
            CheckVendorExist(editDTO.VENDOR_ID);
            CheckCarrierExist(editDTO.CARRIER_ID);
            CheckCusterExist(editDTO.CUSTOMER_ID);
            CheckTransportExist(editDTO.TRANSPORT_MODE_GID);
            CheckEquipment(editDTO.WORKBENCH);
            this.isEditOrder = true;
            // Fields the edit must not overwrite. Besides the identity, status, totals and
            // creation stamp, this also keeps STATUS_CHANGE_DATE and the partner's IS_APPOINTMENT
            // flag.
            var kept = new[]
            {
                nameof(receipt.RECEIPT_ID), nameof(receipt.WH_ID), nameof(receipt.OWNER_ID), nameof(receipt.SKU_OWNER_ID), nameof(receipt.RECEIPT_STATUS_SC),
                nameof(receipt.PT_STATUS_SC), nameof(receipt.SKU_COUNT), nameof(receipt.LOC_APPOINMENT_STATUS_SC), nameof(ReceiptEditDTO.STATUS_CHANGE_DATE),
                nameof(receipt.TOTAL_EXPECTED_QTY), nameof(receipt.TOTAL_RECEIVED_QTY), nameof(receipt.TOTAL_REJECTED_QTY), nameof(receipt.TOTAL_PUTAWAY_QTY),
                nameof(receipt.TOTAL_AMOUNT), nameof(receipt.CREATED_BY), nameof(receipt.CREATED_DATE), nameof(receipt_trade_partner.IS_APPOINTMENT)
            };
            // The same DTO is spread over the header and each related row that exists. Missing
            // related rows are skipped through the null-conditional calls.
            this.Order.Extend(editDTO, false, kept);
            this.RelatedData.GetReceiptArrival()?.Extend(editDTO, false, kept);
            this.RelatedData.GetTransports()?.Extend(editDTO, false, kept);
            this.RelatedData.GetPartner()?.Extend(editDTO, false, kept);
            this.RelatedData.GetUdf()?.Extend(editDTO, false, kept);
            this.Order.UPDATED_BY = UserContext.GetLoginUser()?.UserID;
            this.Order.UPDATED_DATE = DateTime.Now;
            // Dropping the cached DTO makes the next message rebuild it with the edited values.
            this.orderDTO = null;
        }

        /// <summary>
        /// Deletes one line of the Init'ed receipt, with its lot, UDF and serial rows: the line must exist and still be New.
        /// The caller's UpdateOrder then takes it off the totals and the status (isDelete: the line counts as removed).
        /// </summary>
        public void DeleteDetail(decimal lineId)
        {
            this.CheckExist();
            var detail = this.RelatedData.GetDetail(lineId);
            this.CheckDetailExist(detail, lineId);
            this.CheckNewStatus(detail);
            // Both flags are set. UpdateTotalQty then subtracts the line's quantities,
            // UpdateOrderStatus2 leaves it out of the status, and UpdateOrderProcess completes the
            // step rather than reopening it.
            this.isCancel = true;
            this.isDelete = true;
            var criter = new QueryModel();
            criter.Items.Add(new ConditionItem { Field = nameof(receipt_detail.RECEIPT_ID), Method = QueryMethod.EQ, Value = this.ReceiptId });
            criter.Items.Add(new ConditionItem { Field = nameof(receipt_detail.LINE_ID), Method = QueryMethod.EQ, Value = lineId });
            // Serial, UDF and lot rows go first and the line itself last, all matched on receipt
            // id plus line id.
            unitOfWork.BatchDelete<receipt_serial_detail>(criter);
            unitOfWork.BatchDelete<receipt_detail_udf>(criter);
            unitOfWork.BatchDelete<receipt_detail_lot>(criter);
            unitOfWork.BatchDelete<receipt_detail>(criter);
            // The deleted line is recorded without a snapshot, so UpdateTotalQty subtracts exactly
            // its own values.
            this.processDetails.Add(detail);
        }

        /// <summary>
        /// Adds lines to a receipt (operation "new", as the shipping twin's AttachOrderDetails; other operations add
        /// nothing): the receipt is the Init'ed one, or the one the lines name. IsCheckStatus: the receipt's status must
        /// allow new lines (CreateDetail's SYS-10032/SYS-10165 check); isMathStatus: the caller has matched the status
        /// against those settings itself (BRINEZO), so the check is skipped too.
        /// </summary>
        public void AttachReceiptDetails(List<ReceiptDetailEditDTO> details, string operation, bool IsCheckStatus = true, bool isMathStatus = false)
        {
            // Empty input and any operation other than "new" return before Init, so no state
            // changes.
            if (details == null || !details.Any() || operation != "new")
                return;
            // Only when no receipt is chosen yet. SetDetailOrderDefault later overwrites every
            // line's RECEIPT_ID with the current receipt's, so all lines land on one receipt.
            if (string.IsNullOrEmpty(this.ReceiptId))
                this.Init(details.First().RECEIPT_ID);
            // Options builds a fresh object when none is stored. Storing it in _options is what
            // lets CheckStatus inside CreateDetail see the adjusted flag. For example, false,
            // true, false leaves IsIgnoreStatusCheck false and the status check runs.
            var options = this.Options;
            var ignoreStatus = options.IsIgnoreStatusCheck;
            options.IsIgnoreStatusCheck = ignoreStatus || !IsCheckStatus || isMathStatus;
            this._options = options;
            try
            {
                this.CreateDetail(details);
            }
            finally
            {
                // Restores the caller's flag even when CreateDetail throws. The options object
                // itself stays stored on the instance.
                options.IsIgnoreStatusCheck = ignoreStatus;
            }
        }

        /// <summary>
        /// Books the receipt for an appointment when it meets the warehouse's appointment constraint, as
        /// InboundInfoService.TrySetIsAppointment does: a receipt not from OMS whose RECEIPT and VENDOR conditions of the
        /// SYS-10111 constraint all hold gets IS_APPOINTMENT "Y" on its partner row (SendAppointmentMessage then tells AMS).
        /// </summary>
        private void AutoSetAppointment()
        {
            var partner = this.RelatedData.GetPartner();
            // No partner row, an existing booking, or an OMS source each leave the flag alone.
            if (partner == null || partner.IS_APPOINTMENT == "Y" || this.Order.RECEIPT_FROM_SC == "FromOms")
                return;
            // The setting holds a constraint id. An empty value, or a missing or inactive
            // constraint, ends the method without a booking.
            var setting = sysSetting.GetSetting("SYS-10111");
            if (setting == null || string.IsNullOrWhiteSpace(setting.VALUE))
                return;
            if (repo.Get<constraints>(x => x.CONSTRAINT_ID == setting.VALUE && x.IS_ACTIVE == "Y") == null)
                return;
            var tables = new string[] { nameof(BaseData.DtoEnum.receip.RECEIPT), nameof(BaseData.DtoEnum.receip.VENDOR) };
            // Only RECEIPT and VENDOR conditions are read. A constraint with neither kind books
            // nothing.
            var conditions = repo.GetByQuery<constraints_detail>(x => x.CONSTRAINT_ID == setting.VALUE && tables.Contains(x.TABLE_NAME_SC));
            if (conditions.Count == 0)
                return;
            // Each table group must pass; the first group that fails returns without setting the
            // flag. RECEIPT conditions are tested on OrderDTO and VENDOR conditions on the
            // vendor's edit model, so a receipt without a vendor fails any vendor condition.
            foreach (var group in conditions.GroupBy(x => x.TABLE_NAME_SC))
            {
                // LINE_ID becomes the sort order. CONDITIONS fills both Group and Logic.
                var list = group.Select(n => new ConditionSetting { SortId = Convert.ToInt32(n.LINE_ID), Table = n.TABLE_NAME_SC, Field = n.TABLE_FIELD, Op = n.OPERATOR, Val = n.VALUE, Group = n.CONDITIONS, Logic = n.CONDITIONS }).ToList();
                if (group.Key == nameof(BaseData.DtoEnum.receip.RECEIPT))
                {
                    var processor = new ConditionProcessor<ReceiptEditDTO>(unity);
                    processor.Init(list);
                    processor.SetData(new List<ReceiptEditDTO> { this.OrderDTO });
                    if (!processor.IsSatisfyCondition())
                        return;
                }
                else
                {
                    var vendor = string.IsNullOrEmpty(this.Order.VENDOR_ID) ? null : unity.Resolve<BaseDataServiceEx>().GetEditModel<vendor, VendorEditDTO>(x => x.VENDOR_ID == this.Order.VENDOR_ID);
                    if (vendor == null)
                        return;
                    var processor = new ConditionProcessor<VendorEditDTO>(unity);
                    processor.Init(list);
                    processor.SetData(new List<VendorEditDTO> { vendor });
                    if (!processor.IsSatisfyCondition())
                        return;
                }
            }
            // Only the partner entity is changed here. SendAppointmentMessage and
            // SendCancelAMSAppointment later act only when this flag is "Y".
            partner.IS_APPOINTMENT = "Y";
            partner.UPDATED_DATE = DateTime.Now;
        }

        private void CheckRequired(ReceiptEditDTO editDTO)
        {
            // Owner and receipt type are the only required header fields. Create later needs both
            // to find the owner's flow setting.
            if (string.IsNullOrEmpty(editDTO.OWNER_ID))
                throw new BusinessException(C.R("货主不能为空"));
            if (string.IsNullOrEmpty(editDTO.RECEIPT_TYPE_SC))
                throw new BusinessException(C.R("InboundInfoService_000003"));
        }

        /// <summary>
        /// Like the vendor, carrier, customer and transport checks below, an empty id passes, and
        /// only a non-empty id must resolve in the cache.
        /// </summary>
        private void CheckOwnerExist(string ownerId)
        {
            if (!string.IsNullOrEmpty(ownerId))
                if (this.ownerInfo.GetOwner(ownerId, false) == null)
                {
                    throw new BusinessException(C.R("BaseInfoService_000010") + ownerId + C.R("TradePartner_000002"));
                }
        }

        private void CheckVendorExist(string vendorId)
        {
            if (!string.IsNullOrEmpty(vendorId))
                if (this.parterData.GetVendor(vendorId) == null)
                {
                    throw new
                        BusinessException(C.R("BaseInfoService_000269") + vendorId + C.R("TradePartner_000002"));
                }
        }

        private void CheckCarrierExist(string carrierId)
        {
            if (!string.IsNullOrEmpty(carrierId))
                if (this.parterData.GetCarrier(carrierId) == null)
                {
                    throw new
                        BusinessException(C.R("InboundInfoService_000004") + carrierId + C.R("BillingService_000015"));
                }
        }

        private void CheckCusterExist(string customerId)
        {
            if (!string.IsNullOrEmpty(customerId))
                if (this.parterData.GetCustomer(customerId) == null)
                {
                    throw new
                        BusinessException(C.R("BaseInfoService_000259") + customerId + C.R("InboundInfoService_000005"));
                }
        }

        private void CheckTransportExist(string transportModeGid)
        {
            if (!string.IsNullOrEmpty(transportModeGid))
                if (this.parterData.GetTransport(transportModeGid) == null)
                {
                    throw new
                        BusinessException(C.R("InboundInfoService_000002") + transportModeGid + C.R("BillingService_000015"));
                }
        }

        private void CheckEquipment(string equipmentCode)
        {
            // A workbench code must resolve to equipment whose state is the Normal ordinal code
            // and whose type code equals "100". Each failure has its own message.
            if (!string.IsNullOrEmpty(equipmentCode))
            {
                var eq = equipmentData.GetEquipment(equipmentCode);
                if (eq == null)
                {
                    throw new BusinessException(C.R($"工作台设备[{equipmentCode}]不存在"));
                }
                if (eq.EQUIPMENT_STATE != ContainerUseStatus.Normal.OrdinalCode())
                {
                    throw new BusinessException(C.R($"工作台设备[{equipmentCode}]不是正常状态"));
                }
                if (eq.EQUIPMENT_TYPE != "100")
                {
                    throw new BusinessException(C.R($"设备[{equipmentCode}]类型不是工作台"));
                }
            }
        }
        /// <summary>
        /// Called with the settings already filtered by SKU owner and receipt type. An empty list
        /// means no flow is configured for that pair.
        /// </summary>
        private void CheckOwnerSettings(ReceiptEditDTO data, List<owner_rp_setting> flowDatas)
        {
            //无处方 -20210928
            if (flowDatas == null || !flowDatas.Any())
            {
                throw new BusinessException(string.Format("{0}:{1},{2}:{3},{4}", C.R("SKU_OWNER_ID"), data.SKU_OWNER_ID,
                    C.R("RECEIPT_TYPE_SC"), data.RECEIPT_TYPE_SC, C.R("InboundInfoService_000008")));
            }
        }
        public void Create(ReceiptEditDTO editDTO)
        {
            //校验货主与入库类型对应的处方结果
            MessageTool.RegisterStandardPostEventCode(StandardPostEventCode.IN_POST_CREATE);
            // Flags for later steps: UpdateSkuCount counts only processDetails, and maxLineId
            // returns 0. orderDTO is seeded with the incoming DTO, so messages use it rather than
            // a view read.
            this.isCreateOrder = true;
            this.isCancel = false;
            this.orderDTO = editDTO;
            //必须字段
            CheckRequired(editDTO);
            //货主
            CheckOwnerExist(editDTO.OWNER_ID);
            //供应商
            CheckVendorExist(editDTO.VENDOR_ID);
            //承运商
            CheckCarrierExist(editDTO.CARRIER_ID);
            //结算商
            CheckCusterExist(editDTO.CUSTOMER_ID);
            //运输方式
            CheckTransportExist(editDTO.TRANSPORT_MODE_GID);
            //验证重复
            CheckDuplicate(editDTO);
            // OMS duplicate check on the inbound id. See CheckOMSIdDuplicate for what it compares.
            CheckOMSIdDuplicate(editDTO.INBOUND_ID);
            //工作台
            CheckEquipment(editDTO.WORKBENCH);
            //生成入库编号
            editDTO.RECEIPT_ID = GenerateId(editDTO);
            //设置默认值
            SetDefault(editDTO);
            // SetDefault must run first, because it fills SKU_OWNER_ID when it is empty, and the
            // settings are looked up by that owner and the receipt type.
            List<owner_rp_setting> selectedOwnerRPSettings = ownerInfo.GetOwnerRpSettings(editDTO.SKU_OWNER_ID).Where(w => w.RECEIPT_TYPE_SC == editDTO.RECEIPT_TYPE_SC).ToList();
            CheckOwnerSettings(editDTO, selectedOwnerRPSettings);
            // ReturnSettngFilter picks one setting from the filtered list. Its step rows come next
            // and define the receipt's step list.
            owner_rp_setting ownerRPSetting = commonmethod.ReturnSettngFilter(unity, editDTO, selectedOwnerRPSettings);
            List<owner_rp_setting_list> ownerRpsDetails = ownerInfo.GetOwnerRpSettingDetails(ownerRPSetting.ORPS_GUID);
            CheckOwnerRPSetting(editDTO, ownerRPSetting);
            CheckOwnerRPSettingDetail(editDTO, ownerRpsDetails);
            CommonMethod.ConvertNULL<ReceiptEditDTO>(editDTO);
            receipt receipt = new receipt();
            WmsAutoMapper.Mapper.Map<ReceiptEditDTO, receipt>(editDTO, receipt);
            // New receipts start active, without attachment, billing, EDI sync or generated QC.
            // WholeDelete later refuses a receipt whose IS_GENERATE_QC has become "Y".
            receipt.IS_ACTIVE = "Y";
            receipt.IS_ATTACHMENT = "N";
            receipt.IS_BILLING = "N";
            receipt.IS_EDI_SYNC_FLG = "N";
            receipt.IS_GENERATE_QC = "N";
            baseService.AutoFillModelData(receipt);
            // Only staged on the unit of work. Create never commits, so the caller decides when
            // the header and its rows are saved.
            unitOfWork.Insert(receipt);

            //保存入库单到货表
            receipt_arrival orderArrive = new receipt_arrival();
            WmsAutoMapper.Mapper.Map<ReceiptEditDTO, receipt_arrival>(editDTO, orderArrive);
            baseService.AutoFillModelData(orderArrive);
            CommonMethod.ConvertNULL<receipt_arrival>(orderArrive);

            unitOfWork.Insert(orderArrive);

            //保存入库单运输表
            receipt_transport orderTransport = new receipt_transport();
            WmsAutoMapper.Mapper.Map<ReceiptEditDTO, receipt_transport>(editDTO, orderTransport);
            baseService.AutoFillModelData(orderTransport);
            CommonMethod.ConvertNULL<receipt_transport>(orderTransport);

            unitOfWork.Insert(orderTransport);

            //保存入库交易伙伴
            receipt_trade_partner orderCarrier = new receipt_trade_partner();
            WmsAutoMapper.Mapper.Map<ReceiptEditDTO, receipt_trade_partner>(editDTO, orderCarrier);
            baseService.AutoFillModelData(orderCarrier);
            CommonMethod.ConvertNULL<receipt_trade_partner>(orderCarrier);

            unitOfWork.Insert(orderCarrier);

            //保存入库Udf表
            receipt_udf orderUDF = new receipt_udf();
            WmsAutoMapper.Mapper.Map<ReceiptEditDTO, receipt_udf>(editDTO, orderUDF);
            baseService.AutoFillModelData(orderUDF);
            unitOfWork.Insert(orderUDF);

            //操作顺序表
            var orderStatusDescrMap = CommonMethod.GetSysCodeDictonary("ExecuteRpStep", unity);

            receipt_process_list onlyPreStep = null;
            List<receipt_process_list> receiptProcessLists = new List<receipt_process_list>();
            // Steps are built in SEQ_NO order. Each starts New with a new GUID and no execution
            // dates.
            foreach (owner_rp_setting_list rpSettingStrp in ownerRpsDetails.OrderBy(n => n.SEQ_NO))
            {
                receipt_process_list orderStepS = new receipt_process_list
                {
                    WH_ID = editDTO.WH_ID,
                    GUID = Guid.NewGuid().ToString("N"),
                    RECEIPT_ID = editDTO.RECEIPT_ID,
                    SEQ_NO = rpSettingStrp.SEQ_NO,
                    EXECUTE_RPSTEP_SC = rpSettingStrp.EXECUTE_STEP_SC,
                    EXECUTE_RPSTEP_DESCR = rpSettingStrp.EXECUTE_STEP_DESCR,
                    PROCESS_STATUS = ProcessStatus.New,
                    EXECUTE_B_DATE = null,
                    EXECUTE_E_DATE = null,
                };

                //只有某个步骤under review,将此步骤状态改为Complete
                if (rpSettingStrp.EXECUTE_STEP_SC == ReceiptStatus.New)
                {
                    // If more than one step carries the New step code, the last one in SEQ_NO
                    // order is kept.
                    onlyPreStep = orderStepS;
                }
                if (orderStatusDescrMap.ContainsKey(orderStepS.EXECUTE_RPSTEP_SC.ToString()))
                {
                    orderStepS.EXECUTE_RPSTEP_DESCR = orderStatusDescrMap[orderStepS.EXECUTE_RPSTEP_SC.ToString()];
                }
                baseService.AutoFillModelData(orderStepS);
                receiptProcessLists.Add(orderStepS);
            }
            // The New step is marked Complete and stamped after the list is passed to Insert, on
            // the same objects.
            unitOfWork.Insert(receiptProcessLists);

            if (onlyPreStep != null)
            {
                onlyPreStep.PROCESS_STATUS = ProcessStatus.Complete;
                onlyPreStep.EXECUTE_B_DATE = DateTime.Now;
                onlyPreStep.EXECUTE_E_DATE = DateTime.Now;
            }

            //生成入库操作表
            receipt_process receiptProcess = new receipt_process
            {
                WH_ID = editDTO.WH_ID,
                RECEIPT_ID = editDTO.RECEIPT_ID,
                IS_RECEIPT_ARRIVAL = ownerRPSetting.IS_ARRIVAL,
                IS_RECEIPT_PREQC = ownerRPSetting.IS_PREQC,
                IS_RECEIPT_PALLETIZED = ownerRPSetting.IS_PALLETIZED,
                IS_RECEIPT_QC = ownerRPSetting.IS_QC,
                IS_RECEIPT_PUTAWAY = ownerRPSetting.IS_PUTAWAY,
                IS_RECEIPT_PTQC = string.IsNullOrEmpty(ownerRPSetting.IS_PTQC) ? "N" : ownerRPSetting.IS_PTQC,
                ORPS_GUID = ownerRPSetting.ORPS_GUID,
                RECEIPT_OPERATION_FLOW =
                    CommonMethod.GetOperationFlowStatus(editDTO.RECEIPT_ID, ownerRPSetting.RECEIPT_OPERATION_FLOW,
                        receiptProcessLists, "IN", true),
            };
            baseService.AutoFillModelData(receiptProcess);
            unitOfWork.Insert(receiptProcess);
            // Registers the new id and seeds the cache with the rows built above, so Order, the
            // partner row and the steps resolve before anything is saved.
            this.ReceiptId = receipt.RECEIPT_ID;
            RelatedData.Register(receipt.RECEIPT_ID);
            RelatedData.SetData(receipt, orderArrive, orderTransport, orderCarrier, orderUDF, receiptProcess, receiptProcessLists);

            // The appointment notice is only prepared here. SendAppointmentMessage sends nothing
            // unless the partner's IS_APPOINTMENT is "Y".
            this.CompleteFunc = new Action(this.SendAppointmentMessage);

        }

        private void CheckNotAllowChanged(ReceiptEditDTO editDTO)
        {
            // An empty value in the DTO means no change requested. Only a different non-empty
            // owner, type or source is refused.
            if (!string.IsNullOrEmpty(editDTO.OWNER_ID) && Order.OWNER_ID != editDTO.OWNER_ID)
            {
                throw new BusinessException(string.Format("{0}不能修改", C.R("OWNER_ID")));
            }

            if (!string.IsNullOrEmpty(editDTO.RECEIPT_TYPE_SC) && Order.RECEIPT_TYPE_SC != editDTO.RECEIPT_TYPE_SC)
            {
                throw new BusinessException(string.Format("{0}不能修改", C.R("RECEIPT_TYPE_SC")));
            }

            if (!string.IsNullOrEmpty(editDTO.RECEIPT_FROM_SC) && Order.RECEIPT_FROM_SC != editDTO.RECEIPT_FROM_SC)
            {
                throw new BusinessException(string.Format("{0}不能修改", C.R("RECEIPT_FROM_SC")));
            }
        }

        /// <summary>
        /// 删除入库单
        /// </summary>
        public void WholeDelete()
        {
            // Set before the checks, so a later UpdateOrder call would treat the receipt's lines
            // as cancelled.
            this.isCancel = true;
            this.CheckExist();
            // Checks run in a fixed order: the header must be New, come from manual entry or
            // import, and not be in transit. There must be no generated QC and no IN inventory
            // transaction, and no appointment or serial row may have left status 10.
            this.CheckNewStatusForDelete();
            this.CheckFrom();
            this.CheckIsIntransit();
            this.CheckQCStart();
            this.CheckHasInvTrans();
            this.CheckAppointmentStart();
            this.CheckSerialStart();

            // The post-delete event is saved while the rows still exist, because OrderDTO may need
            // to read the view and the receipt.
            MessageTool.RegisterStandardPostEventCode(StandardPostEventCode.IN_POST_DELETE);
            this.SaveStandardMessage();
            // One condition on RECEIPT_ID serves every table, because each of them carries that
            // column.
            var criter = new QueryModel();
            criter.Items = new List<ConditionItem>()
            {
                new ConditionItem()
                {
                    Field = "RECEIPT_ID",
                    Value = Order.RECEIPT_ID
                }
            };
            // Child tables are deleted first and the receipt header last.
            unitOfWork.BatchDelete<receipt_serial_detail>(criter);
            unitOfWork.BatchDelete<receipt_appointment_detail>(criter);
            unitOfWork.BatchDelete<receipt_equipment_detail>(criter);
            unitOfWork.BatchDelete<receipt_equipment_status>(criter);
            unitOfWork.BatchDelete<receipt_detail_lpn>(criter);
            unitOfWork.BatchDelete<receipt_detail_udf>(criter);
            unitOfWork.BatchDelete<receipt_detail_lot>(criter);
            unitOfWork.BatchDelete<receipt_detail>(criter);
            unitOfWork.BatchDelete<receipt_udf>(criter);
            unitOfWork.BatchDelete<receipt_trade_partner>(criter);
            unitOfWork.BatchDelete<receipt_transport>(criter);
            unitOfWork.BatchDelete<receipt_arrival>(criter);
            unitOfWork.BatchDelete<receipt_process_list>(criter);
            unitOfWork.BatchDelete<receipt_process>(criter);
            unitOfWork.BatchDelete<receipt>(criter);
        }

        private void CheckFrom()
        {
            // Only receipts entered manually or imported may be deleted. Receipts from PO, OMS or
            // EDI are refused.
            if (!Order.RECEIPT_FROM_SC.Equals("FromManual") && !Order.RECEIPT_FROM_SC.Equals("FromImport"))
            {
                throw new BusinessException(this.Order.RECEIPT_ID + "," + C.R("InboundInfoService_000027"));
            }
        }

        private void CheckIsIntransit()
        {
            if (!this.isCheckIsIntransit)
                return;
            // A receipt with a source warehouse counts as a transfer in transit, unless
            // SetIsNotCheckIsIntransit has turned this check off.
            if (!string.IsNullOrEmpty(Order.FROM_WH_ID))
            {
                throw new BusinessException(Order.RECEIPT_ID + C.R("InboundInfoService_000029"));
            }
        }
        private void CheckAppointmentStart()
        {
            // Any appointment row with a status other than 10 blocks the delete. CheckSerialStart
            // applies the same rule to serial rows and uses the same message.
            if (this.repo.GetQueryableByQuery<receipt_appointment_detail>(n => n.RECEIPT_ID == Order.RECEIPT_ID && n.APPOINTMENT_STATUS != 10).Any())
            {
                throw new BusinessException(Order.RECEIPT_ID + C.R("InboundInfoService_000032"));
            }
        }
        private void CheckSerialStart()
        {
            if (this.repo.GetQueryableByQuery<receipt_serial_detail>(n => n.RECEIPT_ID == Order.RECEIPT_ID && n.SERIAL_STATUS != 10).Any())
            {
                throw new BusinessException(Order.RECEIPT_ID + C.R("InboundInfoService_000032"));
            }
        }
        private void CheckHasInvTrans()
        {
            // Any inbound inventory transaction recorded against the receipt blocks the delete.
            if (this.repo.GetQueryableByQuery<inv_trans>(n => n.RECEIPT_ID == Order.RECEIPT_ID && n.TRANS_TYPE == TransType.IN).Any())
            {
                throw new BusinessException(Order.RECEIPT_ID + C.R("InboundInfoService_000031"));
            }
        }

        private void CheckQCStart()
        {
            if ("Y".Equals(Order.IS_GENERATE_QC))
            {
                throw new BusinessException(Order.RECEIPT_ID + C.R("InboundInfoService_000030"));
            }
        }

        /// <summary>
        /// Create points it at SendAppointmentMessage and Cancel at SendCancelAMSAppointment.
        /// </summary>
        public Action CompleteFunc { get; set; }


        /// <summary>
        /// Passes the line ids, or null, on to the close. A reason set by an earlier Close(reason,
        /// remark) call stays on the instance and is reused.
        /// </summary>
        public void CloseDetail(List<decimal> lineIds = null)
        {
            this.Close(lineIds);
        }

        /// <summary>
        /// The cast picks the private List&lt;decimal&gt; overload. A bare null would be ambiguous
        /// between the two optional-parameter overloads.
        /// </summary>
        public void Close(string closeReason = null, string remark = null)
        {
            this.SetCloseReason(closeReason, remark);
            this.Close((List<decimal>)null);
        }

        private void SetCloseReason(string closeReason, string remark)
        {
            this.closeReason = closeReason;
            this.remark = remark;
        }

        private void Close(List<decimal> lineIds = null)
        {
            // The pre-close event is sent before the processor runs, so it carries the header as
            // it was before closing.
            this.SendMessagePreCloseReceipt();
            this.CloseProcessor.SetRelatedData(this.RelatedData);
            this.CloseProcessor.SetProcessData(lineIds);
            this.CloseProcessor.SetCloseReason(closeReason, remark);
            // The close writes the header (status, closed date, Closed step) from the lines it closed.
            this.CloseProcessor.SetIsUpdateOrder(true);
            this.CloseProcessor.Exceute(this.ReceiptId);
            // The post-close code is registered only when the header actually became Closed. A
            // partial close still saves the standard message with whatever codes are registered.
            if (this.Order.RECEIPT_STATUS_SC == CommonStatus.Closed)
            {
                MessageTool.RegisterStandardPostEventCode(StandardPostEventCode.IN_POST_CLOSE);
            }
            this.SaveStandardMessage();
            // OMS receipts also get a status-update event carrying the new status.
            this.SaveOMSMessage();
        }


        private void SendMessagePreCloseReceipt()
        {
            // Builds a separate DTO from the current receipt, with WH_ID taken from the warehouse
            // config, for the pre-event log.
            string oldreceiptId = this.Order.RECEIPT_ID;
            MessageTool.RegisterStandardPreEventCode(StandardPreEventCode.IN_PRE_CLOSE);
            ReceiptEditDTO OrderPreDTO = new ReceiptEditDTO();
            OrderPreDTO.Extend<ReceiptEditDTO, receipt>(Order);
            OrderPreDTO.WH_ID = this.WhConfig.WH_GID;
            MessageTool.SendPreStandardBeginEventLog(OrderPreDTO, oldreceiptId, 30);

        }
        /// <summary>
        /// Options, which may be null, go straight to the cancel processor. It works on the same
        /// related-data cache as this service.
        /// </summary>
        public void Cancel(ReceiptOptions options = null)
        {
            this.CancelProcessor.SetOptions(options);
            this.CancelProcessor.SetRelatedData(this.RelatedData);
            this.CancelProcessor.Exceute(this.ReceiptId);
            MessageTool.RegisterStandardPostEventCode(StandardPostEventCode.IN_POST_CANCEL);
            this.SaveStandardMessage();
            this.CompleteFunc = new Action(this.SendCancelAMSAppointment);
            // Set after the post-cancel message is saved, so the UDF overlay only affects OrderDTO
            // builds that happen later.
            if (options?.Udf != null)
            {
                this.updateOrderDTOFunc = () =>
                {
                    WmsAutoMapper.Mapper.Map(RelatedData.GetUdf(), orderDTO);
                };
            }
        }
        /// <summary>
        /// Parameterless overload with an empty body. The Palletized, Receiving and putaway
        /// overloads that take a CacheReceiptRelatedData do the work.
        /// </summary>
        public void Palletized()
        {

        }

        public void CancelPalletized()
        {

        }

        public void Receiving()
        {

        }

        public void CancelReceiving()
        {

        }

        /// <summary>
        /// 验证入库单是否存在
        /// </summary>
        public void CheckExist()
        {
            // Most public operations call this first. It fails with code IN000005 when the
            // registered id has no receipt.
            if (Order == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]数据不存在或已删除"), C.R("RECEIPT_ID"),
                    this.ReceiptId), "IN000005");
            }

        }
        /// <summary>
        /// Used by DeleteDetail. The message names both the receipt and the missing line id.
        /// </summary>
        public void CheckDetailExist(receipt_detail detail, decimal lineId)
        {
            if (detail == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]数据不存在或已删除"), C.R("RECEIPT_ID"),
                   this.ReceiptId, C.R("LINE_ID"), lineId));
            }

        }
        /// <summary>
        /// 验证是否处于新建状态删除
        /// </summary>
        private void CheckNewStatusForDelete()
        {
            // Only a header still in New status may be deleted as a whole.
            if (Order.RECEIPT_STATUS_SC != ReceiptStatus.New)
            {
                throw new BusinessException(Order.RECEIPT_ID + C.R("InboundInfoService_000028"));
            }

        }
        /// <summary>
        /// 验证是否处于新建状态
        /// </summary>
        private void CheckNewStatus(receipt_detail detail)
        {
            // DeleteDetail only removes lines still in New status.
            if (detail.RECEIPT_STATUS_SC != ReceiptStatus.New)
            {
                throw new BusinessException(Order.RECEIPT_ID + C.R("非开放状态不能取消"));
            }

        }

        /// <summary>
        /// Replaces the cache used by both the Order and receipt getters, so this service can share
        /// one cache with another caller.
        /// </summary>
        public void SetRelatedData(ReceiptRelatedData relatedData)
        {
            this.relatedData = relatedData;
        }

        public void SetInboundInfoService(InboundInfoService inboundInfoService)
        {
            this.inboundInfoService = inboundInfoService;
        }

        /// <summary>
        /// The appointment and dimension settings are registered for the owner before
        /// AutoSetAppointment and UpdateTotalQty read them. Unlike UpdateOrder, this path hands
        /// status and steps to InboundCommonMethod.UpdateReceiptProcess.
        /// </summary>
        public void UpdateReceipt()
        {
            //检查该货主下入库的相关设置
            sysSetting.Register(this.Order.OWNER_ID, "SYS-10111", CacheSysSetting.RECEIPT_SUMMARY_DETAIL_DIMENSION_SWITCH);
            this.AutoSetAppointment();
            this.UpdateSkuCount();
            this.UpdateTotalQty();
            //检查订单状态
            //更新订单状态
            this.UpdateOrderStatus();
            this.SaveStandardMessage();
        }

        private void SaveStandardMessage()
        {
            // Saves the post events registered so far, using OrderDTO, which may be built at this
            // point.
            MessageTool.SaveStandardPostEventLog(OrderDTO, this.ReceiptId);
        }

        private void SaveOMSMessage()
        {
            // Only OMS receipts with an inbound id produce this event. The ten keys are passed in
            // a fixed order, ending with the sync flag and the receipt id, and the log row is
            // staged on the unit of work.
            if (Order.RECEIPT_FROM_SC == "FromOms" && !string.IsNullOrEmpty(Order.INBOUND_ID))
            {
                List<string> messageKeys = new List<string>();
                messageKeys.Add("RECEIPT");
                messageKeys.Add("30");
                messageKeys.Add(Order.INBOUND_ID);
                messageKeys.Add(Order.RECEIPT_STATUS_SC.ToString());
                messageKeys.Add("O");
                messageKeys.Add(UserContext.GetLoginUser()?.UserID);
                messageKeys.Add(string.Empty);
                messageKeys.Add(string.Empty);
                messageKeys.Add(CommonMethod.IsApiSyncTransData(unity, Order.OWNER_ID).ToString());
                messageKeys.Add(Order.RECEIPT_ID);
                unitOfWork.Insert(MessageTool.GenerateEventLog("OMS", C.R("OMS订单状态更新"), messageKeys, Order.INBOUND_ID, ""));
            }
        }

        private void UpdateOrderStatus()
        {
            // A New header, or an Edit in progress, leaves status and steps alone.
            if (this.Order.RECEIPT_STATUS_SC == ReceiptStatus.New || this.isEditOrder)
            {
                return;
            }
            commonmethod.UpdateReceiptProcess(this.ReceiptId, unity, unitOfWork, isUpdateStatusCommit, processDetails);
        }

        /// <summary>
        /// Same sequence as UpdateReceipt, except that status and steps are derived here from the
        /// line statuses by UpdateOrderStatus2.
        /// </summary>
        public void UpdateOrder()
        {

            //检查该货主下入库的相关设置
            sysSetting.Register(this.Order.OWNER_ID, "SYS-10111", CacheSysSetting.RECEIPT_SUMMARY_DETAIL_DIMENSION_SWITCH);
            this.AutoSetAppointment();
            this.UpdateSkuCount();
            this.UpdateTotalQty();
            this.UpdateOrderStatus2();
            this.SaveStandardMessage();
        }

        private void UpdateOrderStatus2()
        {
            if (this.Order.RECEIPT_STATUS_SC == ReceiptStatus.New || this.isEditOrder)
            {
                return;
            }
            //inner detail process
            var details = this.relatedData.GetDetails();
            // For a line delete, the deleted line ids are removed from the cached lines, so only
            // the remaining lines shape the header status.
            if (isDelete)
            {
                var lineIds = processDetails.Select(s => s.LINE_ID).ToList();
                details = details.Where(w => !lineIds.Contains(w.LINE_ID)).ToList();
            }
            // Distinct line statuses decide the header status through GetReceiptStatus, and the
            // same list then drives the step update.
            var detailStatus = details.Select(s => s.RECEIPT_STATUS_SC).Distinct().ToList();
            this.Order.RECEIPT_STATUS_SC = this.commonmethod.GetReceiptStatus(detailStatus);
            UpdateOrderProcess(detailStatus);
        }

        /// <summary>
        /// 更新订单操作流程
        /// </summary>
        /// <param name="detailStatus"></param>
        private void UpdateOrderProcess(List<int> detailStatus)
        {
            if (this.Order.RECEIPT_STATUS_SC == ReceiptStatus.New || this.isEditOrder)
            {
                return;
            }
            // The step field lives on the instance and is cleared in Init, so each receipt works
            // out its own step.
            if (step == null)
            {
                // Worked out once per Init: the highest step code among steps that have left New
                // and have a begin date.
                step = this.relatedData.GetAllProcess().Where(w => w.PROCESS_STATUS != ProcessStatus.New && w.EXECUTE_B_DATE != null).OrderByDescending(o => o.EXECUTE_RPSTEP_SC).FirstOrDefault().EXECUTE_RPSTEP_SC;
            }
            //检查是否全部明细达到该状态
            var psManager = new ProcessStepManager(ProcessStepManager.IN, unity);
            // The step manager learns the current step and the full step list. It then reports
            // whether any line is still in a part status or an earlier step.
            psManager.Register(step.Value, this.relatedData.GetAllProcess().Select(n => new ProcessStatusList { Descr = n.EXECUTE_RPSTEP_DESCR, Status = n.EXECUTE_RPSTEP_SC, SeqNo = n.SEQ_NO.GetValueOrDefault() }).ToList());
            bool partState = psManager.HasPartStausOrBeforeStep(detailStatus);
            receipt_process_list stepProcess = this.relatedData.GetProcess(step.Value);
            // True only for a cancel that is not a delete. Such a cancel returns a finished step
            // to New; a delete completes it.
            bool isCancelY = this.isCancel && !this.isDelete;
            if (partState)
            {
                stepProcess.PROCESS_STATUS = ProcessStatus.Processing;
            }
            else
            {
                stepProcess.PROCESS_STATUS = !isCancelY ? ProcessStatus.Complete : ProcessStatus.New;
            }
            // New clears both dates. Processing clears the end date and keeps, or sets, the begin
            // date. Complete keeps, or sets, the begin date and stamps the end date now.
            if (stepProcess.PROCESS_STATUS == ProcessStatus.New)
            {
                stepProcess.EXECUTE_E_DATE = null;
                stepProcess.EXECUTE_B_DATE = null;
            }
            else if (stepProcess.PROCESS_STATUS == ProcessStatus.Processing)
            {
                stepProcess.EXECUTE_E_DATE = null;
                stepProcess.EXECUTE_B_DATE =
                    stepProcess.EXECUTE_B_DATE == null ? DateTime.Now : stepProcess.EXECUTE_B_DATE;
            }
            else if (stepProcess.PROCESS_STATUS == ProcessStatus.Complete)
            {
                stepProcess.EXECUTE_B_DATE =
                    stepProcess.EXECUTE_B_DATE == null ? DateTime.Now : stepProcess.EXECUTE_B_DATE;
                stepProcess.EXECUTE_E_DATE = DateTime.Now;
            }
            // The header's flow text is rebuilt from every step, so it reflects the step changed
            // above.
            var orderProcess = this.relatedData.GetOrderProcess();
            orderProcess.RECEIPT_OPERATION_FLOW =
                CommonMethod.GetOperationFlowStatus(this.Order.RECEIPT_ID, orderProcess.RECEIPT_OPERATION_FLOW,
                    this.relatedData.GetAllProcess(), "IN");
        }

        public void UpdateSkuCount()
        {
            // Nothing to count when no line was touched. The previous SKU_COUNT stays.
            if (processDetails.Count == 0)
            {
                return;
            }
            int skuCount = 0;
            // For an existing receipt, the count covers stored lines outside processDetails,
            // filtered in slices of 1000 ids. A second query through the unit of work adds lines
            // whose ids the first did not return, then distinct SKU_IDs are counted.
            if (!isCreateOrder)
            {
                decimal[] detailIds = processDetails.Select(n => n.LINE_ID).ToArray();
                var query = repo.GetQueryableByQuery<receipt_detail>(n => n.RECEIPT_ID == this.ReceiptId);
                var batch = new BatchProcess<decimal>(detailIds, 1000);
                while (!batch.IsProcessEnd)
                {
                    var batchLineIds = batch.GetProcessData();
                    query = query.Where(n => !batchLineIds.Contains(n.LINE_ID));
                }
                var oldData = query.ToList();
                var receipLineIds = oldData.Select(s => s.LINE_ID).ToList();
                var receipNoOldData = unitOfWork.GetByQuery<receipt_detail>(n => n.RECEIPT_ID == this.ReceiptId && !receipLineIds.Contains(n.LINE_ID));
                if (!receipNoOldData.IsEmpty())
                {
                    oldData.AddRange(receipNoOldData);
                }
                skuCount = oldData.Select(s => s.SKU_ID).Distinct().Count();
            }
            else if (!isCancel)
            {
                // For a new receipt, only the touched lines count. For example, lines with SKUs A,
                // A and B give 2; a cancel during create leaves 0.
                skuCount += processDetails.Select(n => n.SKU_ID).Distinct().Count();
            }
            //查询入库单下的笔数
            this.Order.SKU_COUNT = skuCount;
        }

        private void UpdateTotalQty()
        {
            if (processDetails.Count == 0)
            {
                return;
            }
            // When the dimension switch is on, weights and volume are adjusted together with the
            // quantities; otherwise only quantities and amount change.
            bool skuDimension = sysSetting.IsSettingSwitchOn(CacheSysSetting.RECEIPT_SUMMARY_DETAIL_DIMENSION_SWITCH, this.Order.OWNER_ID); //1为货品维度,默认0为货品批次
            foreach (receipt_detail detail in processDetails)
            {
                var orgReceiptDetail = orgProcessDetailMap.ContainsKey(detail) ? orgProcessDetailMap[detail] : null;

                // A snapshot is taken back out first and the current values are then added. For
                // example, a snapshot expecting 10 and a line now expecting 12 raise the total by
                // 2. A cancelled line with no snapshot lowers it by its full 12.
                if (orgReceiptDetail != null)
                {
                    //更新总预期数量 总实际数量 总拒收数量
                    this.Order.TOTAL_EXPECTED_QTY -= ((dynamic)orgReceiptDetail).EXPECTED_QTY;
                    this.Order.TOTAL_RECEIVED_QTY -= ((dynamic)orgReceiptDetail).RECEIVED_QTY;
                    this.Order.TOTAL_REJECTED_QTY -= ((dynamic)orgReceiptDetail).REJECTED_QTY;
                    this.Order.TOTAL_AMOUNT -= ((dynamic)orgReceiptDetail).TOTAL_AMOUNT;
                    if (skuDimension)
                    {
                        this.Order.TOTAL_GROSS_WGT -= ((dynamic)orgReceiptDetail).TOTAL_GROSS_WGT;
                        this.Order.TOTAL_NET_WGT -= ((dynamic)orgReceiptDetail).TOTAL_NET_WGT;
                        this.Order.TOTAL_VOLUME -= ((dynamic)orgReceiptDetail).TOTAL_VOLUME;
                    }
                }
                // Cancel and delete subtract the line; every other case adds it.
                int factor = isCancel ? -1 : 1;
                this.Order.TOTAL_EXPECTED_QTY += detail.EXPECTED_QTY * factor;
                this.Order.TOTAL_RECEIVED_QTY += detail.RECEIVED_QTY * factor;
                this.Order.TOTAL_REJECTED_QTY += detail.REJECTED_QTY * factor;
                this.Order.TOTAL_AMOUNT += detail.TOTAL_AMOUNT * factor;
                if (skuDimension)
                {
                    this.Order.TOTAL_GROSS_WGT += detail.TOTAL_GROSS_WGT * factor;
                    this.Order.TOTAL_NET_WGT += detail.TOTAL_NET_WGT * factor;
                    this.Order.TOTAL_VOLUME += detail.TOTAL_VOLUME * factor;
                }
            }
        }
        public void SendMessage()
        {
            this.SendStandardMessage();
        }

        private void SendStandardMessage()
        {

            // Nothing is sent unless some post event code was registered earlier in the operation.
            if (!MessageTool.IsRegisterPostStandardEventLog)
                return;
            MessageTool.SendEventLog(unity);

        }

        /// <summary>
        /// 取消入库时通知 AMS 取消预约 (只通知需要预约的往来单位); a failed notification is logged and never aborts the cancel.
        /// </summary>
        public void SendCancelAMSAppointment()
        {
            if (this.RelatedData.GetPartner().IS_APPOINTMENT != "Y")
                return;
            try
            {
                MessageTool.SendEventMessage("AMS预约取消", this.OrderDTO, this.Order.INBOUND_ID);
            }
            catch (Exception e)
            {
                LogEx.LogInfo("发送入库[" + this.ReceiptId + "]取消预约消息失败:" + e.JsonSerializer(false));
            }
        }

        /// <summary>
        /// Sends only for a partner booked for appointment. Failures are logged and never stop the
        /// calling operation.
        /// </summary>
        private void SendAppointmentMessage()
        {
            if (this.RelatedData.GetPartner().IS_APPOINTMENT != "Y")
                return;
            try
            {
                // Attaches the receipt's lines from the detail view to the DTO before sending.
                var viewdetails = repo.GetByQuery<v_receipt_detail_list>(x => x.RECEIPT_ID == this.ReceiptId, true, true);
                if (viewdetails != null && viewdetails.Count > 0)
                    OrderDTO.ReceiptDetailList =
                    WmsAutoMapper.Mapper.Map<List<v_receipt_detail_list>, List<ReceiptDetailEditDTO>>(viewdetails);

                // Replaces the source code on the DTO with its system-code description, so the
                // cached DTO no longer holds the raw code.
                var sysorder = CommonMethod.GetSysCodeDictonary("ReceiptFrom", unity);
                if (sysorder.ContainsKey(Order.RECEIPT_FROM_SC))
                    OrderDTO.RECEIPT_FROM_SC = sysorder[Order.RECEIPT_FROM_SC];
                // Vendor UDF1 and vendor type come from the configuration service's vendor query,
                // when the DTO names a vendor.
                if (!string.IsNullOrEmpty(OrderDTO.VENDOR_ID))
                {
                    SearchParameters querySearch = new SearchParameters();
                    querySearch.QueryModel.Items.Add(new ConditionItem
                    {
                        Field = "VendorID",
                        Method = QueryMethod.EqualTo,
                        Value = OrderDTO.VENDOR_ID
                    });
                    var vendor = SCMConfigrationClinet.GetInstance().GetQueryVendorModeList(ref querySearch)
                        .FirstOrDefault();
                    OrderDTO.SPARE_FIELD = vendor?.VENDOR_UDF1;
                    OrderDTO.VENDOR_TYPE = vendor?.VENDOR_TYPE;
                }
                UserContext.GetLoginUser();
                UserContext.GetUserSessionID();

                // The message name depends on isCreateOrder: a new receipt sends the create push,
                // anything else sends the update push.
                var appointInfo = isCreateOrder ? "AMS预约推单" : "AMS预约推单入库更新";
                MessageTool.SendEventMessage(appointInfo, this.OrderDTO, this.Order.INBOUND_ID);
                // Cleared after sending, so later reads rebuild the DTO rather than reuse the
                // translated values.
                orderDTO = null;
            }
            catch (Exception e)
            {
                LogEx.LogInfo("发送入库[" + this.ReceiptId + "]预约消息失败:" + e.JsonSerializer(false));
            }

        }
        /// <summary>
        /// Replaces the touched lines without adding snapshots. UpdateTotalQty then applies any
        /// existing map entries for these lines and adds or subtracts the rest whole.
        /// </summary>
        public void SetProcessData(List<receipt_detail> details)
        {
            this.processDetails = details;
        }

        /// <summary>
        /// Receiving calls this without a receipt id, so its message omits the id prefix.
        /// </summary>
        private void CheckHasRdhs(List<ReceiptDetailHistoryEditDTO> rdhs, string receiptId = null)
        {
            if (!rdhs.Any())
            {
                string message = "没有可收货明细数据";
                if (!string.IsNullOrEmpty(receiptId)) message = "{0}[{1}]" + message;
                throw new BusinessException(string.Format(C.R(message), C.R("RECEIPT_ID"), receiptId));

            }
        }

        /// <summary>
        /// Only a Cancelled header is refused. Edit and Repair both use this check.
        /// </summary>
        private void CheckStatusCanRepair()
        {
            if (this.Order.RECEIPT_STATUS_SC == CommonStatus.Cancelled)
            {
                throw new BusinessException(this.Order.RECEIPT_ID + C.R("已取消"));
            }
        }

        /// <summary>
        /// Reads the relatedData field directly. It returns the same row as Order whenever that
        /// field is set.
        /// </summary>
        private receipt receipt
        {
            get
            {
                return this.relatedData.GetOrder();
            }
        }

        private decimal maxLineId
        {
            get
            {
                if (!this.isCreateOrder)
                {
                    return this.repo.GetQueryableByQuery<receipt_detail>(x => x.RECEIPT_ID == ReceiptId, false).
                        OrderByDescending(n => n.LINE_ID).Select(n => n.LINE_ID).FirstOrDefault();
                }
                return 0;
            }
        }
        /// <summary>
        /// These expose the rows built by the last CreateDetail call.
        /// </summary>
        public List<receipt_detail> Details { get { return this.details; } }

        public List<receipt_detail_udf> DetailUdfs { get { return this.detailUdfs; } }

        public List<receipt_detail_lot> DetailLots { get { return this.detailLots; } }

        public List<receipt_serial_detail> ReceiptSerialDetails { get { return this.receiptSerialDetails; } }

        private ReceiptOptions _options;
        /// <summary>
        /// Step code cached by UpdateOrderProcess(List&lt;int&gt;); Init sets it back to null.
        /// </summary>
        private int? step;

        /// <summary>
        /// A fresh default object is returned on each read while none is stored, so changes to it
        /// are lost unless it is assigned to _options.
        /// </summary>
        private ReceiptOptions Options { get { return _options ?? new ReceiptOptions(); } }

        public void SetReceiptOptions(ReceiptOptions options)
        {
            _options = options;
        }

        private List<receipt_detail> details;
        private List<receipt_detail_udf> detailUdfs;
        private List<receipt_detail_lot> detailLots;
        private List<receipt_serial_detail> receiptSerialDetails;

        public void CreateDetail(List<ReceiptDetailEditDTO> details)
        {
            // Order matters: a new LPN list, the existence check, setting registration, the status
            // check, then bulk cache loading before the lines are expanded and checked.
            this.ResetDetail();
            CheckExist();
            this.RegisterSysSetting();
            this.CheckStatus();
            PrepareData(details);

            //生成集合件明细(生成新的明细替换掉原明细)
            details = this.InitBomDetail(details);

            // Line ids continue from the stored maximum, one per line after BOM expansion.
            decimal maxLineId = this.maxLineId;
            this.details = new List<receipt_detail>();
            detailUdfs = new List<receipt_detail_udf>();
            detailLots = new List<receipt_detail_lot>();
            foreach (ReceiptDetailEditDTO detail in details)
            {
                // Header defaults come first, because CheckSkuExist uses the SKU owner copied from
                // the header. CheckPackExist must also run before SetDetailDefault, which relies
                // on the pack state it sets up.
                this.SetDetailOrderDefault(detail);
                this.CheckSkuExist(detail);
                this.CheckLocExist(detail);
                this.CheckVendorExist(detail);
                this.CheckPackExist(detail);
                this.SetDetailDefault(detail);
                detail.LINE_ID = ++maxLineId;
                receipt_detail orderDetail = new receipt_detail();
                WmsAutoMapper.Mapper.Map(detail, orderDetail);
                // Adds this line to the header totals straight away. The snapshot added at the end
                // keeps UpdateTotalQty from counting it again.
                this.UpdateReceiptQty(orderDetail, Operation.NewDetail, null);

                this.details.Add(orderDetail);
                //保存lot
                receipt_detail_lot orderDetailLot = new receipt_detail_lot();
                WmsAutoMapper.Mapper.Map(detail, orderDetailLot);
                // Every lot row is flagged for the mandatory-lot check, and SetLotAttrDefault2
                // fills default lot attributes for the inbound direction.
                orderDetailLot.IS_CHECK_MUSTLOT = "Y";
                CommonMethod.SetLotAttrDefault2(unity, orderDetailLot, "IN", orderDetail.SKU_OWNER_ID, orderDetail.OWNER_ID, orderDetail.SKU_ID);
                detailLots.Add(orderDetailLot);

                receipt_detail_udf orderDetailUdf = new receipt_detail_udf();
                WmsAutoMapper.Mapper.Map(detail, orderDetailUdf);
                detailUdfs.Add(orderDetailUdf);

                fillService.AutoFillModelData(orderDetail);
                fillService.AutoFillModelData(orderDetailLot);
                fillService.AutoFillModelData(orderDetailUdf);
                CommonMethod.ConvertNULL<receipt_detail>(orderDetail);
                CommonMethod.ConvertNULL<receipt_detail_lot>(orderDetailLot);
                CommonMethod.ConvertNULL<receipt_detail_udf>(orderDetailUdf);
            }
            // Adding lines reopens a partly finished header: part statuses drop back, and
            // completed steps become Processing again.
            this.UpdateOrderPartStatus();
            this.UpdateOrderProcess();

            unitOfWork.Insert(this.details);
            unitOfWork.Insert(detailUdfs);
            unitOfWork.Insert(detailLots);
            unitOfWork.Insert(insertLpns);
            // This method commits on its own, unlike Create or DeleteDetail.
            unitOfWork.Commit();

            // Appended after the commit, so a later UpdateOrder counts these lines along with any
            // touched earlier.
            processDetails?.AddRange(this.details);
            // Their totals were already added above, so each new line is its own snapshot and adds no further difference.
            this.details.ForEach(d => orgProcessDetailMap?.Add(d, d));
        }

        /// <summary>
        /// Each serial row starts New with a new GUID, PACK_QTY 0 and the current warehouse id. The
        /// rows are added to the cache and committed at once.
        /// </summary>
        public void CreateSerialDetail(List<ReceiptSerialDetailEditDTO> detailSerials)
        {
            this.CheckExist();
            this.CheckStatus();
            List<receipt_serial_detail> originalSerialDetails = new List<receipt_serial_detail>();
            var whId = CommonMethod.GetWhGid(unity);
            foreach (var serial in detailSerials)
            {
                receipt_serial_detail originalSerialDetail = serial.Map<ReceiptSerialDetailEditDTO, receipt_serial_detail>(new receipt_serial_detail());
                originalSerialDetail.SERIAL_STATUS = ReceiptDetailSerialStatus.New.Ordinal();
                originalSerialDetail.SERIAL_GUID = CommonMethod.GenerateGUID();
                originalSerialDetail.PACK_QTY = 0;
                originalSerialDetail.WH_ID = whId;
                fillService.AutoFillModelData(originalSerialDetail);
                originalSerialDetails.Add(originalSerialDetail);
            }
            relatedData.SetSerialDetail(originalSerialDetails);
            unitOfWork.Insert(originalSerialDetails);
            unitOfWork.Commit();
        }

        private void UpdateOrderProcess()
        {
            // A New header has nothing to reopen.
            if (receipt.RECEIPT_STATUS_SC.IsIn(OrderStatus.New))
            {
                return;
            }
            // Only the Arrival, Palletized, Received and Putaway steps are reopened. Other
            // completed steps keep their state.
            int[] status = new int[] { ReceiptStatus.Arrival, ReceiptStatus.Palletized, ReceiptStatus.Received, ReceiptStep.Putaway };
            var nallProcess = this.relatedData.GetAllProcess().Where(w => status.Contains(w.EXECUTE_RPSTEP_SC) && w.PROCESS_STATUS == ProcessStatus.Complete).ToList();

            var progress = new List<receipt_process_list>();
            foreach (var process in nallProcess)
            {
                if (process.PROCESS_STATUS == ProcessStatus.Complete)
                {
                    progress.Add(process);
                }

                // Reopened steps lose their end date. The flow text is then rebuilt from these
                // same objects, so it records them as Processing.
                process.PROCESS_STATUS = ProcessStatus.Processing;
                process.EXECUTE_E_DATE = null;
            }
            var orderProcess = this.relatedData.GetOrderProcess();
            orderProcess.RECEIPT_OPERATION_FLOW = GenerateOperationFlowStatus(orderProcess, progress);
        }

        private string GenerateOperationFlowStatus(receipt_process orderProcess, List<receipt_process_list> processSteps)
        {
            // The flow is rewritten step by step only when it is JSON; any other text is returned
            // unchanged.
            if (orderProcess.RECEIPT_OPERATION_FLOW.IsJson())
            {
                string operationFlow = orderProcess.RECEIPT_OPERATION_FLOW;
                foreach (var step in processSteps)
                {
                    operationFlow = CommonMethod.JsonGenerateOperationFlowStatus(operationFlow, step.EXECUTE_RPSTEP_SC,
                        step.PROCESS_STATUS);
                }

                return operationFlow;
            }

            return orderProcess.RECEIPT_OPERATION_FLOW;
        }
        private void UpdateOrderPartStatus()
        {
            // The lowered value must stay within the status codes used here. A header that is not
            // in one of these three statuses is left as it is.
            if (this.receipt.RECEIPT_STATUS_SC.IsIn(ReceiptStatus.Arrival, ReceiptStatus.Palletized, ReceiptStatus.Received))
            {
                //整个单子重新打开，去掉 EXPECTED, Palletized, Received的“Part”（所有货品减少一步）
                receipt.RECEIPT_STATUS_SC -= 5;
            }
            // A completed putaway status goes back to Processing once new lines are added.
            if (this.receipt.PT_STATUS_SC == PutawayStatus.Complete)
            {
                receipt.PT_STATUS_SC = PutawayStatus.Processing;
            }

        }

        private void ResetDetail()
        {
            insertLpns = new List<lpn>();
        }

        private void CheckLocExist(ReceiptDetailEditDTO detail)
        {
            if (string.IsNullOrEmpty(detail.LOC)) return;
            if (this.cacheLocationData.GetLocation(detail.LOC) == null)
            {
                throw new BusinessException(detail.LOC + "," + C.R("InboundInfoService_000060"));
            }
        }

        private void SetDetailOrderDefault(ReceiptDetailEditDTO detail)
        {
            // Receipt id, owner and SKU owner always come from the header. EXTERNAL_RECEIPT_ID is
            // taken from the header only when the line has none.
            detail.RECEIPT_ID = Order.RECEIPT_ID;
            detail.OWNER_ID = Order.OWNER_ID;
            detail.SKU_OWNER_ID = Order.SKU_OWNER_ID;
            if (string.IsNullOrEmpty(detail.EXTERNAL_RECEIPT_ID))
            {
                detail.EXTERNAL_RECEIPT_ID = Order.EXTERNAL_RECEIPT_ID;
            }
            // ORIGINAL_QTY defaults before pack conversion, so SetDetailDefault later scales it by
            // the same pack quantity as EXPECTED_QTY.
            if (!detail.ORIGINAL_QTY.HasValue)
                detail.ORIGINAL_QTY = detail.EXPECTED_QTY;
        }

        private void SetDetailDefault(ReceiptDetailEditDTO detail)
        {
            // An empty SKU owner on the header falls back to its owner, and both the SKU and its
            // rule are read under that id.
            string skuOwnerId = string.IsNullOrEmpty(receipt.SKU_OWNER_ID) ? receipt.OWNER_ID : receipt.SKU_OWNER_ID;
            detail.Extend(receipt, string.Empty);
            detail.DISTRIBUTE_STATUS_SC = ProcessStatus.New;
            detail.RECEIPT_STATUS_SC = OrderStatus.New.ToString();
            var sku = this.ownerInfo.GetSku(skuOwnerId, detail.SKU_ID);
            sku_rule skuRule = this.ownerInfo.GetSkuRule(skuOwnerId, detail.SKU_ID);
            if (!string.IsNullOrEmpty(detail.VENDOR_ID))
            {
                var vendor = this.parterData.GetVendor(detail.VENDOR_ID);
                // CheckVendorExist has already proven that this vendor exists, so the name lookup
                // can rely on it.
                detail.VENDOR_NAME = vendor.VENDOR_NAME;
            }
            CommonMethod.MapData(sku, detail);
            // The EA pack is the one CheckPackExist loaded for this line. A line without a UOM
            // takes the EA unit.
            var uom = skuPackService.EAPack.UOM_ID;
            detail.UOM_ID = string.IsNullOrEmpty(detail.UOM_ID) ? uom : detail.UOM_ID;
            detail.EA_UOM_ID = uom;
            //计算pack数量
            decimal packQty = skuPackService.GetPackByUom(detail.UOM_ID).PACK_QTY.Value;
            detail.PACK_QTY = packQty;
            // A null or zero price falls back to the SKU rule's PO_PRICE.
            detail.UNIT_PRICE = detail.UNIT_PRICE == null || detail.UNIT_PRICE == 0 ? skuRule?.PO_PRICE : detail.UNIT_PRICE;
            detail.EXPECTED_QTY = detail.EXPECTED_QTY * packQty;
            detail.ORIGINAL_QTY = detail.ORIGINAL_QTY * packQty;
            //计算总毛重,净重和体积
            detail.TOTAL_GROSS_WGT = (detail.TOTAL_GROSS_WGT == null || detail.TOTAL_GROSS_WGT == 0) ? detail.GROSS_WGT * detail.EXPECTED_QTY : detail.TOTAL_GROSS_WGT;
            detail.TOTAL_NET_WGT = (detail.TOTAL_NET_WGT == null || detail.TOTAL_NET_WGT == 0) ? detail.NET_WGT * detail.EXPECTED_QTY : detail.TOTAL_NET_WGT;
            detail.TOTAL_VOLUME = (detail.TOTAL_VOLUME == null || detail.TOTAL_VOLUME == 0) ? detail.VOLUME * detail.EXPECTED_QTY : detail.TOTAL_VOLUME;
            detail.TOTAL_AMOUNT = (detail.TOTAL_AMOUNT == null || detail.TOTAL_AMOUNT == 0) ? detail.UNIT_PRICE.GetValueOrDefault() * detail.EXPECTED_QTY : detail.TOTAL_AMOUNT;

            //执行入库明细默认流程
            bool isChange = false;
            // Default rules apply only when the SKU owner has them. They see the receipt, its
            // arrival, transport, partner and UDF rows, and the SKU with its rule, UDF and alias.
            this.dataDefaultInboundDetailProcessor.Init(skuOwnerId);
            if (this.dataDefaultInboundDetailProcessor.HasSetting)
            {
                string oldLpn = detail.LPN_ID;
                this.dataDefaultInboundDetailProcessor.SetReceiptDetailData(detail);

                var receiptArrival = this.relatedData.GetReceiptArrival();
                var receiptTransport = this.relatedData.GetTransports();
                var receiptPartner = this.relatedData.GetPartner();
                var receiptUdf = this.relatedData.GetUdf();

                ReceiptEditDTO editDTO = new ReceiptEditDTO();
                WmsAutoMapper.Mapper.Map(receipt, editDTO);
                WmsAutoMapper.Mapper.Map(receiptArrival, editDTO);
                WmsAutoMapper.Mapper.Map(receiptTransport, editDTO);
                WmsAutoMapper.Mapper.Map(receiptPartner, editDTO);
                WmsAutoMapper.Mapper.Map(receiptPartner, editDTO);
                WmsAutoMapper.Mapper.Map(receiptUdf, editDTO);
                this.dataDefaultInboundDetailProcessor.SetReceiptData(editDTO);

                SkuEditDTO skuEditDTO = null;
                if (sku != null)
                {
                    skuEditDTO = WmsAutoMapper.Mapper.Map<sku, SkuEditDTO>(sku);
                    if (skuRule != null)
                        WmsAutoMapper.Mapper.Map(skuRule, skuEditDTO);
                    sku_udf skuUdf = this.ownerInfo.GetSkuUdf(sku.OWNER_ID, sku.SKU_ID);
                    if (skuUdf != null)
                        WmsAutoMapper.Mapper.Map(skuUdf, skuEditDTO);
                    sku_alias alias = this.ownerInfo.GetSkuAlias(sku.OWNER_ID, sku.SKU_ID);
                    if (alias != null)
                        WmsAutoMapper.Mapper.Map(alias, skuEditDTO);
                }
                this.dataDefaultInboundDetailProcessor.SetSkuData(skuEditDTO);
                this.dataDefaultInboundDetailProcessor.SetDataDefault(detail);

                // Only an LPN changed by the default rules can lead to a new lpn row below.
                isChange = detail.LPN_ID != oldLpn;
            }

            //收货明细的内部LP 必需 field在repo_template 中不能为空
            if (!CommonMethod.CheckIsNull(detail.LPN_ID) && !cacheLpns.ContainsKey(detail.LPN_ID) && isChange
                && repo.Get<lpn>(l => l.LPN_ID == detail.LPN_ID, true) == null)
            {
                // A new row is created only for a non-empty LPN that the rules changed, that is
                // not in cacheLpns, and that is not already in the database. Adding it to
                // cacheLpns keeps later lines in the same call from creating it again.
                lpn orderLpn = new lpn();
                orderLpn.LPN_ID = detail.LPN_ID;
                orderLpn.INV_QTY = 0;
                orderLpn.STATUS = "OK";
                orderLpn.IS_ACTIVE = "Y";
                fillService.AutoFillModelData(orderLpn);
                insertLpns.Add(orderLpn);
                cacheLpns.Add(detail.LPN_ID, orderLpn);
            }
        }
        /// <summary>
        /// Filled by PrepareData with the LPNs the incoming lines already name. SetDetailDefault
        /// adds the ones it creates.
        /// </summary>
        Dictionary<string, lpn> cacheLpns;

        private void CheckSkuExist(ReceiptDetailEditDTO detail)
        {
            // The line's own SKU owner is used when set, otherwise its owner. A SKU unknown under
            // that owner is an error.
            string skuOwnerId = string.IsNullOrEmpty(detail.SKU_OWNER_ID) ? detail.OWNER_ID : detail.SKU_OWNER_ID;

            var sku = this.ownerInfo.GetSku(skuOwnerId, detail.SKU_ID);
            if (sku == null)
            {
                throw new BusinessException(C.R("货主[" + skuOwnerId + "],货品[" + detail.SKU_ID + "]不存在或已删除") + "!");
            }
        }

        private void CheckVendorExist(ReceiptDetailEditDTO detail)
        {
            // An empty vendor passes. A non-empty vendor must be in the partner cache that
            // PrepareData loaded.
            if (string.IsNullOrEmpty(detail.VENDOR_ID)) return;
            var vendor = this.parterData.GetVendor(detail.VENDOR_ID);
            if (vendor == null)
            {
                throw new BusinessException(C.R("VENDOR_ID") + ":" + detail.VENDOR_ID + C.R("TradePartner_000002"));
            }
        }

        private void CheckPackExist(ReceiptDetailEditDTO detail)
        {
            // The line's PACK_ID wins over the SKU's. Init loads that pack into skuPackService,
            // and SetDetailDefault reads the same state right after.
            string skuOwnerId = string.IsNullOrEmpty(receipt.SKU_OWNER_ID) ? receipt.OWNER_ID : receipt.SKU_OWNER_ID;
            var sku = this.ownerInfo.GetSku(skuOwnerId, detail.SKU_ID);
            var packIds = string.IsNullOrEmpty(detail.PACK_ID) ? sku.PACK_ID : detail.PACK_ID;
            this.skuPackService.Init(packIds);
            if (!this.skuPackService.HasPack)
            {
                throw new BusinessException(detail.PACK_ID + C.R("VAS_000253"));
            }

            //原来是使用EA来兼容老数据,但EA在单据层面已经取消,这里被动处理:
            if (this.skuPackService.EAPack == null)
            {
                // Every pack must have an EA unit, because SetDetailDefault converts quantities
                // into EA.
                throw new BusinessException(C.R("OutboundInfoService_000041"));
            }
            // At least one of the line's unit and the EA unit must resolve. A failure here throws
            // a plain Exception rather than a BusinessException.
            if (this.skuPackService.GetPackByUom(detail.UOM_ID) == null && this.skuPackService.GetPackByUom(skuPackService.EAPack.UOM_ID) == null)
            {
                throw new Exception(C.R("OutboundInfoService_000045"));
            }
        }
        /// <summary>
        /// 生成集合件详情
        /// </summary>
        ///  <param name="receiptDetails">入库单明细集合</param>
        public List<ReceiptDetailEditDTO> InitBomDetail(List<ReceiptDetailEditDTO> receiptDetails)
        {
            string ownerId = string.IsNullOrEmpty(receipt.SKU_OWNER_ID) ? receipt.OWNER_ID : receipt.SKU_OWNER_ID;
            //是否系统开启了集合件
            var setting = sysSetting.GetSetting("SYS-10180");
            // Expansion runs only when SYS-10180 is "Y"; otherwise the lines come back untouched.
            if (setting == null || setting.VALUE != "Y") return receiptDetails;

            var skus = receiptDetails.Select(s => s.SKU_ID);
            // Only BOMs of the SKU owner whose SPLIT_CONTORL contains "10" and whose SKU appears
            // on a line are expanded.
            List<bom> boms = repo.GetByQuery<bom>(b => skus.Contains(b.SKU_ID) && b.SPLIT_CONTORL.Contains("10") && b.OWNER_ID == ownerId);
            if (boms == null || boms.Count == 0) return receiptDetails;

            List<string> bomIDList = boms.Select(d => d.BOM_ID).ToList();
            List<bom_detail> bomDetails = repo.GetByQuery<bom_detail>(b => bomIDList.Contains(b.BOM_ID));
            List<string> bomsku = boms.Select(d => d.SKU_ID).ToList();
            // The result holds the non-BOM lines first, then the component lines, so the original
            // order of mixed lines is not kept.
            List<ReceiptDetailEditDTO> notBomDetails = receiptDetails.Where(d => !bomsku.Contains(d.SKU_ID)).ToList();
            List<ReceiptDetailEditDTO> newreceiptDetailEditDTOs = new List<ReceiptDetailEditDTO>();

            if (notBomDetails != null && notBomDetails.Any())
            {
                newreceiptDetailEditDTOs.AddRange(notBomDetails);
            }
            foreach (ReceiptDetailEditDTO receiptDetail in receiptDetails)
            {
                //是否存在入库详情集合件商品
                var bom = boms.FirstOrDefault(f => f.SKU_ID == receiptDetail.SKU_ID);
                // Each BOM line becomes one copy per component, with quantities multiplied by
                // BOM_QTY. For example, 2 kits with a component BOM_QTY of 3 give 6. A BOM without
                // components drops the line.
                if (bom != null)
                {
                    List<bom_detail> bomDetailList = bomDetails.Where(w => w.BOM_ID == bom.BOM_ID).ToList();
                    if (!bomDetailList.IsEmpty())
                        bomDetailList.ForEach(b =>
                        {
                            var editDTO = receiptDetail.QtCopy();
                            editDTO.SKU_ID = b.COMPONENT_SKU_ID; //bom子件
                            editDTO.SKU_NAME = b.COMPONENT_SKU_NAME; //bom子件名字
                            editDTO.EXPECTED_QTY = b.BOM_QTY * editDTO.EXPECTED_QTY; //bom子件组成数量

                            editDTO.ORIGINAL_QTY = b.BOM_QTY * editDTO.ORIGINAL_QTY;//原始数量
                            editDTO.BOM_SKU = receiptDetail.SKU_ID;//记录集合件
                            newreceiptDetailEditDTOs.Add(editDTO);
                        });
                }
            }

            return newreceiptDetailEditDTOs;
        }

        private void RegisterSysSetting()
        {
            // Registered under the SKU owner. CheckStatus and UpdateReceiptQty read their settings
            // by OWNER_ID.
            sysSetting.Register(receipt.SKU_OWNER_ID, "SYS-10016", "SYS-10015", "SYS-10032", "SYS-10165", "SYS-10180");
        }

        private void CheckStatus()
        {
            // AttachReceiptDetails, or a caller's options, can skip the whole check.
            if (Options.IsIgnoreStatusCheck) return;
            var limitSet = sysSetting.Get(receipt.OWNER_ID, "SYS-10032");
            var applyOwnerInboundDetail = sysSetting.Get(receipt.OWNER_ID, "SYS-10165");

            // With SYS-10032 set, only the listed statuses among Arrival, PartPalletized,
            // Palletized and PartReceived are blocked; every other status may take new lines.
            // Entries must parse as integers.
            if (limitSet != null && limitSet.VALUE != null && !string.IsNullOrEmpty(limitSet.VALUE.Trim()))//订单类型限制开，全局限制开开，需明细限制开
            {
                var receiptStatus = new int[] { ReceiptStatus.Arrival, ReceiptStatus.PartPalletized, ReceiptStatus.Palletized, ReceiptStatus.PartReceived };
                var statusLimitList = limitSet.VALUE.Trim().Split(',', StringSplitOptions.RemoveEmptyEntries).Where(w => receiptStatus.Contains(int.Parse(w))).Select(s => int.Parse(s)).ToList();
                if (statusLimitList.Contains(receipt.RECEIPT_STATUS_SC) && receipt.RECEIPT_STATUS_SC != ReceiptStatus.New)
                {
                    throw new BusinessException(receipt.RECEIPT_ID + C.R("InboundInfoService_000077"));
                }
            }
            else if (applyOwnerInboundDetail != null && applyOwnerInboundDetail.VALUE != null && !string.IsNullOrEmpty(applyOwnerInboundDetail.VALUE.Trim()))//仅货主限制开，需明细限制开
            {
                // With only SYS-10165 set, a non-New receipt passes if the setting text contains
                // its status code or receipt type. Contains tests substrings, so "25" also matches
                // code 2.
                if (receipt.RECEIPT_STATUS_SC != ReceiptStatus.New)
                {
                    if (!applyOwnerInboundDetail.VALUE.Contains(receipt.RECEIPT_STATUS_SC.ToString()) && !applyOwnerInboundDetail.VALUE.Contains(receipt.RECEIPT_TYPE_SC))
                    {
                        throw new BusinessException(receipt.RECEIPT_ID + C.R("InboundInfoService_000078"));
                    }
                }

            }
            else if (receipt.RECEIPT_STATUS_SC != ReceiptStatus.New)
            {
                // With neither setting, only a New receipt may take new lines.
                throw new BusinessException(receipt.RECEIPT_ID + C.R("InboundInfoService_000078"));
            }
        }

        /// <summary>
        /// Loads vendors, the partner's customer, the SKUs with their rules and UDFs, locations,
        /// packs and existing LPNs in bulk, so the per-line checks read from caches.
        /// </summary>
        private void PrepareData(List<ReceiptDetailEditDTO> orderDetails)
        {
            string ownerId = string.IsNullOrEmpty(receipt.SKU_OWNER_ID) ? receipt.OWNER_ID : receipt.SKU_OWNER_ID;
            var skus = orderDetails.Select(s => s.SKU_ID).Distinct().ToArray();
            var packIds = orderDetails.Where(w => !string.IsNullOrEmpty(w.PACK_ID)).Select(s => s.PACK_ID).Distinct().ToList();
            var vendors = orderDetails.Where(w => !string.IsNullOrEmpty(w.VENDOR_ID)).Select(s => s.VENDOR_ID).Distinct().ToArray();
            List<string> loations = orderDetails.Where(w => !string.IsNullOrEmpty(w.LOC)).Select(s => s.LOC).Distinct().ToList();
            parterData.RegisterVendor(vendors);
            if (!string.IsNullOrEmpty(relatedData.GetPartner()?.CUSTOMER_ID))
                parterData.RegisterCustomer(new string[] { relatedData.GetPartner()?.CUSTOMER_ID });
            ownerInfo.AddSkus(ownerId, skus);
            ownerInfo.AddSkuRules(ownerId, skus);
            ownerInfo.AddSkuUdfs(ownerId, skus);
            if (!loations.IsEmpty())
                cacheLocationData.RegisterIds(loations);
            skuPackService.Register2(packIds);
            List<string> lpns = orderDetails.Where(w => !string.IsNullOrEmpty(w.LPN_ID)).Select(s => s.LPN_ID).Distinct().ToList();
            cacheLpns = new Dictionary<string, lpn>();
            // An LPN id given on a line that is already in the database goes into cacheLpns, so
            // SetDetailDefault does not create it again.
            if (!StringHelper.IsEmpty(lpns))
            {
                // cacheLpns is filled only when lines carry LPN ids. If none do, it stays empty.
                cacheLpns = repo.GetByQuery<lpn>(l => lpns.Contains(l.LPN_ID), true).ToDictionary(t => t.LPN_ID, v => v);
            }
        }

        private void UpdateReceiptQty(receipt_detail detail, Operation operation, receipt_detail oldDetail)
        {
            var sys = this.sysSetting.Get(receipt.OWNER_ID, "SYS-10015");
            // Only NewDetail changes the totals. Weights and volume are added only when the
            // owner's SYS-10015 is "Y".
            if (operation == Operation.NewDetail)
            {
                //更新总预期数量 总实际数量 总拒收数量
                receipt.TOTAL_EXPECTED_QTY = receipt.TOTAL_EXPECTED_QTY + detail.EXPECTED_QTY;
                receipt.TOTAL_RECEIVED_QTY = receipt.TOTAL_RECEIVED_QTY + detail.RECEIVED_QTY;
                receipt.TOTAL_REJECTED_QTY = receipt.TOTAL_REJECTED_QTY + detail.REJECTED_QTY;
                receipt.TOTAL_AMOUNT = receipt.TOTAL_AMOUNT + detail.TOTAL_AMOUNT;
                if (sys != null && !string.IsNullOrEmpty(sys.VALUE) && sys.VALUE == "Y")
                {
                    receipt.TOTAL_GROSS_WGT = receipt.TOTAL_GROSS_WGT + detail.TOTAL_GROSS_WGT;
                    receipt.TOTAL_NET_WGT = receipt.TOTAL_NET_WGT + detail.TOTAL_NET_WGT;
                    receipt.TOTAL_VOLUME = receipt.TOTAL_VOLUME + detail.TOTAL_VOLUME;
                }
            }
        }

        private void CheckOrderIsComplete()
        {
            // UpdateUdf refuses receipts that are Closed or Cancelled.
            if (Order.RECEIPT_STATUS_SC.IsIn(CommonStatus.Closed, CommonStatus.Cancelled))
            {
                throw new BusinessException(string.Format(C.R("入库单:[{0}],已关闭或已取消"), Order.RECEIPT_ID));
            }

        }


        /// <summary>
        /// 商品详情修改UDF
        /// </summary>
        /// <param name="udfDTO"></param>
        public void UpdateUdf(UDFSettingDTO udfDTO)
        {
            // Extends the receipt's UDF row with the "R_" values, fills it and commits right away.
            CheckExist();
            CheckOrderIsComplete();
            var dto = this.relatedData.GetUdf();
            dto.Extend(udfDTO, "R_");
            CommonMethod.AutoFillModelData(dto, unity);
            this.unitOfWork.Commit();
        }

        public void Arrival(SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData relatedData)
        {
            var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            // Arrival only preloads SKU information for the receipt's lines. A null SKU owner
            // falls back to the owner; an empty one does not.
            if (relatedData.GetOrder() != null)
            {
                var order = relatedData.GetOrder();
                List<string> sku_ids = relatedData.GetDetails().Select(s => s.SKU_ID).Distinct().ToList();
                cacheOwnerInfo.CacheOutboundSkuInfos(order.SKU_OWNER_ID ?? order.OWNER_ID, sku_ids.ToArray());
            }
        }

        public void Palletized(SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData relatedData)
        {
            // Lines already Palletized, Received, Cancelled or Closed are skipped. The processor
            // runs without committing and stores its LPN rows back in the cache.
            if (relatedData == null || relatedData.GetOrder() == null) return;
            var notStatus = new List<int> { ReceiptStatus.Palletized, ReceiptStatus.Received, CommonStatus.Cancelled, CommonStatus.Closed };
            var receiptDetails = relatedData.GetDetails().Where(w => !notStatus.Contains(w.RECEIPT_STATUS_SC)).ToList();
            if (!receiptDetails.Any()) return;
            var processor = unity.Resolve<PalletizedProcessor>();
            var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            var order = relatedData.GetOrder();
            List<string> sku_ids = receiptDetails.Select(s => s.SKU_ID).Distinct().ToList();
            cacheOwnerInfo.CacheOutboundSkuInfos(order.SKU_OWNER_ID ?? order.OWNER_ID, sku_ids.ToArray());
            processor.SetIsAutoCommit(false);
            processor.SetRelatedData(relatedData);
            processor.SetOwnerData(cacheOwnerInfo);
            processor.SetProcessDetailData(receiptDetails);
            processor.Exceute(relatedData.OrderId);
            relatedData.SetLpnDetail(processor.Data);
        }

        public void Receiving(SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData relatedData)
        {
            if (relatedData == null || relatedData.GetOrder() == null) return;
            var order = relatedData.GetOrder();
            var processor = unity.Resolve<ReceivingProcessor>();
            var gProcessor = unity.Resolve<DefaultReceivingGenerateDataProcess>();
            var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            List<ReceiptDetailHistoryEditDTO> rdhs;
            // With a palletizing step, receiving starts from palletized rows not yet received, at
            // their palletized quantity. Otherwise it starts from open lines, at the amount
            // GetDecReduce derives from expected, rejected and received.
            if (relatedData.GetOrderProcess().IS_RECEIPT_PALLETIZED == "Y")
            {
                var rdlDetails = relatedData.GetRDLs().Where(w => w.IS_RECEIVED != "Y").ToList();
                if (!rdlDetails.Any()) return;
                List<string> sku_ids = rdlDetails.Select(s => s.SKU_ID).Distinct().ToList();
                cacheOwnerInfo.CacheOutboundSkuInfos(order.SKU_OWNER_ID ?? order.OWNER_ID, sku_ids.ToArray());
                gProcessor.SetDetailReceivedQtyMap(rdlDetails.ToDictionary(k => k, v => CommonMethod.GetDecValue(v.PALLETIZED_QTY)));
            }
            else
            {
                var notStatus = new List<int> { ReceiptStatus.Received, CommonStatus.Cancelled, CommonStatus.Closed };
                var receiptDetails = relatedData.GetDetails().Where(w => !notStatus.Contains(w.RECEIPT_STATUS_SC)).ToList();
                if (!receiptDetails.Any()) return;
                List<string> sku_ids = receiptDetails.Select(s => s.SKU_ID).Distinct().ToList();
                cacheOwnerInfo.CacheOutboundSkuInfos(order.SKU_OWNER_ID ?? order.OWNER_ID, sku_ids.ToArray());
                gProcessor.SetDetailReceivedQtyMap(receiptDetails.ToDictionary(k => k, v => CommonMethod.GetDecReduce(v.EXPECTED_QTY, v.REJECTED_QTY, v.RECEIVED_QTY)));
            }
            processor.SetRelatedData(relatedData);
            processor.SetOwnerData(cacheOwnerInfo);
            rdhs = gProcessor.GetProcessData();
            // No receivable rows is an error rather than a silent return.
            CheckHasRdhs(rdhs);
            processor.SetIsAutoCommit(false);
            processor.SetProcessData(rdhs);
            processor.Exceute(relatedData.OrderId);
            // Received rows then feed QC or putaway according to the receipt's step switches.
            AddQcDataAndPutawayData(relatedData, processor.Data);
        }

        private void AddQcDataAndPutawayData(CacheReceiptRelatedData relatedData, List<receipt_detail_history> rdhDatas)
        {
            if (rdhDatas == null || !rdhDatas.Any())
            {
                return;
            }
            var process = relatedData.GetOrderProcess();
            var order = relatedData.GetOrder();
            // QC takes precedence: with QC on, no putaway detail is created here, even if putaway
            // is on too.
            if (process.IS_RECEIPT_QC == "Y")
            {
                var service = unity.Resolve<ReceiptQcAppService>();
                service.AutoCreateReceivingQcDetails(relatedData, rdhDatas);
            }
            else if (process.IS_RECEIPT_PUTAWAY == "Y")
            {
                var processor = unity.Resolve<SCM.WMS7.Service.Common.Processor.PutawayProcessor>();
                processor.SetProcessData(relatedData, false);
                // The putaway processor shares this service's unit of work, so its rows are saved
                // with the receipt's.
                processor.SetNewUnitofWork(unitOfWork);
                var ptdList = processor.CreatePutaway(rdhDatas);
                relatedData.SetPutawayDetail(ptdList);
            }
        }

        public void CreatePutawayTask(SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData relatedData)
        {
            if (relatedData == null || relatedData.GetOrder() == null) return;
            // Only putaway details still New become tasks. The processor runs on this unit of work
            // without committing.
            var ptds = relatedData.GetPutawayDetails().Where(w => w.PT_STATUS_SC == PutawayStatus.New).ToList();
            if (!ptds.Any()) return;
            var processor = unity.Resolve<SCM.WMS7.Service.Common.Processor.PutawayProcessor>();
            var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            var order = relatedData.GetOrder();
            List<string> sku_ids = ptds.Select(s => s.SKU_ID).Distinct().ToList();
            cacheOwnerInfo.CacheOutboundSkuInfos(order.SKU_OWNER_ID ?? order.OWNER_ID, sku_ids.ToArray());
            processor.SetIsAutoCommit(false);
            processor.SetNewUnitofWork(unitOfWork);
            processor.SetProcessData(relatedData, false);
            processor.NewAutoGeneratePutawayTask(ptds);
        }

        public void PutawayConfirm(SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData relatedData)
        {
            if (relatedData == null || relatedData.GetOrder() == null) return;
            // Confirms putaway task details in Processing. A separate unit of work with commits
            // prohibited is used for the QC reverse update.
            var ptts = relatedData.GetPutawayTaskDetails().Where(w => w.PT_STATUS_SC == PutawayStatus.Processing).ToList();
            if (!ptts.Any()) return;
            var processor = unity.Resolve<ConfirmProcessor>();
            var invPutawayProcess = unity.Resolve<PutawayInvTrasferByLocFlagProcess>();
            var newUnitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            newUnitOfWork.ProhibitCommit();
            var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            var order = relatedData.GetOrder();
            List<string> sku_ids = ptts.Select(s => s.SKU_ID).Distinct().ToList();
            cacheOwnerInfo.CacheOutboundSkuInfos(order.SKU_OWNER_ID ?? order.OWNER_ID, sku_ids.ToArray());
            processor.SetRelatedData(relatedData);
            processor.SetOwnerData(cacheOwnerInfo);
            processor.DisabledAutoCommit();
            processor.SetProcessData(ptts);
            processor.Exceute(relatedData.OrderId);
            // The inventory transfer runs on the confirm processor's output, and the QC reverse
            // update follows it.
            invPutawayProcess.InitData(relatedData.OrderId, processor.Data);
            invPutawayProcess.InvTrasferOneKeyConfirm();
            unity.Resolve<InboundFunction>().PutawayConfirmUpdateQcReverse(unity, newUnitOfWork.UnitOfWork, processor.Data, null, newUnitOfWork);
        }

        public void Repair()
        {
            CheckExist();
            CheckStatusCanRepair();
            // One repair processor per step code. Steps without an entry, such as arrival, are
            // skipped.
            var processorMap = new Dictionary<int, IRepairProcessor>();
            processorMap.Add(ReceiptStep.Palletized, unity.Resolve<PalletizedProcessor>());
            processorMap.Add(ReceiptStep.PreQc, unity.Resolve<PreQcProcessor>());
            processorMap.Add(ReceiptStep.Receiving, unity.Resolve<ReceivingProcessor>());
            processorMap.Add(ReceiptStep.Qc, unity.Resolve<ReceivedQcProcessor>());
            processorMap.Add(ReceiptStep.Putaway, unity.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.Putaway.PutawayProcessor>());
            processorMap.Add(ReceiptStep.PtQC, unity.Resolve<PtQcProcessor>());
            var allProcessData = relatedData.GetAllProcess();
            // Repairs run in the receipt's SEQ_NO order, once for each step the receipt has.
            foreach (var item in allProcessData.OrderBy(n => n.SEQ_NO))
            {
                if (processorMap.ContainsKey(item.EXECUTE_RPSTEP_SC))
                {
                    processorMap[item.EXECUTE_RPSTEP_SC].Repair(Order.RECEIPT_ID);
                }
            }
        }
    }
}
