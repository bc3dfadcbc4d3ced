/*
 * Generates the pre-receipt quality-check order for each receipt id and reports one pass/fail
 * result per id. Receipts and their process settings are loaded once up front. Each id is then
 * validated in turn. For a valid receipt the code reuses or creates its single qc header. When
 * options ask for details, it rebuilds one qc_detail per receipt line, with a check quantity taken
 * from the matching QC rule, and flags the lines and the receipt as generated. An exception for
 * one receipt is caught and recorded, so the remaining ids are still processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DataEx;
using Quantum.FrameWorkCore.DataEx.Client;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.SessionEx.Client.Imp;
using Quantum.FrameWorkCore.Util;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WorkContext;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common.AccessToken;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Logic;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Entity;
using SCM.WMS7.Service.Common.EntityExtensions;
using SCM.WMS7.Service.Common.EntityExtensions.DALExtensions;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using SCM.WMS7.Service.Common.Processor.DataDefaultSkuRule;
using SCM.WMS7.Service.Common.Processor.DataMapping;
using SCM.WMS7.Service.Common.Processor.DataVerify;
using SCM.WMS7.Service.Common.RabbitMQ;
using SCM.WMS7.Service.Common.RabbitMQ.Common;
using SCM.WMS7.Service.Common.RabbitMQ.ModelData;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.Distribution;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.Receiving;
using SCM.WMS7.Service.Receiving.EntityExtensions;


namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction : BaseService
    {
        /// <summary>
        /// 收货生成质检
        /// </summary>
        public List<SyncResult> CreateReceiptQc(List<string> receiptIds, IWmsWorkContext unity, InboundInfoService.QcOptions options = null)
        {
            // A missing options object is replaced by a default QcOptions. Its IsGenerateDetail
            // flag later decides both the vendor skip lookup and whether detail lines are built.
            if (options == null)
            {
                options = new InboundInfoService.QcOptions();
            }

            // Every repository and helper below is resolved from the supplied work context.
            var receiptProcessRepo = unity.Resolve<CrudRepository<receipt_process>>();
            var receiptProcessListRepo = unity.Resolve<CrudRepository<receipt_process_list>>();
            var receiptRepo = unity.Resolve<CrudRepository<receipt>>();
            var receiptHisRepo = unity.Resolve<CrudRepository<receipt_detail_history>>();
            var receiptLotRepo = unity.Resolve<CrudRepository<receipt_detail_lot>>();
            var qcRepo = unity.Resolve<CrudRepository<qc>>();
            var qcDetailRepo = unity.Resolve<CrudRepository<qc_detail>>();
            var qcRuleRepo = unity.Resolve<CrudRepository<qc_rule>>();
            var ownerWorkSettingRepo = unity.Resolve<CrudRepository<owner_work_setting>>();
            var sysSettingRepo = unity.Resolve<CrudRepository<sys_setting>>();
            var vendorRepo = unity.Resolve<CrudRepository<vendor>>();
            var skuRulrRepo = unity.Resolve<CrudRepository<sku_rule>>();
            var qcRuleDetailRepo = unity.Resolve<CrudRepository<qc_rule_detail>>();
            var ownerRepo = unity.Resolve<CrudRepository<owner>>();
            var inboundCommonMethod = unity.Resolve<InboundCommonMethod>();
            var receiptDetailRepo = unity.Resolve<CrudRepository<receipt_detail>>();
            var datadefaultrule = unity.Resolve<DataDefaultRuleQcDetailProcessor>();
            var CacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            // Both queries use a Contains filter over all ids, so each table is read once for the
            // whole batch. Rows are then matched to each id in memory.
            var receipts = receiptRepo.GetByQuery(n => receiptIds.Contains(n.RECEIPT_ID));
            var receiptProcesss = receiptProcessRepo.GetByQuery(n => receiptIds.Contains(n.RECEIPT_ID));
            var list = new List<SyncResult>();
            // Each input id adds exactly one SyncResult, in input order. A duplicate id is matched
            // to the same receipt object, which the first pass has already set IS_GENERATE_QC to Y
            // on. The second pass therefore fails the generated check and reports N.
            foreach (var receiptId in receiptIds)
            {
                // An id with no stored receipt yields null here. It is rejected inside the try, so
                // it becomes an N result instead of stopping the batch.
                var receiptModel = receipts.FirstOrDefault(n => n.RECEIPT_ID == receiptId);
                try
                {
                    if (receiptModel == null)
                    {
                        throw new BusinessException(C.R("Inbound_000133") ?? "");
                    }

                    // A receipt whose total expected quantity is zero has nothing to inspect and
                    // is rejected.
                    if (receiptModel.TOTAL_EXPECTED_QTY == 0)
                    {
                        throw new BusinessException(C.R("Inbound_000134") ?? "");
                    }

                    // Closed and cancelled receipts can no longer take a QC order.
                    if (receiptModel.RECEIPT_STATUS_SC.Equals(CommonStatus.Closed) || receiptModel.RECEIPT_STATUS_SC.Equals(CommonStatus.Cancelled))
                    {
                        throw new BusinessException(C.R("Inbound_000129") ?? "");
                    }

                    // A receipt already flagged as having generated QC is refused, so the header
                    // and details are not regenerated by a repeat call.
                    if (receiptModel.IS_GENERATE_QC == CommonField.FIELD_YES)
                    {
                        throw new BusinessException(C.R("InboundReceivingFunction_Check30"));
                    }

                    // The receipt's process settings must exist and must enable pre-receipt QC
                    // (IS_RECEIPT_PREQC = Y).
                    var receiptProcess = receiptProcesss.FirstOrDefault(n => n.RECEIPT_ID == receiptModel.RECEIPT_ID);
                    if (receiptProcess == null)
                    {
                        throw new BusinessException(C.R("InboundReceivingFunction_Check31"));
                    }

                    if (receiptProcess.IS_RECEIPT_PREQC != CommonField.FIELD_YES)
                    {
                        throw new BusinessException(C.R("InboundReceivingFunction_Check32"));
                    }

                    //启动Arrival后,只有当ReceiptStatus是Arrival才允许收货
                    if (receiptProcess.IS_RECEIPT_ARRIVAL.Equals(CommonField.FIELD_YES))
                    {
                        if (!receiptModel.RECEIPT_STATUS_SC.Equals(ReceiptStatus.Arrival))
                        {
                            throw new BusinessException(C.R("Inbound_000135") ?? "");
                        }
                    }
                    // With the arrival check above, the allowed states are: only Arrival when
                    // arrival is enabled, otherwise New or Arrival. Any other status is rejected.
                    if (!receiptModel.RECEIPT_STATUS_SC.Equals(ReceiptStatus.New))
                    {
                        if (!receiptModel.RECEIPT_STATUS_SC.Equals(ReceiptStatus.Arrival))
                        {
                            throw new BusinessException(C.R("Inbound_000136") ?? "");
                        }
                    }

                    // A further status check for the PreQc step runs before anything is written
                    // for this receipt.
                    CheckReceiptStatus(unity, receiptModel.RECEIPT_ID, ReceiptStep.PreQc);

                    // The edit DTO is filled from the receipt and its arrival, trade-partner and
                    // transport parts. It is used only as input to the rule-detail filter below.
                    var receiptDto = new ReceiptEditDTO();
                    WmsAutoMapper.Mapper.Map(receiptModel, receiptDto);
                    WmsAutoMapper.Mapper.Map(receiptModel.receipt_arrival, receiptDto);
                    WmsAutoMapper.Mapper.Map(receiptModel.receipt_trade_partner, receiptDto);
                    WmsAutoMapper.Mapper.Map(receiptModel.receipt_transport, receiptDto);

                    /* 如果供应商是免检,则生成明细时将质检数量设置为0 */
                    var isSkipQc = string.Empty;
                    // The vendor is looked up only when details will be built, because the skip
                    // flag only affects detail quantities. Example: a vendor with IS_SKIP_QC = Y
                    // and a line expecting 100 gives QC_QTY 0 and QC_SKIP_QTY 100.
                    if (!string.IsNullOrEmpty(receiptModel.VENDOR_ID) && options.IsGenerateDetail)
                    {
                        var vendor = vendorRepo.GetByID(receiptModel.VENDOR_ID);
                        if (vendor != null && vendor.IS_SKIP_QC == CommonField.FIELD_YES)
                        {
                            isSkipQc = CommonField.FIELD_YES;
                        }
                    }

                    //收货单和质检单1：1的关系
                    var qcmodel = qcRepo.GetByQuery(d => d.RECEIPT_ID.Equals(receiptModel.RECEIPT_ID)).FirstOrDefault();

                    // A receipt has at most one qc header. An existing header is reused only while
                    // its status is New. All its detail lines are deleted so they can be rebuilt
                    // from the receipt. If IsGenerateDetail is false, the header is left with no
                    // details.
                    if (qcmodel != null)
                    {
                        if (qcmodel.QC_STATUS_SC != CommonStatus.New)
                        {
                            throw new BusinessException(C.R("Inbound_000137") ?? "");
                        }

                        qcDetailRepo.Delete(x => x.QC_ID == qcmodel.QC_ID);
                    }
                    else
                    {
                        // A new header takes the next number from the "QC" sequence. It starts as
                        // a New, PreQc-flow, not-yet-received order, stamped with the logged-in
                        // user and the current time.
                        qcmodel = new qc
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
                            IS_RECEIVED = CommonField.FIELD_NO,
                            IS_QC = CommonField.FIELD_YES,
                            VENDOR_ID = receiptModel.VENDOR_ID,
                            VENDOR_NAME = receiptModel.VENDOR_NAME,
                            QC_BY = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser().UserID,
                            QC_DATE = DateTime.Now
                        };
                        // The header passes through the same fill, null-conversion and
                        // quantity-check helpers that each detail passes through before insert.
                        AutoFillModelData(qcmodel);
                        qcmodel.ConvertNULL();
                        qcmodel.CheckQty();
                        qcRepo.Insert(qcmodel);
                    }

                    // Detail lines are built only when the options ask for them. Otherwise only
                    // the header and the receipt flag are written.
                    if (options.IsGenerateDetail)
                    {
                        foreach (var item in receiptModel.receipt_detail)
                        {
                            // The lot row keyed by receipt and line supplies the lot attributes,
                            // factory, storage location and dates copied into the detail.
                            var lot = receiptLotRepo.GetByID(item.RECEIPT_ID, item.LINE_ID);
                            qc_rule_detail ruleDetail = null;
                            string qcRuleId = string.Empty;
                            // The QC rule id is taken from the SKU rule first. If the SKU rule has
                            // none, the owner's QC_RULE_ID is used instead.
                            var skuRuleModel = skuRulrRepo.GetByID(item.SKU_OWNER_ID, item.SKU_ID);
                            if (skuRuleModel != null && !string.IsNullOrEmpty(skuRuleModel.QC_RULE_ID))
                            {
                                qcRuleId = skuRuleModel.QC_RULE_ID;
                            }

                            if (string.IsNullOrEmpty(qcRuleId))
                            {
                                var ownerModel = ownerRepo.GetByID(item.OWNER_ID);
                                if (ownerModel != null && !string.IsNullOrEmpty(ownerModel.QC_RULE_ID))
                                {
                                    qcRuleId = ownerModel.QC_RULE_ID;
                                }
                            }

                            // A SKU rule with IS_QC = N clears any rule id, including one
                            // inherited from the owner. That line then gets no rule detail and a
                            // QC quantity of 0.
                            if (skuRuleModel != null && skuRuleModel.IS_QC == CommonField.FIELD_NO)
                            {
                                qcRuleId = string.Empty;
                            }

                            if (!string.IsNullOrEmpty(qcRuleId))
                            {
                                var qcRuleDetails = new List<qc_rule_detail>();
                                // Candidate rule lines must belong to the chosen rule and be
                                // active with IS_QC = Y. Their RECEIPT_TYPE_SC text must contain
                                // the receipt's type, and the line's expected quantity must lie
                                // within MIN_SKU_QTY..MAX_SKU_QTY inclusive. Example: expected 50
                                // matches a 1–100 band; expected 150 does not.
                                qcRuleDetails = qcRuleDetailRepo.GetByQuery(d =>
                                                     d.QC_RULE_ID.Equals(qcRuleId) &&
                                                     d.RECEIPT_TYPE_SC.Contains(receiptModel.RECEIPT_TYPE_SC) &&
                                                     d.IS_ACTIVE.Equals("Y") &&
                                                     d.IS_QC.Equals("Y") &&
                                                     d.MAX_SKU_QTY >= item.EXPECTED_QTY &&
                                                     d.MIN_SKU_QTY <= item.EXPECTED_QTY)
                                                     .ToList();

                                var receiptDetailDto = GetReceiptDetailDto(unity, item.RECEIPT_ID, item.LINE_ID);
                                // The shared filter narrows the candidates to at most one rule
                                // detail, using the receipt and line DTOs. Null means no rule
                                // applies.
                                ruleDetail = inboundCommonMethod.QcRuleDetailFilter(unity, qcRuleDetails, receiptDto, receiptDetailDto);
                            }

                            // The QC quantity stays 0 unless the vendor is not exempt and a rule
                            // detail was found. It is then computed from the rule, the expected
                            // quantity and the SKU's weighted flag, which is null when there is no
                            // SKU rule.
                            var qcQty = 0M;
                            if (!isSkipQc.Equals(CommonField.FIELD_YES) && ruleDetail != null)
                            {
                                qcQty = GetQcQtyByQcRule(ruleDetail, item.EXPECTED_QTY.GetDecValue(), skuRuleModel?.IS_WEIGHTED);
                            }

                            // The detail mirrors the receipt line and reuses its LINE_ID.
                            // QC_SKIP_QTY is expected minus QC quantity, so the two always sum to
                            // the expected quantity. Example: expected 100 with QC 10 gives skip
                            // 90. Result counters start at zero, lot keys at "N/A", and the rule
                            // fields are empty or 0 when no rule detail was chosen.
                            var qcDetailModel = new qc_detail
                            {
                                WH_ID = receiptModel.WH_ID,
                                QC_ID = qcmodel.QC_ID,
                                LINE_ID = item.LINE_ID,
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
                                EXPECTED_QTY = item.EXPECTED_QTY,
                                QC_QTY = qcQty,
                                QC_SKIP_QTY = item.EXPECTED_QTY.GetDecValue() - qcQty,
                                QCD_SKIP_QTY = 0M,
                                QCD_QTY = 0M,
                                GOOD_QTY = 0M,
                                DAMAGE_QTY = 0M,
                                HOLD_QTY = 0M,
                                QC_RESULT_SC = "",
                                LOT = "N/A",
                                KEY_LOT = "N/A",
                                LOC = item.LOC,
                                LPN_ID = item.LPN_ID,
                                CASE_ID = item.CASE_ID,
                                LOT_ATTR01 = lot.LOT_ATTR01,
                                LOT_ATTR02 = lot.LOT_ATTR02,
                                LOT_ATTR03 = lot.LOT_ATTR03,
                                LOT_ATTR04 = lot.LOT_ATTR04,
                                LOT_ATTR05 = lot.LOT_ATTR05,
                                LOT_ATTR06 = lot.LOT_ATTR06,
                                LOT_ATTR07 = lot.LOT_ATTR07,
                                LOT_ATTR08 = lot.LOT_ATTR08,
                                LOT_ATTR09 = lot.LOT_ATTR09,
                                LOT_ATTR10 = lot.LOT_ATTR10,
                                LOT_ATTR11 = lot.LOT_ATTR11,
                                LOT_ATTR12 = lot.LOT_ATTR12,
                                LOT_ATTR13 = lot.LOT_ATTR13,
                                LOT_ATTR14 = lot.LOT_ATTR14,
                                LOT_ATTR15 = lot.LOT_ATTR15,
                                LOT_ATTR16 = lot.LOT_ATTR16,
                                LOT_ATTR17 = lot.LOT_ATTR17,
                                LOT_ATTR18 = lot.LOT_ATTR18,
                                LOT_ATTR19 = lot.LOT_ATTR19,
                                LOT_ATTR20 = lot.LOT_ATTR20,
                                LOT_ATTR21 = lot.LOT_ATTR21,
                                LOT_ATTR22 = lot.LOT_ATTR22,
                                LOT_ATTR23 = lot.LOT_ATTR23,
                                LOT_ATTR24 = lot.LOT_ATTR24,
                                LOT_ATTR25 = lot.LOT_ATTR25,
                                LOT_ATTR26 = lot.LOT_ATTR26,
                                LOT_ATTR27 = lot.LOT_ATTR27,
                                LOT_ATTR28 = lot.LOT_ATTR28,
                                LOT_ATTR29 = lot.LOT_ATTR29,
                                LOT_ATTR30 = lot.LOT_ATTR30,
                                FACTORY_CODE = lot.FACTORY_CODE,
                                STORAGE_LOCATION = lot.STORAGE_LOCATION,
                                EXTERNAL_LOT = lot.EXTERNAL_LOT,
                                PRODUCE_DATE = lot.PRODUCE_DATE,
                                EXPIRE_DATE = lot.EXPIRE_DATE,
                                SKU_PROPERTY = lot.SKU_PROPERTY,
                                RECEIPT_DATE = item.RECEIPT_DATE,
                                VENDOR_ID = item.VENDOR_ID,
                                VOLUME = item.VOLUME,
                                GROSS_WGT = item.GROSS_WGT,
                                NET_WGT = item.NET_WGT,
                                UNIT_PRICE = item.UNIT_PRICE,
                                QC_RULE_ID = ruleDetail == null ? "" : ruleDetail.QC_RULE_ID,
                                QC_RULE_LINE_ID = ruleDetail == null ? 0 : ruleDetail.LINE_ID
                            };

                            // Owner-level default rules are initialised for each line's owner.
                            // When that owner has settings, the SKU is registered in the owner
                            // cache and its DTO and the detail are handed over. The defaults are
                            // then applied to the detail before the generic fill runs.
                            datadefaultrule.Init(qcDetailModel.OWNER_ID);
                            if (datadefaultrule.HasSetting)
                            {
                                CacheOwnerInfo.RegisterSku(qcDetailModel.OWNER_ID, qcDetailModel.SKU_ID);
                                datadefaultrule.SetSkuData(CacheOwnerInfo.BuildDTO());
                                datadefaultrule.SetQcDetailData(qcDetailModel);
                                datadefaultrule.SetDataDefault<qc_detail>(qcDetailModel);
                            }

                            AutoFillModelData(qcDetailModel);
                            qcDetailModel.ConvertNULL();
                            qcDetailModel.CheckQty();
                            qcDetailRepo.Insert(qcDetailModel);
                            // Each receipt line is flagged as having generated QC and saved as
                            // soon as its detail is inserted.
                            item.IS_GENERATE_QC = CommonField.FIELD_YES;
                            receiptDetailRepo.Update(item);
                        }
                    }

                    /* 收货明细生成质检设置为Y */
                    receiptModel.IS_GENERATE_QC = CommonField.FIELD_YES;
                    // The receipt flag is set on the same object held in the batch list, after all
                    // lines are done. That is what makes a later duplicate id fail the generated
                    // check.
                    receiptRepo.Update(receiptModel);
                    // Success is recorded only after every write for this receipt has been issued.
                    list.Add(new SyncResult { DATA_ID = receiptId, IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    // Any exception for this receipt is turned into an N result carrying its
                    // message. The loop then continues with the next id.
                    list.Add(new SyncResult { DATA_ID = receiptId, IS_OK = "N", ERROR_MSG = ex.Message ?? "" });
                }
            }
            // The list holds one entry per input id, so callers can match results to ids by
            // DATA_ID.
            return list;

        }
    }
}
