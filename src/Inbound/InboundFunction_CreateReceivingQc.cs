/*
 * Builds a quality-check order for one receipt from the receipt's received-history lines. It
 * validates the receipt's status and QC process flags, then reuses the receipt's existing QC
 * header or inserts a new one. Each history line not yet flagged as generated gets a QC rule: the
 * SKU rule's rule first, then the owner's. That rule, a vendor-wide skip flag and the SKU/vendor
 * good-count history decide how much to inspect, and one qc_detail is inserted per line. Each
 * history line and then the receipt are flagged as generated, and the QC id is returned.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using WmsAutoMapper;

namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction: BaseService
    {
        /// <summary>
        /// IS_RECEIPT_PTQC set to "Y" switches the status check, the new header's QC_FLOW_SC and
        /// the reopen step to the PtQC flow; any other value uses the normal Qc flow.
        /// </summary>
        public string CreateReceivingQc(string id, IWmsWorkContext unity, string IS_RECEIPT_PTQC = "N")
        {
            var _userInfo = UserContext.GetLoginUser();
            var UserSessionId = UserContext.GetUserSessionID();
            var _receipt_processRepo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<receipt_process>>();
            var _receipt_process_listRepo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<receipt_process_list>>();
            var _receiptRepo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<receipt>>();
            var _receipt_detail_historyRepo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<receipt_detail_history>>();
            var _receipt_detail_lotRepo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<receipt_detail_lot>>();
            var _skuRepo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<sku>>();
            var _sku_ruleRepo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<sku_rule>>();
            var _qcRepo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<qc>>();
            var _qc_detailRepo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<qc_detail>>();
            var _qc_ruleRepo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<qc_rule>>();
            var _qc_rule_detailRepo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<qc_rule_detail>>();
            var _owner_work_settingRepo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<owner_work_setting>>();
            var _sys_settingRepo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<sys_setting>>();
            var _vendorRepo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<vendor>>();
            var _ownerRepo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<owner>>();
            var qcDetailProcessor = unity.Resolve<DataDefaultRuleQcDetailProcessor>();

            var cacheOwner = unity.Resolve<CacheOwnerInfo>();
            var inboundCommonMethod = unity.Resolve<InboundCommonMethod>();

            var _receipt_detail_modelRepo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<receipt_detail>>();

            var receiptmodel = _receiptRepo.GetByID(id);

            var whModel = CommonMethod.GetWh(unity);
            //判断收货主档是否关闭或删除或取消, 收货主档的状态是否正常
            if (receiptmodel.RECEIPT_STATUS_SC.Equals(CommonStatus.Closed) || receiptmodel.RECEIPT_STATUS_SC.Equals(CommonStatus.Cancelled))
            {
                // Closed or cancelled receipts are rejected before any repository is written to.
                throw new BusinessException(C.R("Inbound_000129"));
            }

            //取头档转换后的数据
            var receiptedit = new ReceiptEditDTO();
            // The header and its arrival, trade-partner and transport parts are mapped into one
            // DTO, which later feeds QcRuleDetailFilter and CreateQcSetDefaultRuleData for every
            // line.
            receiptmodel.Map(receiptedit);
            //获取日期
            receiptmodel.receipt_arrival.Map(receiptedit);
            receiptmodel.receipt_trade_partner.Map(receiptedit);
            receiptmodel.receipt_transport.Map(receiptedit);
            //判断质检流程中是否勾选内检或PTQC
            var receiptprocessmodel = _receipt_processRepo.GetByID(id);
            // Needs-QC is refused only when IS_RECEIPT_QC is not "Y" and IS_RECEIPT_PTQC is
            // not "Y"; an empty or null PTQC flag counts as not "Y". This reads the stored
            // process flag, not the IS_RECEIPT_PTQC
            // parameter.
            if (!receiptprocessmodel.IS_RECEIPT_QC.Equals("Y") && (string.IsNullOrEmpty(receiptprocessmodel.IS_RECEIPT_PTQC) || !receiptprocessmodel.IS_RECEIPT_PTQC.Equals("Y")))
            {
                //不需要质检
                throw new BusinessException(C.R("Inbound_000130"));
            }
            //判断收货单的状态
            if (!IS_RECEIPT_PTQC.Equals("Y"))
            {
                // The PtQC branch checks the PtQC step and also passes false, null and a
                // one-element list, where the normal branch uses only the defaults.
                CheckReceiptStatus(unity, receiptmodel.RECEIPT_ID, ReceiptStep.Qc);
            }
            else
            {
                CheckReceiptStatus(unity, receiptmodel.RECEIPT_ID, ReceiptStep.PtQC, false, null, new List<int> { 60 });
            }

            // Becomes "Y" only when the receipt has a vendor whose master record is marked
            // IS_SKIP_QC "Y"; every line then gets QC_QTY 0 and its whole received quantity as
            // skip quantity.
            var IS_SKIP_QC = string.Empty;
            if (!string.IsNullOrEmpty(receiptmodel.VENDOR_ID))
            {
                var vendorMasterData = _vendorRepo.GetByID(receiptmodel.VENDOR_ID);
                if (vendorMasterData != null && vendorMasterData.IS_SKIP_QC == "Y")
                {
                    IS_SKIP_QC = "Y";
                }
            }

            // Only one QC header is kept per receipt, so a repeated call adds lines to the
            // existing header instead of creating a second one.
            var qcmodel = _qcRepo.GetByQuery(d => d.RECEIPT_ID.Equals(id)).FirstOrDefault();
            if (qcmodel == null)
            {
                //生成QC主档
                qcmodel = new qc
                {
                    WH_ID = receiptmodel.WH_ID,
                    QC_ID = _nextNumberGenService.GenNextNumStr("QC", null),
					OWNER_ID = receiptmodel.OWNER_ID,
					SKU_OWNER_ID = receiptmodel.SKU_OWNER_ID,
					RECEIPT_ID = receiptmodel.RECEIPT_ID,
					EXTERNAL_RECEIPT_ID = receiptmodel.EXTERNAL_RECEIPT_ID,
					PO_ID = receiptmodel.PO_ID,
					INBOUND_ID = receiptmodel.INBOUND_ID,
                    QC_TYPE_SC = "Normal",
					QC_STATUS_SC = QcStatus.New,
                    QC_FLOW_SC = IS_RECEIPT_PTQC.Equals("Y") ? QcFlow.PtQc : QcFlow.Qc,
                    IS_RECEIVED = "Y",
                    IS_QC = "Y",
					VENDOR_ID = receiptmodel.VENDOR_ID,
					VENDOR_NAME = receiptmodel.VENDOR_NAME,
					QC_BY = UserContext.GetLoginUser().UserID,
					QC_DATE = DateTime.Now
                };
				
                // The header is auto-filled, has its nulls normalised and passes the quantity
                // check before it is inserted.
                AutoFillModelData<qc>(qcmodel);
                CommonMethod.ConvertNULL(qcmodel, true);
                CommonMethod.CheckQty(qcmodel);
                _qcRepo.Insert(qcmodel);

                ScopedTask.Run(scopedUnity =>
                {
                });
            }

            //按收货明细档创建QC明细档
            var receiptDetailList = _receipt_detail_historyRepo.GetByQuery(d => d.RECEIPT_ID.Equals(receiptmodel.RECEIPT_ID) && d.IS_GENERATE_QC != "Y");
            // When new lines arrive for a header already marked Complete, the header is moved back
            // to processing under the step that matches the flow, so new lines are not attached to
            // a finished QC.
            if (receiptDetailList.Any() && qcmodel.QC_STATUS_SC == QcStatus.Complete)
            {
                //更新QC状态
                if (!IS_RECEIPT_PTQC.Equals("Y"))
                {
                    //生成QC主档完成, 更新QC单的状态为处理中
                    UpdateQcToProcessing(unity, qcmodel, ReceiptStep.Qc);
                }
                else
                {
                    //生成QC主档完成, 更新QC单的状态为处理中
                    UpdateQcToProcessing(unity, qcmodel, ReceiptStep.PtQC);
                }
            }

            var maxLineId = decimal.Zero;
            var existedQcDetailList = _qc_detailRepo.GetByQuery(d => d.RECEIPT_ID.Equals(id));
            if (existedQcDetailList.Count > 0)
            {
                maxLineId = existedQcDetailList.Max(d => d.LINE_ID);
            }

            // Loads the SKU/vendor relations for all distinct SKUs in one call, so the per-line
            // GetSkuRelatedVendor lookup below can read them from the cache.
            var skuIds = receiptDetailList.Select(p => p.SKU_ID).Distinct().ToList();
            cacheOwner.AddSkuRelatedVendors(receiptmodel.OWNER_ID, skuIds.ToArray());

            foreach (var item in receiptDetailList)
            {

                // Repeats the query's filter inside the loop; a null flag counts as not yet
                // generated.
                if (item.IS_GENERATE_QC != null && item.IS_GENERATE_QC.Equals("Y")) continue;

                // The rule is chosen in this order: the SKU rule's QC_RULE_ID, else the owner's.
                // An IS_QC of "N" on the SKU rule clears either choice, which leaves the line with
                // no rule detail and QC_QTY 0.
                var skuRuleModel = _sku_ruleRepo.GetByID(item.SKU_OWNER_ID, item.SKU_ID);

                qc_rule_detail qcRuleDetail = null;
                var QC_RULE_ID = string.Empty;

                //按商品+质检规则, 货主+质检规则 的优先级获取一条质检规则
                if (skuRuleModel != null && !string.IsNullOrEmpty(skuRuleModel.QC_RULE_ID)) QC_RULE_ID = skuRuleModel.QC_RULE_ID;

                if (string.IsNullOrEmpty(QC_RULE_ID))
                {
                    var ownerMasterData = _ownerRepo.GetByID(item.OWNER_ID);
                    if (ownerMasterData != null && !string.IsNullOrEmpty(ownerMasterData.QC_RULE_ID)) QC_RULE_ID = ownerMasterData.QC_RULE_ID;
                }

                if (skuRuleModel?.IS_QC == "N") QC_RULE_ID = string.Empty;

                //找能匹配质检策略的质检明细规则
                if (!string.IsNullOrEmpty(QC_RULE_ID))
                {
                    // A candidate detail must have this rule id, contain the receipt type in
                    // RECEIPT_TYPE_SC (a substring match), be active and QC-enabled, and have the
                    // received quantity within MIN..MAX inclusive. For example, a received
                    // quantity of 50 matches the range 1–100. QcRuleDetailFilter then reduces the
                    // list to one detail or null.
                    var qcRuleDetailList = _qc_rule_detailRepo.GetByQuery(
                        d => d.QC_RULE_ID.Equals(QC_RULE_ID)
                        &&
                        d.RECEIPT_TYPE_SC.Contains(receiptmodel.RECEIPT_TYPE_SC)
                        &&
                        d.IS_ACTIVE.Equals("Y")
                        &&
                        d.IS_QC.Equals("Y")
                        &&
                        d.MAX_SKU_QTY >= item.RECEIVED_QTY
                        &&
                        d.MIN_SKU_QTY <= item.RECEIVED_QTY).ToList();

                    var receiptDetail = GetReceiptDetailDto(unity, item.RECEIPT_ID, item.RECEIPT_LINE_ID);

                    qcRuleDetail = inboundCommonMethod.QcRuleDetailFilter(unity, qcRuleDetailList, receiptedit, receiptDetail);
                }

                // QC_QTY stays 0 when the vendor skips QC or no rule detail matched. Otherwise
                // GetQcQtyByQcRule derives it from the received quantity and the SKU's weighted
                // flag.
                var QC_QTY = 0m;
                if (IS_SKIP_QC != "Y")
                {
                    if (qcRuleDetail != null)
                    {
                        QC_QTY = GetQcQtyByQcRule(qcRuleDetail, item.RECEIVED_QTY.GetDecValue(), skuRuleModel?.IS_WEIGHTED);
                    }
                }

                maxLineId++;

                // The expected quantity is the full received quantity, and the skip quantity is
                // the rest after inspection: received 100 with QC_QTY 10 gives QC_SKIP_QTY 90.
                // With no rule detail, the rule id is blank and the rule line is 0.
                var qcdetailmodel = new qc_detail
                {
                    WH_ID = receiptmodel.WH_ID,
                    QC_ID = qcmodel.QC_ID,
                    LINE_ID = maxLineId,
                    QC_STATUS_SC = QcStatus.New,
                    RECEIPT_ID = item.RECEIPT_ID,
                    RECEIPT_LINE_ID = item.RECEIPT_LINE_ID,
                    RECEIVED_ID = item.GUID,
                    OWNER_ID = item.OWNER_ID,
                    SKU_OWNER_ID = item.SKU_OWNER_ID,
                    SKU_ID = item.SKU_ID,
                    SKU_NAME = item.SKU_NAME,
                    PACK_ID = item.PACK_ID,
                    UOM_ID = item.UOM_ID,
                    EA_UOM_ID = item.EA_UOM_ID,
                    PACK_QTY = item.PACK_QTY,
                    EXPECTED_QTY = item.RECEIVED_QTY,//应检数 = 收货数量
                    QC_SKIP_QTY = item.RECEIVED_QTY.GetDecValue() - QC_QTY,  //免检数 = 收货数量 - 扣除免检数
                    QCD_SKIP_QTY = decimal.Zero,
                    QCD_QTY = decimal.Zero,
                    QC_QTY = QC_QTY,
                    GOOD_QTY = decimal.Zero,
                    DAMAGE_QTY = decimal.Zero,
                    HOLD_QTY = decimal.Zero,
                    QC_RESULT_SC = "",
                    LOT = item.LOT,
                    KEY_LOT = item.KEY_LOT,
                    LOC = item.LOC,
                    LPN_ID = item.LPN_ID,
                    CASE_ID = item.CASE_ID,
                    LOT_ATTR01 = item.LOT_ATTR01,
                    LOT_ATTR02 = item.LOT_ATTR02,
                    LOT_ATTR03 = item.LOT_ATTR03,
                    LOT_ATTR04 = item.LOT_ATTR04,
                    LOT_ATTR05 = item.LOT_ATTR05,
                    LOT_ATTR06 = item.LOT_ATTR06,
                    LOT_ATTR07 = item.LOT_ATTR07,
                    LOT_ATTR08 = item.LOT_ATTR08,
                    LOT_ATTR09 = item.LOT_ATTR09,
                    LOT_ATTR10 = item.LOT_ATTR10,
                    LOT_ATTR11 = item.LOT_ATTR11,
                    LOT_ATTR12 = item.LOT_ATTR12,
                    LOT_ATTR13 = item.LOT_ATTR13,
                    LOT_ATTR14 = item.LOT_ATTR14,
                    LOT_ATTR15 = item.LOT_ATTR15,
                    LOT_ATTR16 = item.LOT_ATTR16,
                    LOT_ATTR17 = item.LOT_ATTR17,
                    LOT_ATTR18 = item.LOT_ATTR18,
                    LOT_ATTR19 = item.LOT_ATTR19,
                    LOT_ATTR20 = item.LOT_ATTR20,
                    LOT_ATTR21 = item.LOT_ATTR21,
                    LOT_ATTR22 = item.LOT_ATTR22,
                    LOT_ATTR23 = item.LOT_ATTR23,
                    LOT_ATTR24 = item.LOT_ATTR24,
                    LOT_ATTR25 = item.LOT_ATTR25,
                    LOT_ATTR26 = item.LOT_ATTR26,
                    LOT_ATTR27 = item.LOT_ATTR27,
                    LOT_ATTR28 = item.LOT_ATTR28,
                    LOT_ATTR29 = item.LOT_ATTR29,
                    LOT_ATTR30 = item.LOT_ATTR30,
                    FACTORY_CODE = item.FACTORY_CODE,
                    STORAGE_LOCATION = item.STORAGE_LOCATION,
                    EXTERNAL_LOT = item.EXTERNAL_LOT,
                    PRODUCE_DATE = item.PRODUCE_DATE,
                    EXPIRE_DATE = item.EXPIRE_DATE,
                    SKU_PROPERTY = item.SKU_PROPERTY,
                    RECEIPT_DATE = item.RECEIPT_DATE,
                    VENDOR_ID = item.VENDOR_ID,
                    VOLUME = item.VOLUME,
                    GROSS_WGT = item.GROSS_WGT,
                    NET_WGT = item.NET_WGT,
                    UNIT_PRICE = item.UNIT_PRICE,
                    QC_RULE_ID = qcRuleDetail == null ? "" : qcRuleDetail.QC_RULE_ID,
                    QC_RULE_LINE_ID = qcRuleDetail == null ? decimal.Zero : qcRuleDetail.LINE_ID
                };

                // CalcSkipQtyBySkuVendor runs after the default-rule data is applied, so when the
                // SKU/vendor history qualifies, its full skip replaces the rule-based quantities
                // before the detail is filled and inserted.
                CreateQcSetDefaultRuleData(unity, receiptedit, qcmodel, qcdetailmodel);

                CalcSkipQtyBySkuVendor(cacheOwner.GetSkuRelatedVendor(qcdetailmodel.OWNER_ID, qcdetailmodel.SKU_ID, qcdetailmodel.VENDOR_ID), qcdetailmodel);

                AutoFillModelData<qc_detail>(qcdetailmodel);
                CommonMethod.ConvertNULL(qcdetailmodel, true);

                _qc_detailRepo.Insert(qcdetailmodel);

                // Flagging the history line keeps later calls from creating a second detail for
                // it; the receipt itself is flagged below, after the loop.
                item.IS_GENERATE_QC = "Y";
                _receipt_detail_historyRepo.Update(item);
            }

            receiptmodel.IS_GENERATE_QC = "Y";
            _receiptRepo.Update(receiptmodel);

            // Returns the id of the reused or new header, even when no new detail lines were
            // created.
            return qcmodel.QC_ID;
        }

        /// <summary>
        /// Skips the whole line only when a SKU/vendor relation exists, its skip count is positive
        /// and its good count is positive and at least the skip count. For example, skip 3 with
        /// good 5 sets QC_QTY to 0 and QC_SKIP_QTY to EXPECTED_QTY, while good 2 leaves the detail
        /// unchanged.
        /// </summary>
        public void CalcSkipQtyBySkuVendor(sku_related_vendor skuVendor, qc_detail qcDetailModel)
        {
            if (skuVendor == null) return;
            if (skuVendor.QC_SKIP_COUNT <= 0) return;
            if (skuVendor.QC_GOOD_COUNT <= 0) return;
            if (skuVendor.QC_GOOD_COUNT < skuVendor.QC_SKIP_COUNT) return;
            qcDetailModel.QC_QTY = 0;
            qcDetailModel.QC_SKIP_QTY = qcDetailModel.EXPECTED_QTY;
        }
    }
}
