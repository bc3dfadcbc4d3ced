/*
 * Posts goods received against an inbound receipt line and keeps related receipt, putaway and
 * serial data in step. The first ExecuteReceiving turns the detail line into receipt history rows
 * and runs the receiving rules on each one. It then hands each row to the second ExecuteReceiving,
 * which checks status, receipt date, lot attributes and shelf life. That overload calls
 * ExecuteReceiptReceiving, which posts quantity, lot, inventory transaction, history, pallet
 * count, inventory and sku_loc, then receives serial numbers and commits. Shared state is set
 * through setters before receiving: the receipt options read by CheckLoc and the
 * ValidationInRuleDetail that picks the shelf-life path. The remaining public methods roll up
 * putaway status, check serial control, choose a receiving location and move serials after
 * putaway.
 */
using SCM.WMS7.DTO.CustomsDeclaration.Solvetra;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Dao;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.ValidationStrategy;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.ReceivingStrategy;
using SCM.WMS7.Model.Models.MYSQL;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using Quantum.FrameWorkCore.UserSession;

namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction : BaseService
    {
        #region 公共
        protected readonly NextNumGenService _nextNumberGenService;
        private readonly string putawayLimitDimKey = "LimitDim";
        private UnitOfWorkWrap<scmwmsContext> newUnitofWork;
        /// <summary>
        /// Resolved once in the constructor; ExecuteReceiptReceiving declares a local repo of its
        /// own that hides this field inside that method.
        /// </summary>
        private CrudRepositoryBase repo;
        /// <summary>
        /// Assigned only through SetRelateData; the receiving flow here resolves its own
        /// ReceiptRelatedData from the context.
        /// </summary>
        private CacheReceiptRelatedData receiptRelatedData;

        protected readonly IWmsWorkContext _unity; //提供访问context的API的框架入口

        /// <summary>
        /// 收货校验规则
        /// </summary>
        private validation_in_rule_detail _validationInRuleDetail;
        /// <summary>
        /// When this holds a rule, the second ExecuteReceiving checks shelf life through
        /// ReceivingStrategyShelfLife; when it is null, it uses ShelfLifeValidate. The setter is
        /// private, so only this class assigns it.
        /// </summary>
        public validation_in_rule_detail ValidationInRuleDetail
        {
            get { return _validationInRuleDetail; }
            private set { _validationInRuleDetail = value; }
        }
        #endregion
        /// <summary>
        /// Set through SetRecevingOptions and read only by CheckLoc; while it is null, the location
        /// check is never skipped.
        /// </summary>
        private ReceiptOptions options;
        public InboundFunction(NextNumGenService nextNumberGenService, IWmsWorkContext unity)
        {
            _nextNumberGenService = nextNumberGenService;
            _unity = unity;
            // One repository is resolved per instance from the context passed in here.
            repo = unity.Resolve<CrudRepositoryBase>();
        }


        public void SetNewUnitofWork(UnitOfWorkWrap<scmwmsContext> newUnitofWork)
        {
            // Kept for callers that supply their own unit of work; the second ExecuteReceiving
            // commits through the wrap it resolves from the context.
            this.newUnitofWork = newUnitofWork;
        }

		public void SetRelateData(CacheReceiptRelatedData relatedData) 
		{
			receiptRelatedData = relatedData;
		}

		public void AutoFillModelData<T>(T oraModel)
		{
            // The shared fill that uses the work context runs first, then the base service's own
            // fill, so the base fill runs last on the same model.
            CommonMethod.AutoFillModelData(oraModel, _unity);
			base.AutoFillModelData(oraModel);
		}

        #region 查询
        private QueryModel putawaySuggestLocFilter;
        private HashSet<string> repUnconfirmLocIds;
        #endregion

        /// <summary>
        /// 一般收货
        /// </summary>
        public void ExecuteReceiving(IWmsWorkContext unity,
                                        UnitOfWork<scmwmsContext> _unitofWork,
                                        receipt receiptmodel,
                                        receipt_detail detailmodel,
                                        receipt_detail_lot detaillotmodel,
                                        owner ownerModel,
                                        sku skumodel,
                                        sku_rule skuRuleModel,
                                        List<lot_template_detail> lottemplatedetailList,
                                        List<owner_alr_setting> owneraltsettingList,
                                        owner_work_setting owsmodel,
                                        sku_loc skuloc,
                                        ReceiptEditDTO RDto,
                                        SkuEditDTO skuDto,
                                        validation_in_rule validationinrulemodel,
                                        List<validation_in_rule_detail> validationinruledetail,
                                        List<validation_in_rule_o_filter> valudationRuleOfilter,
                                        List<validation_in_rule_sku_filter> valudationRuleSkufilter,
                                        WHConfigQueryDTO wh, InvKey receivingInfo = null, LotAttributeEditDTO lotAttributeInfo = null)
        {
            //验证是否按照规定执行
            var receiptDal = unity.Resolve<CrudRepositoryBase>();
            var Rqty = CommonMethod.GetDecValue(detailmodel.RECEIVED_QTY);
            //先处理收货历史
            var hisList = OrganizationReceiptDetailHistory(unity, detailmodel, receiptmodel.receipt_process.IS_RECEIPT_PALLETIZED.Equals("Y"), detaillotmodel, owsmodel, skumodel, skuloc, receivingInfo, lotAttributeInfo);
            // No history rows means there is nothing to receive, so the call stops before any
            // posting.
            if (hisList.Count == 0)
            {
                throw new BusinessException(C.R("Inbound_000002"));
            }
            // Loads every location the history rows name in a single query, so the rule check and
            // CheckLoc can look locations up in this list instead of querying per row.
            var locs = hisList.Select(s => s.LOC).Distinct().ToList();
            var locList = receiptDal.GetByQuery<location>(q => locs.Contains(q.LOC), true);
            // The same string is passed by ref into every ReceivingRuleCheck call in the loop.
            string errMessage = string.Empty;
            //合格收货
            foreach (var his in hisList)
            {
                var ReceiveOpmsgList = ReceivingRuleCheck(unity, his, RDto, skuDto, ownerModel, skumodel,
                                                            skuRuleModel, detailmodel, detaillotmodel, locList, validationinrulemodel,
                                                            validationinruledetail, valudationRuleOfilter, valudationRuleSkufilter, ref errMessage);

                // Any message with IS_OK "N" aborts the call, prefixed with the SKU id. The inner
                // call for each earlier row has already ended with a commit, so rows before the
                // failing one stay received.
                if (ReceiveOpmsgList.FirstOrDefault(f => f.IS_OK == "N") != null)
                {
                    throw new BusinessException(detailmodel.SKU_ID + "," + ReceiveOpmsgList.FirstOrDefault(f => f.IS_OK == "N").ERROR_MSG);
                }

                decimal excessQty = 0;
                // The excess quantity comes from the first OK message; with no OK message it stays
                // 0.
                if (ReceiveOpmsgList.FirstOrDefault(f => f.IS_OK == "Y") != null)
                {
                    excessQty = ReceiveOpmsgList.FirstOrDefault(f => f.IS_OK == "Y").ExcessQty;
                }

                // Passing a null ReceivingParameter means the inner call always runs the
                // shelf-life check for these rows.
                ExecuteReceiving(unity, _unitofWork, receiptmodel, detailmodel, detaillotmodel, his, skumodel, lottemplatedetailList, owneraltsettingList,
                    validationinrulemodel, wh,null, excessQty, locList);
            }
        }

        /// <summary>
        ///   收货
        /// </summary>
        public void ExecuteReceiving(IWmsWorkContext unity,
                                    UnitOfWork<scmwmsContext> _unitofWork,
                                    receipt receiptmodel,
                                    receipt_detail detailmodel,
                                    receipt_detail_lot detaillotmodel,
                                    receipt_detail_history rdhmodel,
                                    sku skumodel,
                                    List<lot_template_detail> lottemplatedetailList,
                                    List<owner_alr_setting> owneraltsettingList,
                                    validation_in_rule validationinrulemodel,
                                    WHConfigQueryDTO wh = null,
                                     ReceivingParameter ReceivingPara = null,
                                     decimal excessQty = 0,
                                     List<location> loclist = null,
                                     List<int> execptProcess = null)
        {
            // Handed to CheckMandatoryLotAttribute for the lot template lookup.
            var lotTemplateDal = unity.Resolve<CrudRepository<lot_template_detail>>();
            var poundDal = unity.Resolve<CrudRepository<receipt_pound_detail>>();
            // Confirms the receipt may enter the receiving step; process codes in execptProcess
            // are passed through to that check.
            CheckReceiptStatus(unity, receiptmodel.RECEIPT_ID, ReceiptStep.Receiving, execptProcess: execptProcess);

            // A detail whose ASYNC_STATUS already reads Received is rejected, and the message
            // names its receipt and line.
            if (detailmodel.ASYNC_STATUS == ReceiptStatus.Received.ToString())
            {
                throw new BusinessException(String.Format(C.R("InboundReceivingFunction_Check1"), detailmodel.RECEIPT_ID, detailmodel.LINE_ID));
            }

            // While the line is New or Arrival, a real receipt date on the detail becomes the
            // history's date, but only when the history has none or has DateTime.MinValue.
            if (new List<int> { ReceiptStatus.New, ReceiptStatus.Arrival }.Contains(detailmodel.RECEIPT_STATUS_SC))
            {
                if ((detailmodel.RECEIPT_DATE != null) && (detailmodel.RECEIPT_DATE != DateTime.MinValue))
                {
                    if (rdhmodel.RECEIPT_DATE == null || rdhmodel.RECEIPT_DATE == DateTime.MinValue)
                    {
                        rdhmodel.RECEIPT_DATE = detailmodel.RECEIPT_DATE;
                    }
                }
            }
            //格式化接受日期
            unity.Resolve<CacheOwnerInfo>();
            unity.Resolve<CacheReceiptInfo>();
            var sysSetting = unity.Resolve<CacheSysSetting>();
            // Both owner settings are registered before they are read with Get and GetSetting
            // below.
            sysSetting.Register(rdhmodel.OWNER_ID, "SYS-10011", "SYS-10018");

            //获取用户输入的时间格式系统参数
            var _receiptDFormat = sysSetting.Get(rdhmodel.OWNER_ID, "SYS-10011");
            //有输入则按照对应的格式保存到receiptdate中
            _receiptDFormat.VALUE = _receiptDFormat.VALUE == null ? "" : _receiptDFormat.VALUE;
            // With a format in SYS-10011, the format is first proven by formatting the current
            // time and parsing it back. Any failure raises a business error naming the setting.
            if (!string.IsNullOrEmpty(_receiptDFormat.VALUE.Trim()))
            {
                try
                {
                    Convert.ToDateTime(DateTime.Now.ToString(_receiptDFormat.VALUE));
                }
                catch
                {
                    throw new BusinessException("SYS-10011" + C.R("Processor_DetailProcessor_000007"));
                }
                // The history date, or now, is formatted with the setting and parsed again, so
                // parts the format leaves out are dropped; a date-only format leaves the time at
                // midnight.
                rdhmodel.RECEIPT_DATE = rdhmodel.RECEIPT_DATE != null ? DateTime.Parse(DateTime.Parse(rdhmodel.RECEIPT_DATE.ToString()).ToString(_receiptDFormat.VALUE)) : DateTime.Parse(DateTime.Now.ToString(_receiptDFormat.VALUE));
            }
            else
            {
                // With no format, an existing date is kept and a missing one becomes now.
                rdhmodel.RECEIPT_DATE = (rdhmodel.RECEIPT_DATE != null) ? rdhmodel.RECEIPT_DATE : DateTime.Now;
            }
            var futurereceipt = sysSetting.GetSetting(rdhmodel.OWNER_ID, "SYS-10018");

            // When SYS-10018 is "Y", a receipt date before today is refused. A missing or MinValue
            // date is first set to now, using the same format rule as above.
            if (futurereceipt != null && futurereceipt.VALUE == "Y")
            {
                if ((rdhmodel.RECEIPT_DATE == null || rdhmodel.RECEIPT_DATE == DateTime.MinValue))
                {
                    if (!string.IsNullOrEmpty(_receiptDFormat.VALUE.Trim()))
                    {
                        rdhmodel.RECEIPT_DATE = DateTime.Parse(DateTime.Now.ToString(_receiptDFormat.VALUE));
                    }
                    else
                    {
                        rdhmodel.RECEIPT_DATE = DateTime.Now;
                    }
                }

                // Both sides are cut to their day through a "yyyy-MM-dd" round trip, so an earlier
                // time today still passes and only an earlier calendar day fails.
                var receiptDate = Convert.ToDateTime(CommonMethod.GetDateTimeValue(rdhmodel.RECEIPT_DATE).ToString("yyyy-MM-dd"));
                var today = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd"));

                if (receiptDate < today)
                {
                    throw new BusinessException(C.R("Processor_DetailProcessor_000008"));
                }
            }
            //设置历史栏位的首次接收日期
            rdhmodel.FIRST_RECEIPT_DATE = detailmodel.FIRST_RECEIPT_DATE == null || detailmodel.FIRST_RECEIPT_DATE == DateTime.MinValue ? rdhmodel.RECEIPT_DATE : detailmodel.FIRST_RECEIPT_DATE;
            //input为空 则不修改任何属性值 
            SetLotAttrDefaultValue(unity, rdhmodel);

            //校验批次栏位必填栏位校验
            CheckMandatoryLotAttribute(detaillotmodel, skumodel, rdhmodel, lotTemplateDal, lottemplatedetailList);

            // Only the ShelfLifeValidate branch writes this message; a non-empty value stops
            // receiving, prefixed with the SKU id.
            string valuationErrMsg = string.Empty;
            //判断是否是否应该跳过校验
            if (ReceivingPara == null || !ReceivingPara.IsSkipShelfCheck)
            {
                //防呆规则配置两套
                if (ValidationInRuleDetail != null)
                {
                    // The strategy checks just this one history row against the rule, the SKU and
                    // the SKU's own sku_rule.
                    var shelfEx = new ReceivingStrategyShelfLife(unity);
                    shelfEx.SetHistory(new List<receipt_detail_history> { rdhmodel });
                    shelfEx.SetRule(ValidationInRuleDetail);
                    shelfEx.SetRelatedData(skumodel, skumodel.sku_rule);
                    shelfEx.SetReceivingParameter(ReceivingPara);
                    shelfEx.Check();
                }
                else
                {
                    valuationErrMsg = ShelfLifeValidate(unity, skumodel, rdhmodel);
                }
            }
            if (!string.IsNullOrEmpty(valuationErrMsg))
            {
                throw new BusinessException(detailmodel.SKU_ID + valuationErrMsg);
            }
            //开始收货
            ExecuteReceiptReceiving(unity, _unitofWork, receiptmodel, detailmodel, rdhmodel, skumodel, lottemplatedetailList,
                    validationinrulemodel, wh, excessQty, loclist, ReceivingPara);

            // The receipt is registered on the related-data object before SerialReceiving reads
            // its receipt serial details.
            var recData = unity.Resolve<ReceiptRelatedData>();
            recData.Register(receiptmodel.RECEIPT_ID);
            var uow = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            SerialReceiving(unity, new List<receipt_detail_history> { rdhmodel }, recData);
            // A single commit covers the posting and the serial receiving for this history row.
            uow.Commit();
        }

        public void SetRecevingOptions(ReceiptOptions options)
        {
            // Must be called before receiving for IsSkipLocValidate to take effect in CheckLoc.
            this.options = options;
        }

        /// <summary>
        /// 收货序列号: for each received line of a serial-controlled SKU, the receipt's serial
        /// numbers still New on that line are received against it (SerialServiceNew, as
        /// ReceiptReceivingAppService.ReceivingSerial does); the caller commits.
        /// </summary>
        public void SerialReceiving(IWmsWorkContext unity, List<receipt_detail_history> rdhs, ReceiptRelatedData recData)
        {
            var serialService = unity.Resolve<SCM.WMS7.Service.Common.Processor.Serial.SerialServiceNew>();
            // Takes serial rows for the whole receipt that are still New; each line group then
            // picks out its own rows.
            var receiptSerialDetails = recData.GetRSDs().Where(n => n.SERIAL_STATUS == ReceiptSerialStatus.New).ToList();
            // History rows are grouped by receipt line, and the first row of each group supplies
            // the owner, SKU and SKU owner.
            foreach (var g in rdhs.GroupBy(n => n.RECEIPT_LINE_ID))
            {
                var modelHistory = g.First();
                serialService.Init(modelHistory.OWNER_ID, modelHistory.SKU_ID, modelHistory.SKU_OWNER_ID);
                // Lines whose SKU is not serial-controlled are skipped without touching serial
                // data.
                if (!serialService.IsSerialSku())
                {
                    continue;
                }
                // Maps serial number to pack quantity for this line, with a null PACK_QTY counting
                // as 0; rows A with 1 and B with null give {A:1, B:0}. A serial number repeated on
                // one line makes ToDictionary throw.
                var serialMap = receiptSerialDetails.Where(n => n.RECEIPT_LINE_ID == g.Key).ToDictionary(n => n.SERIAL_NO, n => n.PACK_QTY.GetValueOrDefault());
                serialService.SetProcessData(serialService.GenerateDetails(g.ToList(), serialMap));
                serialService.Receiving();
            }
        }


        /// <summary>
        /// 檢查獲取的庫位是否符合此項收貨明細的規則 
        /// </summary>
        /// <param name="detailmodel"></param>
        /// <param name="rdhmodel"></param>
        /// <param name="loclist"></param>
        /// <param name="_cacheLocInfo"></param>
        private void CheckLoc(receipt_detail detailmodel, receipt_detail_history rdhmodel, List<location> loclist, CacheLocInfo _cacheLocInfo)
        {
            // The skip applies only when options are set, IsSkipLocValidate is on and the row goes
            // to the detail's own planned location; any other location is still validated.
            if (detailmodel.LOC == rdhmodel.LOC && this.options != null && this.options.IsSkipLocValidate)
            {
                return;
            }

            //如果是接收到STAGE，则跳过Loc检查，才考虑一个触发的规则（收到暂存库）
            if (!rdhmodel.LOC.Equals("STAGE"))
            {
                var loc = default(location);
                // The preloaded list from the caller is preferred; the location cache is used only
                // when no list was passed. A location missing from a passed list is treated as not
                // found.
                if (loclist != null)
                {
                    loc = loclist.FirstOrDefault(f => f.LOC == rdhmodel.LOC);
                }
                else
                {
                    loc = _cacheLocInfo.GetLoc(rdhmodel.LOC);
                }

                if (loc == null)
                {
                    throw new BusinessException(C.R("Processor_DetailProcessor_000017"));
                }

                // LocValidate returns an empty string when the row fits the location; any text is
                // thrown as the error.
                var msg = LocValidate(rdhmodel, loc);
                if (!string.IsNullOrEmpty(msg))
                {
                    throw new BusinessException(msg);
                }
            }
        }

        /// <summary>
        /// 执行收货过账
        /// </summary>
        /// <param name="wh"></param>
        /// <param name="unity"></param>
        /// <param name="_unitofWork"></param>
        /// <param name="receiptmodel"></param>
        /// <param name="detailmodel"></param>
        /// <param name="rdhmodel"></param>
        /// <param name="skumodel"></param>
        /// <param name="lottemplatedetailList"></param>
        /// <param name="validationinrulemodel"></param>
        /// <param name="excessQty"></param>
        private void ExecuteReceiptReceiving(IWmsWorkContext unity
            , UnitOfWork<scmwmsContext> _unitofWork
            , receipt receiptmodel, receipt_detail detailmodel, receipt_detail_history rdhmodel
            , sku skumodel, List<lot_template_detail> lottemplatedetailList, validation_in_rule validationinrulemodel, WHConfigQueryDTO wh = null, decimal excessQty = 0, List<location> loclist = null, ReceivingParameter ReceivingPara = null
            )
        {
            var receipt_processRepository = unity.Resolve<CrudRepository<receipt_process>>();
            var receipt_process_listRepository = unity.Resolve<CrudRepository<receipt_process_list>>();
            var lot_attributeRepository = unity.Resolve<CrudRepository<lot_attribute>>();
            var lot_key_attributeRepository = unity.Resolve<CrudRepository<lot_key_attribute>>();
            var lot_template_detailRepository = unity.Resolve<CrudRepository<lot_template_detail>>();
            var inv_transRepository = unity.Resolve<CrudRepository<inv_trans>>();
            var locationRepository = unity.Resolve<CrudRepository<location>>();
            var receipt_detail_historyRepository = unity.Resolve<CrudRepository<receipt_detail_history>>();
            var sku_lpn_settingRepository = unity.Resolve<CrudRepository<sku_lpn_setting>>();
            var validationInRuleRepository = unity.Resolve<CrudRepository<validation_in_rule>>();
            var _sku_rule_Repository = unity.Resolve<CrudRepository<sku_rule>>();
            var _Owner_Repository = unity.Resolve<CrudRepository<owner>>();
            var receipt_pallets_detailRepository = unity.Resolve<CrudRepository<receipt_pallets_detail>>();
            // This local repository hides the class field and is the one passed to UpdataSkuLoc at
            // the end.
            var repo = unity.Resolve<CrudRepositoryBase>();

            // Used by CheckLoc only when no location list was passed.
            CacheLocInfo _cacheLocInfo = new CacheLocInfo(unity);

            var InvTransRecord = unity.Resolve<InvTransRecord>();
            var commonMethod = unity.Resolve<Inbound.InboundCommonMethod>();

            // 表格明细自定义规则 处理服务
            var _receiptDatailDataDefaultRuleProcessor = unity.Resolve<DataDefaultRuleReceiveDetailProcessor>();


            string userid = UserContext.GetLoginUser().USER_ID;

            // The history always takes the warehouse of the receipt header.
            rdhmodel.WH_ID = receiptmodel.WH_ID;
            // 这里调整 全部使用 缓存对象进行处理 cacheOwnerInfo
            var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();

            // A history row without a SKU owner inherits the detail's.
            if (string.IsNullOrEmpty(rdhmodel.SKU_OWNER_ID))
            {
                rdhmodel.SKU_OWNER_ID = detailmodel.SKU_OWNER_ID;
            }

            // 更新 收货明细 完成数量与收货状态
            UpdateReceiptDetailQtyStatus(unity, detailmodel, rdhmodel, "In", skumodel, validationinrulemodel, excessQty, wh, ReceivingPara);

            // Runs after UpdateReceiptDetailQtyStatus, so the supplier check flag sees the
            // detail's updated RECEIVED_QTY. A null result leaves LOT and KEY_LOT empty.
            var lot_attribute = CommonMethod.GetCheckLotAndKeyLot(rdhmodel, TransType.IN, "", wh
                    , isSupplierNullCheckLot: detailmodel.RECEIVED_QTY != 0);
            string lotString = string.Empty, keylotString = string.Empty;
            if (lot_attribute != null)
            {
                lotString = lot_attribute.LOT;
                keylotString = lot_attribute.KEY_LOT;
            }
            rdhmodel.LOT = lotString;
            rdhmodel.KEY_LOT = keylotString;

            // The inventory transaction is written before the location and quantity checks; its id
            // is copied to TRANS_ID further down.
            var inv_transID = InvTransRecord.InsertReceiptInvTrans(unity, _unitofWork, detailmodel, rdhmodel);

            // 触发 目标这里 的库位规则 判断
            CheckLoc(detailmodel, rdhmodel, loclist, _cacheLocInfo);


            // 过账数量检查
            if (rdhmodel.RECEIVED_QTY <= 0)
            {
                // "过账数量不能为0，请重新输入"
                throw new BusinessException(C.R("Inbound_000003"));
            }

            // 统一处理多枚举字段类型中为空会报错的问题
            rdhmodel.LPN_ID = string.IsNullOrEmpty(rdhmodel.LPN_ID) ? "N/A" : rdhmodel.LPN_ID;
            // Empty case ids become "N/A" like LPN ids, while pack id and a pack quantity of 0 or
            // less fall back to the detail's values.
            rdhmodel.CASE_ID = string.IsNullOrEmpty(rdhmodel.CASE_ID) ? "N/A" : rdhmodel.CASE_ID;
            rdhmodel.PACK_ID = string.IsNullOrEmpty(rdhmodel.PACK_ID) ? detailmodel.PACK_ID : rdhmodel.PACK_ID;
            rdhmodel.PACK_QTY = rdhmodel.PACK_QTY <= 0 ? detailmodel.PACK_QTY : rdhmodel.PACK_QTY;

            // Auto-fill runs before TRANS_ID is set and before ConvertNULL, so neither step
            // overwrites the transaction id.
            this.AutoFillModelData(rdhmodel);
            rdhmodel.TRANS_ID = inv_transID;
            CommonMethod.ConvertNULL(rdhmodel, true);

            // 设置收货明细的默认值 start
            _receiptDatailDataDefaultRuleProcessor.Init(rdhmodel.OWNER_ID, null);
            // When the owner has default rules, the history makes a round trip through the edit
            // DTO. rdhmodel is replaced by the mapped object, so the insert and everything after
            // it use that new instance.
            if (_receiptDatailDataDefaultRuleProcessor.HasSetting)
            {
                var rdhmodelDto = WmsAutoMapper.Mapper.Map<receipt_detail_history, ReceiptDetailHistoryEditDTO>(rdhmodel);
                _receiptDatailDataDefaultRuleProcessor.SetReceiptDetailHistoryData(rdhmodelDto);
                _receiptDatailDataDefaultRuleProcessor.SetDataDefault(rdhmodelDto);
                rdhmodel = WmsAutoMapper.Mapper.Map<ReceiptDetailHistoryEditDTO, receipt_detail_history>(rdhmodelDto);
            }

            // The history row is inserted only after defaults are applied.
            unity.Resolve<WMSCrudRepository>().Insert(rdhmodel);

            //半托盘检查


            var sku_rule = cacheOwnerInfo.GetSkuRule(rdhmodel.OWNER_ID, rdhmodel.SKU_ID);

            var owner = cacheOwnerInfo.GetOwner(rdhmodel.OWNER_ID);

            // The SKU rule's validation rule wins; the owner's rule is used only when the SKU rule
            // is missing or names none.
            if (sku_rule != null && !string.IsNullOrEmpty(sku_rule.VALIDATION_IN_RULE_ID))
            {
                var validationrule = validationInRuleRepository.GetByID(sku_rule.VALIDATION_IN_RULE_ID);

                // Pallet counting runs only when the chosen rule has CALCULATION_SKU_PALLENT "Y"
                // and the SKU has an LPN setting.
                if (validationrule.CALCULATION_SKU_PALLENT == "Y")
                {

                    var sku_lpn_setting = sku_lpn_settingRepository.Get(s => s.OWNER_ID == rdhmodel.OWNER_ID && s.SKU_ID == rdhmodel.SKU_ID);

                    if (sku_lpn_setting != null)
                    {

                        // At most one pallet record is written per history GUID.
                        if (receipt_pallets_detailRepository.Get(s => s.GUID == rdhmodel.GUID) == null)
                        {
                            // PALLET_QTY is the received quantity divided by the standard pallet
                            // size raised by the tolerance percent, rounded up; 250 received with
                            // STANDARD_NUMBER 100 and TOLERANCE_RATIO 0 gives 2.5, so 3.
                            var pallets = new receipt_pallets_detail()
                            {
                                GUID = rdhmodel.GUID,
                                RECEIPT_ID = rdhmodel.RECEIPT_ID,
                                RECEIPT_LINE_ID = rdhmodel.RECEIPT_LINE_ID,
                                LPN_CODE = sku_lpn_setting.LPN_CODE,
                                LPN_NAME = sku_lpn_setting.LPN_NAME,
                                PALLET_QTY = Math.Ceiling((decimal)(rdhmodel.RECEIVED_QTY / (sku_lpn_setting.STANDARD_NUMBER * (1 + sku_lpn_setting.TOLERANCE_RATIO / 100)))),
                                CREATED_BY = rdhmodel.CREATED_BY,
                                CREATED_DATE = rdhmodel.CREATED_DATE,
                                UPDATED_BY = rdhmodel.UPDATED_BY,
                                UPDATED_DATE = rdhmodel.UPDATED_DATE
                            };
                            this.AutoFillModelData(pallets);
                            CommonMethod.ConvertNULL(pallets, true);
                            receipt_pallets_detailRepository.Insert(pallets);
                        }
                    }
                }
            }
            else
            {
                // Owner-level fallback; it builds the same pallet record as the SKU-rule branch.
                if (owner != null && !string.IsNullOrEmpty(owner.VALIDATION_IN_RULE_ID))
                {
                    var validationrule = validationInRuleRepository.GetByID(owner.VALIDATION_IN_RULE_ID);
                    if (validationrule.CALCULATION_SKU_PALLENT == "Y")
                    {
                        var sku_lpn_setting = sku_lpn_settingRepository.Get(s => s.OWNER_ID == rdhmodel.OWNER_ID && s.SKU_ID == rdhmodel.SKU_ID);

                        if (sku_lpn_setting != null)
                        {
                            if (receipt_pallets_detailRepository.Get(s => s.GUID == rdhmodel.GUID) == null)
                            {
                                // Same PALLET_QTY rounding-up formula as the SKU-rule branch
                                // above.
                                var pallets = new receipt_pallets_detail()
                                {
                                    GUID = rdhmodel.GUID,
                                    RECEIPT_ID = rdhmodel.RECEIPT_ID,
                                    RECEIPT_LINE_ID = rdhmodel.RECEIPT_LINE_ID,
                                    LPN_CODE = sku_lpn_setting.LPN_CODE,
                                    LPN_NAME = sku_lpn_setting.LPN_NAME,
                                    PALLET_QTY = Math.Ceiling((decimal)(rdhmodel.RECEIVED_QTY / (sku_lpn_setting.STANDARD_NUMBER * (1 + sku_lpn_setting.TOLERANCE_RATIO / 100)))),
                                    CREATED_BY = rdhmodel.CREATED_BY,
                                    CREATED_DATE = rdhmodel.CREATED_DATE,
                                    UPDATED_BY = rdhmodel.UPDATED_BY,
                                    UPDATED_DATE = rdhmodel.UPDATED_DATE
                                };

                                this.AutoFillModelData(pallets);
                                CommonMethod.ConvertNULL(pallets, true);
                                receipt_pallets_detailRepository.Insert(pallets);
                            }
                        }
                    }
                }
            }


            //记录Inventory
            InvTransRecord.ExecuteSpInventory(_unitofWork, rdhmodel, "receipt_detail_history", "Y", InvOperationType.ReceiptReceiving, CommonMethod.GetDecValue(rdhmodel.RECEIVED_QTY));

            //更新Sku Loc表
            var sku_loc = new sku_loc() { OWNER_ID = rdhmodel.OWNER_ID, SKU_ID = rdhmodel.SKU_ID, LAST_IN_LOC = rdhmodel.LOC };
            // Records this location as the SKU's LAST_IN_LOC, which GetReceivingLoc returns when
            // SYS-10007 is "Y".
            UpdataSkuLoc(repo, sku_loc);

        }

        /// <summary>
        /// 更新入库单的上架进度: 已完成上架明细的上架量汇总到 TOTAL_PUTAWAY_QTY (上架确认累加的同一数量); PT_STATUS_SC 在全部明细上架完成时为完成,
        /// 有上架量或上架中的明细时为上架中, 否则为新建
        /// </summary>
        public void UpdateReceiptPTStatus(string receiptId, WHConfigQueryDTO wh = null)
        {
            // Works on the instance's own context, not on one passed in.
            var crud = _unity.Resolve<CrudRepositoryBase>();
            var receiptModel = crud.GetByID<receipt>(receiptId);
            // An unknown receipt id returns quietly without changing anything.
            if (receiptModel == null)
            {
                return;
            }
            var putawayDetails = crud.GetByQuery<putaway_detail>(d => d.RECEIPT_ID == receiptId, true, true);
            // Only Complete details count toward the total, and a null PUTAWAY_QTY adds 0.
            receiptModel.TOTAL_PUTAWAY_QTY = putawayDetails.Where(d => d.PT_STATUS_SC == PutawayStatus.Complete).Sum(d => d.PUTAWAY_QTY ?? 0);
            // Complete 10 plus Closed gives Complete; Complete 10 plus New gives Processing
            // because the total is above 0; no details at all gives New.
            receiptModel.PT_STATUS_SC = putawayDetails.Any() && putawayDetails.All(d => d.PT_STATUS_SC == PutawayStatus.Complete || d.PT_STATUS_SC == PutawayStatus.Closed)
                ? PutawayStatus.Complete
                : receiptModel.TOTAL_PUTAWAY_QTY > 0 || putawayDetails.Any(d => d.PT_STATUS_SC == PutawayStatus.Processing) ? PutawayStatus.Processing : PutawayStatus.New;
            crud.Update(receiptModel);
            // The update is committed immediately, inside this method.
            _unity.Resolve<UnitOfWork<scmwmsContext>>().Commit();
        }

        /// <summary>
        /// 货品是否序列号管控: 货品规则 IS_SERIAL 为 Y 时返回 "Y", 否则 "N"
        /// </summary>
        public string checkSerailControl(IWmsWorkContext unity, string ownerId, string skuId)
        {
            var skuRule = unity.Resolve<CrudRepositoryBase>().Get<sku_rule>(r => r.OWNER_ID == ownerId && r.SKU_ID == skuId, true);
            // A missing rule or any value other than exactly "Y" yields "N".
            return "Y".Equals(skuRule?.IS_SERIAL) ? "Y" : "N";
        }

        /// <summary>
        /// 货主没有维护序列号管控方式时不允许操作序列号
        /// </summary>
        public void checkOwnerSerailControl(IWmsWorkContext unity, string ownerId)
        {
            var ownerModel = unity.Resolve<CrudRepositoryBase>().Get<owner>(o => o.OWNER_ID == ownerId, true);
            // A missing owner and a blank SERIAL_CONTROL both raise the same error.
            if (string.IsNullOrWhiteSpace(ownerModel?.SERIAL_CONTROL))
            {
                throw new BusinessException(string.Format(C.R("Processor_Serial_000024"), ownerId));
            }
        }

        /// <summary>
        /// 收货库位: 参数 SYS-10007 开启 (Y) 时取货品上次收货库位; 否则 (或没有上次收货库位时) 取货品规则的收货库位, 再取货主的收货库位
        /// </summary>
        public string GetReceivingLoc(IWmsWorkContext unity, owner_work_setting setting, sku sku, sku_loc skuLoc, sku_rule skuRule = null, owner ownerModel = null)
        {
            var crud = unity.Resolve<CrudRepositoryBase>();
            // Without a passed setting, SYS-10007 is read for the SKU's owner.
            setting = setting ?? CacheMethod.GetSetting("SYS-10007", sku?.OWNER_ID, unity);
            // The last location is used only when the setting is "Y" and a last location exists;
            // otherwise the code falls through to the SKU rule's IN_LOC, then the owner's IN_LOC,
            // and returns null when none of them has one.
            if ("Y".Equals(setting?.VALUE) && !string.IsNullOrEmpty(skuLoc?.LAST_IN_LOC))
            {
                return skuLoc.LAST_IN_LOC;
            }
            skuRule = skuRule ?? crud.Get<sku_rule>(r => r.OWNER_ID == sku.OWNER_ID && r.SKU_ID == sku.SKU_ID, true);
            if (!string.IsNullOrEmpty(skuRule?.IN_LOC))
            {
                return skuRule.IN_LOC;
            }
            ownerModel = ownerModel ?? crud.Get<owner>(o => o.OWNER_ID == sku.OWNER_ID, true);
            return ownerModel?.IN_LOC;
        }

        /// <summary>
        /// 上架后更新库存序列号的库位: 入库单该货品的序列号 (限定 LPN、箱号、序列号时按其筛选) 移到上架库位
        /// </summary>
        public void ExecutePutawayTaskUpdateInvSerial(IWmsWorkContext unity, string receiptId, string skuId, List<string> lpnIds, string caseId, string loc, List<string> serialNos = null)
        {
            // Serials are loaded for this receipt and SKU, then narrowed by each filter that was
            // given.
            var query = unity.Resolve<CrudRepositoryBase>().GetQueryableByQuery<inv_serial>(s => s.RECEIPT_ID == receiptId && s.SKU_ID == skuId, false);
            // A null or empty list, or an empty case id, adds no filter for that field.
            if (lpnIds != null && lpnIds.Any())
            {
                query = query.Where(s => lpnIds.Contains(s.LPN_ID));
            }
            if (!string.IsNullOrEmpty(caseId))
            {
                query = query.Where(s => s.CASE_ID == caseId);
            }
            if (serialNos != null && serialNos.Any())
            {
                query = query.Where(s => serialNos.Contains(s.SERIAL_NO));
            }
            var serials = query.ToList();
            // When nothing matches, the method returns without committing.
            if (serials.Count == 0)
            {
                return;
            }
            // Only the loaded entities are changed in memory; the commit below writes the new
            // location.
            serials.ForEach(s => s.LOC = loc);
            unity.Resolve<UnitOfWork<scmwmsContext>>().Commit();
        }

        /// <summary>
        /// 判断sku是不是停用了 (BaseInfoService.CheckSkuEnableStatu: it needs only the warehouse, so an instance without a context runs it)
        /// </summary>
        public void CheckSkuEnableStatu(List<string> skuIds, string ownerId, WHConfigQueryDTO wh)
        {
            new BaseInfoService(null).CheckSkuEnableStatu(skuIds, ownerId, wh);
        }
    }
}
