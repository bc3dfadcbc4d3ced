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

namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction : BaseService
    {
        #region 公共
        protected readonly NextNumGenService _nextNumberGenService;
        private readonly string putawayLimitDimKey = "LimitDim";
        private UnitOfWorkWrap<scmwmsContext> newUnitofWork;
        private CrudRepositoryBase repo;
        private CacheReceiptRelatedData receiptRelatedData;

        protected readonly IWmsWorkContext _unity; //提供访问context的API的框架入口

        /// <summary>
        /// 收货校验规则
        /// </summary>
        private validation_in_rule_detail _validationInRuleDetail;
        /// <summary>
        /// Readable from outside, but only this class can set it. It decides which shelf-life check
        /// runs during receiving.
        /// </summary>
        public validation_in_rule_detail ValidationInRuleDetail
        {
            get { return _validationInRuleDetail; }
            private set { _validationInRuleDetail = value; }
        }
        #endregion
        private ReceiptOptions options;
        public InboundFunction(NextNumGenService nextNumberGenService, IWmsWorkContext unity)
        {
            _nextNumberGenService = nextNumberGenService;
            _unity = unity;
            // This repository is resolved once per instance. The receiving methods resolve their
            // own from the context they are given.
            repo = unity.Resolve<CrudRepositoryBase>();
        }


        public void SetNewUnitofWork(UnitOfWorkWrap<scmwmsContext> newUnitofWork)
        {
            this.newUnitofWork = newUnitofWork;
        }

		public void SetRelateData(CacheReceiptRelatedData relatedData) 
		{
			receiptRelatedData = relatedData;
		}

		public void AutoFillModelData<T>(T oraModel)
		{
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
            // An empty history means there is nothing to receive, so it is rejected before any
            // location lookup or rule check.
            if (hisList.Count == 0)
            {
                throw new BusinessException(C.R("Inbound_000002"));
            }
            // Locations are loaded once for all history rows and shared by the rule checks and the
            // receiving step.
            var locs = hisList.Select(s => s.LOC).Distinct().ToList();
            var locList = receiptDal.GetByQuery<location>(q => locs.Contains(q.LOC), true);
            string errMessage = string.Empty;
            //合格收货
            foreach (var his in hisList)
            {
                var ReceiveOpmsgList = ReceivingRuleCheck(unity, his, RDto, skuDto, ownerModel, skumodel,
                                                            skuRuleModel, detailmodel, detaillotmodel, locList, validationinrulemodel,
                                                            validationinruledetail, valudationRuleOfilter, valudationRuleSkufilter, ref errMessage);

                // Any failed check stops receiving with the SKU id prefixed to the first error.
                // Each earlier history row has already been received and committed by the inner
                // call, so a failure on a later row leaves those earlier rows received.
                if (ReceiveOpmsgList.FirstOrDefault(f => f.IS_OK == "N") != null)
                {
                    throw new BusinessException(detailmodel.SKU_ID + "," + ReceiveOpmsgList.FirstOrDefault(f => f.IS_OK == "N").ERROR_MSG);
                }

                // Only the first passing message's ExcessQty is used. If no message passes, the
                // excess stays 0.
                decimal excessQty = 0;
                if (ReceiveOpmsgList.FirstOrDefault(f => f.IS_OK == "Y") != null)
                {
                    excessQty = ReceiveOpmsgList.FirstOrDefault(f => f.IS_OK == "Y").ExcessQty;
                }

                // Each history row is received separately, with its own excess quantity and no
                // receiving parameter.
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
            var lotTemplateDal = unity.Resolve<CrudRepository<lot_template_detail>>();
            var poundDal = unity.Resolve<CrudRepository<receipt_pound_detail>>();
            // The receipt status is checked before any field is changed. Steps listed in
            // execptProcess are passed through to this check.
            CheckReceiptStatus(unity, receiptmodel.RECEIPT_ID, ReceiptStep.Receiving, execptProcess: execptProcess);

            // A line whose async status is already Received cannot be received again.
            if (detailmodel.ASYNC_STATUS == ReceiptStatus.Received.ToString())
            {
                throw new BusinessException(String.Format(C.R("InboundReceivingFunction_Check1"), detailmodel.RECEIPT_ID, detailmodel.LINE_ID));
            }

            // The line's receipt date is copied only while the line is New or Arrival. A date
            // already set on the history row always wins.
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
            var ss = unity.Resolve<CacheSysSetting>();
            // Both settings are registered before they are read from the cache.
            ss.Register(rdhmodel.OWNER_ID, "SYS-10011", "SYS-10018");

            //获取用户输入的时间格式系统参数
            var _receiptDFormat = ss.Get(rdhmodel.OWNER_ID, "SYS-10011");
            //有输入则按照对应的格式保存到receiptdate中
            _receiptDFormat.VALUE = _receiptDFormat.VALUE == null ? "" : _receiptDFormat.VALUE;
            if (!string.IsNullOrEmpty(_receiptDFormat.VALUE.Trim()))
            {
                try
                {
                    // A trial round-trip of the current time rejects a format that cannot be
                    // parsed back, before any stored date is touched.
                    Convert.ToDateTime(DateTime.Now.ToString(_receiptDFormat.VALUE));
                }
                catch
                {
                    throw new BusinessException("SYS-10011" + C.R("Processor_DetailProcessor_000007"));
                }
                // Formatting and parsing again drops every part the format leaves out. For
                // example, "yyyy-MM-dd" turns any receipt time into midnight of the same day.
                rdhmodel.RECEIPT_DATE = rdhmodel.RECEIPT_DATE != null ? DateTime.Parse(DateTime.Parse(rdhmodel.RECEIPT_DATE.ToString()).ToString(_receiptDFormat.VALUE)) : DateTime.Parse(DateTime.Now.ToString(_receiptDFormat.VALUE));
            }
            else
            {
                rdhmodel.RECEIPT_DATE = (rdhmodel.RECEIPT_DATE != null) ? rdhmodel.RECEIPT_DATE : DateTime.Now;
            }
            var futurereceipt = ss.GetSetting(rdhmodel.OWNER_ID, "SYS-10018");

            if (futurereceipt != null && futurereceipt.VALUE == "Y")
            {
                // After the formatting step the date can still be DateTime.MinValue, so the
                // current time is used instead, formatted the same way.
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

                // Only the day is compared, so an earlier time on the current day still passes.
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

            string valuationErrMsg = string.Empty;
            //判断是否是否应该跳过校验
            if (ReceivingPara == null || !ReceivingPara.IsSkipShelfCheck)
            {
                //防呆规则配置两套
                if (ValidationInRuleDetail != null)
                {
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
            // Only the older validator fills this message. It is raised with the SKU id in front.
            if (!string.IsNullOrEmpty(valuationErrMsg))
            {
                throw new BusinessException(detailmodel.SKU_ID + valuationErrMsg);
            }
            //开始收货
            ExecuteReceiptReceiving(unity, _unitofWork, receiptmodel, detailmodel, rdhmodel, skumodel, lottemplatedetailList,
                    validationinrulemodel, wh, excessQty, loclist, ReceivingPara);

            var recData = unity.Resolve<ReceiptRelatedData>();
            recData.Register(receiptmodel.RECEIPT_ID);
            // The commit goes through the unit of work resolved from the context, not through the
            // _unitofWork parameter. Serial numbers are registered after receiving, so they are
            // committed together with it.
            var uow = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            SerialReceiving(_unity, new List<receipt_detail_history> { rdhmodel }, recData);
            uow.Commit();
        }

        public void SetRecevingOptions(ReceiptOptions options)
        {
            this.options = options;
        }

    }
}
