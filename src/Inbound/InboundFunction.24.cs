/*
 * Turns received-goods history rows into quality-check (QC) work for a single receipt. First it
 * checks the receipt's configured process: the QC step must come in sequence after a completed
 * step. It then finds or creates the receipt's QC header and appends one QC detail line per
 * history row not yet flagged. Each line's QC quantity comes from a QC rule resolved through the
 * SKU rule, the owner and the rule-detail filters. GetReceiptDetailDto supplies the per-line DTO
 * those filters need. Flags on the history rows, header and receipt mark what has already been
 * generated, so a repeat call only adds new rows.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using SCM.WMS7.Service.Common.Processor.LocRule;
using SCM.WMS7.Service.Common.Processor.PlaceRule;
using SCM.WMS7.Service.Common.Processor.QcRuleDetail;
using SCM.WMS7.Service.Inbound.ReceivedRule;
using Quantum.Framework;
using SCM.Contract.Common.Utils;
using SCM.Contract.WMS7.IService;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.BaseClass.Service;

namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction : BaseService
    {

        public void CreateReceivingQc(List<receipt_detail_history> rdhlist, IWmsWorkContext unity)
        {
            var receiptProcessRepository = unity.Resolve<CrudRepository<receipt_process>>();
            var receiptProcessListRepository = unity.Resolve<CrudRepository<receipt_process_list>>();
            var receiptRepository = unity.Resolve<CrudRepository<receipt>>();
            var receiptDetailHistoryRepository = unity.Resolve<CrudRepository<receipt_detail_history>>();

            var skuRepository = unity.Resolve<CrudRepository<sku>>();
            var skuRuleRepository = unity.Resolve<CrudRepository<sku_rule>>();
            var qcRepository = unity.Resolve<CrudRepository<qc>>();
            var qcDetailRepository = unity.Resolve<CrudRepository<qc_detail>>();
            var qcRuleRepository = unity.Resolve<CrudRepository<qc_rule>>();
            var qcRuleDetailRepository = unity.Resolve<CrudRepository<qc_rule_detail>>();
            var vendorRepository = unity.Resolve<CrudRepository<vendor>>();
            var ownerRepository = unity.Resolve<CrudRepository<owner>>();
            var inboundCommonMethod = unity.Resolve<InboundCommonMethod>();
            var receiptDetailRepository = unity.Resolve<CrudRepository<receipt_detail>>();
            var dataDefaultRuleQcDetailProcessor = unity.Resolve<DataDefaultRuleQcDetailProcessor>();
            var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();

            var whModel = CommonMethod.GetWh(unity);
            var user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();

            // rdhlist must hold at least one row; the first row's receipt id is taken as the
            // receipt for every row in the list.
            var id = rdhlist[0].RECEIPT_ID;

            var receiptmodel = receiptRepository.GetByID(id);

            var rpm = receiptProcessRepository.GetByID(id);

            // Without a process record whose IS_RECEIPT_QC is "Y", the method throws before
            // anything is written.
            if (rpm != null && rpm.IS_RECEIPT_QC.Equals("Y"))
            {
                // Steps are ordered by SEQ_NO so that index - 1 means "the step run just before
                // QC".
                var rplist = receiptProcessListRepository.GetByQuery(d => d.RECEIPT_ID == id).OrderBy(d => d.SEQ_NO).ToList();
                var index = rplist.FindIndex(d => d.EXECUTE_RPSTEP_SC.Equals(ReceiptStep.Qc));
                // The ReceiptStep class is read by reflection, turning the values of its public
                // fields into a list of strings. If the preceding step's code is one of those
                // values, that step must be Complete. For example, with steps Receiving (seq 1)
                // and Qc (seq 2), Qc's predecessor is Receiving, so receiving must be finished
                // before QC lines are made.
                if (typeof(ReceiptStep).GetFields().Select(s => s.GetValue(null)?.ToString()).ToList().Contains(rplist[index - 1].EXECUTE_RPSTEP_SC.ToString()))
                {
                    if (rplist[index - 1].PROCESS_STATUS != ProcessStatus.Complete)
                    {
                        throw new BusinessException(string.Format(C.R("Inbound_000123"), rplist[index - 1].EXECUTE_RPSTEP_DESCR));
                    }
                }
                else
                {
                    // Fallback check when the predecessor is not a known ReceiptStep value: QC
                    // must sit directly after the Receiving step.
                    var receivingIndex = rplist.FindIndex(d => d.EXECUTE_RPSTEP_SC.Equals(ReceiptStep.Receiving));
                    if (!rplist[receivingIndex + 1].EXECUTE_RPSTEP_SC.Equals(ReceiptStep.Qc))
                    {
                        throw new BusinessException(C.R("Inbound_000132"));
                    }
                }
            }
            else
            {
                throw new BusinessException(C.R("InboundReceivingFunction_Check29"));
            }

            // The header DTO gathers the receipt and its arrival, trade-partner and transport
            // parts, so that QcRuleDetailFilter and the default-rule step can match on any of
            // those fields.
            var receiptEditDto = new ReceiptEditDTO();
            WmsAutoMapper.Mapper.Map(receiptmodel, receiptEditDto);
            WmsAutoMapper.Mapper.Map(receiptmodel.receipt_arrival, receiptEditDto);
            WmsAutoMapper.Mapper.Map(receiptmodel.receipt_trade_partner, receiptEditDto);
            WmsAutoMapper.Mapper.Map(receiptmodel.receipt_transport, receiptEditDto);
            var isSkipQc = string.Empty;

            // A vendor flagged IS_SKIP_QC "Y" still gets QC lines, but their QC quantity is forced
            // to 0 further down.
            if (!string.IsNullOrEmpty(receiptmodel.VENDOR_ID))
            {
                var vendor = vendorRepository.GetByID(receiptmodel.VENDOR_ID);
                if (vendor != null && vendor.IS_SKIP_QC == "Y")
                {
                    isSkipQc = "Y";
                }
            }

            // Only one QC header per receipt is looked up; new detail lines are added to it rather
            // than to a second header.
            var qcmodel = qcRepository.GetByQuery(d => d.RECEIPT_ID.Equals(id)).FirstOrDefault();
            if (qcmodel == null)
            {

                // A new header starts in status New with a generated "QC" number, copying owner,
                // vendor and order references from the receipt.
                qcmodel = new qc()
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
                    QC_FLOW_SC = QcFlow.Qc,
                    IS_RECEIVED = "Y",
                    IS_QC = "Y",
                    VENDOR_ID = receiptmodel.VENDOR_ID,
                    VENDOR_NAME = receiptmodel.VENDOR_NAME,
                    QC_BY = UserContext.GetLoginUser().UserID,
                    QC_DATE = DateTime.Now,
                };
                AutoFillModelData(qcmodel);
                qcmodel.ConvertNULL(true);
                qcmodel.CheckQty();
                qcRepository.Insert(qcmodel);

                receiptmodel.IS_GENERATE_QC = "Y";

                // The new header is committed through ScopedTask before any detail lines are
                // built.
                ScopedTask.Run(c => unity.Commit());
            }
            else if (rdhlist.Any() && qcmodel.QC_STATUS_SC == QcStatus.Complete)
            {
                // A completed header that gets new received rows is moved back to processing, so
                // the new lines can be worked.
                UpdateQcToProcessing(unity, qcmodel, ReceiptStep.Qc);
            }
            else if (qcmodel.QC_STATUS_SC == QcStatus.Complete)
            {
                return;
            }

            decimal seqNo = 0;
            var qclist = qcDetailRepository.GetByQuery(d => d.RECEIPT_ID.Equals(id));
            if (qclist.Count > 0)
            {
                seqNo = qclist.Max(d => d.LINE_ID);
            }

            var skuids = rdhlist.Select(p => p.SKU_ID).Distinct().ToList();
            // SKU-vendor data for the distinct SKUs is registered once here; GetSkuRelatedVendor
            // reads from it for each line in the loop.
            cacheOwnerInfo.AddSkuRelatedVendors(receiptmodel.OWNER_ID, skuids.ToArray());

            foreach (var item in rdhlist)
            {
                // Rows already flagged "Y" are skipped, so calling again with the same history
                // rows adds no duplicate lines; a null flag counts as not generated.
                if (item.IS_GENERATE_QC == null || !item.IS_GENERATE_QC.Equals("Y"))
                {
                    // The SKU rule is keyed by the SKU owner, falling back to the cargo owner when
                    // SKU_OWNER_ID is empty.
                    var sku_owner_id = string.IsNullOrEmpty(item.SKU_OWNER_ID) ? item.OWNER_ID : item.SKU_OWNER_ID;
                    var skurule = skuRuleRepository.GetByID(sku_owner_id, item.SKU_ID);
                    qc_rule_detail qcruled = null;
                    decimal? qcQty = 0M;

                    var qcRuleId = string.Empty;

                    if (skurule != null && !string.IsNullOrEmpty(skurule.QC_RULE_ID))
                    {
                        qcRuleId = skurule.QC_RULE_ID;
                    }

                    // The owner's QC rule is used only when the SKU rule gives none.
                    if (string.IsNullOrEmpty(qcRuleId))
                    {
                        var owneraa = ownerRepository.GetByID(item.OWNER_ID);
                        if (owneraa != null && !string.IsNullOrEmpty(owneraa.QC_RULE_ID))
                        {
                            qcRuleId = owneraa.QC_RULE_ID;
                        }
                    }
                    // IS_QC "N" on the SKU rule clears any rule found, including one inherited
                    // from the owner, so the line gets QC quantity 0.
                    if (skurule != null && skurule.IS_QC == "N")
                    {
                        qcRuleId = string.Empty;
                    }
                    if (!string.IsNullOrEmpty(qcRuleId))
                    {
                        // Candidate rule details must be active, have IS_QC "Y", and list the
                        // receipt type within RECEIPT_TYPE_SC (a substring match). The received
                        // quantity must fall inside MIN..MAX inclusive: 50 received matches a
                        // detail with range 1..100, but not one with range 60..100.
                        var qcruledlist = qcRuleDetailRepository.GetByQuery(d => d.QC_RULE_ID.Equals(qcRuleId)
                                                                                 && d.RECEIPT_TYPE_SC.Contains(receiptmodel.RECEIPT_TYPE_SC)
                                                                                 && d.IS_ACTIVE.Equals("Y")
                                                                                 && d.IS_QC.Equals("Y")
                                                                                 && d.MAX_SKU_QTY >= item.RECEIVED_QTY
                                                                                 && d.MIN_SKU_QTY <= item.RECEIVED_QTY).ToList();

                        // GetReceiptDetailDto returns null when the receipt line is missing, and
                        // that null is passed on to the filter.
                        var editdto = GetReceiptDetailDto(unity,item.RECEIPT_ID, item.RECEIPT_LINE_ID);

                        // QcRuleDetailFilter reduces the candidates to a single detail, or to
                        // null, using both the header and the line DTO.
                        qcruled = inboundCommonMethod.QcRuleDetailFilter(unity,qcruledlist, receiptEditDto, editdto);
                    }

                    qcQty = 0M;
                    if (isSkipQc != "Y" && qcruled != null)
                    {
                        // The QC quantity is worked out from the chosen rule detail, the received
                        // quantity (via GetDecValue) and the SKU's weighted flag.
                        qcQty = GetQcQtyByQcRule(qcruled, item.RECEIVED_QTY.GetDecValue(), skurule?.IS_WEIGHTED);
                    }

                    seqNo += 1;

                    // The detail's RECEIVED_ID stores the history row's GUID, tying each QC line
                    // back to the receiving record it came from.
                    var qcdm = new qc_detail()
                    {
                        WH_ID = receiptmodel.WH_ID,
                        QC_ID = qcmodel.QC_ID,
                        LINE_ID = seqNo,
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
                        EXPECTED_QTY = item.RECEIVED_QTY,
                        QC_SKIP_QTY = item.RECEIVED_QTY.GetDecValue() - qcQty,
                        QCD_SKIP_QTY = 0,
                        QCD_QTY = 0,
                        QC_QTY = qcQty,
                        GOOD_QTY = 0,
                        DAMAGE_QTY = 0,
                        HOLD_QTY = 0,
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
                        QC_RULE_ID = qcruled == null ? "" : qcruled.QC_RULE_ID,
                        QC_RULE_LINE_ID = qcruled == null ? 0 : qcruled.LINE_ID
                    };

                    // qcd and qcdm are the same object, so changes made by the next two calls are
                    // what gets inserted.
                    var qcd = qcdm;

                    // Default-rule data is applied before the vendor skip calculation and before
                    // AutoFillModelData, so the later steps see the defaults.
                    CreateQcSetDefaultRuleData(unity, receiptEditDto, qcmodel, qcd);

                    // CalcSkipQtyBySkuVendor can adjust the skip quantities using the SKU/vendor
                    // data cached above, working on the split where QC_SKIP_QTY = received − QC
                    // quantity (for example 100 received and 10 to check gives 90 skipped).
                    CalcSkipQtyBySkuVendor(cacheOwnerInfo.GetSkuRelatedVendor(qcd.OWNER_ID, qcd.SKU_ID, qcd.VENDOR_ID), qcd);

                    AutoFillModelData(qcdm);
                    qcdm.ConvertNULL(true);
                    qcDetailRepository.Insert(qcdm);

                    // The history row is reloaded by GUID and flagged, which is what the skip
                    // check at the top of the loop relies on next time.
                    var rdh = receiptDetailHistoryRepository.GetByID(item.GUID);
                    rdh.IS_GENERATE_QC = "Y";
                    receiptDetailHistoryRepository.Update(rdh);
                }
            }

            // The receipt is flagged and updated even when every row was skipped.
            receiptmodel.IS_GENERATE_QC = "Y";
            receiptRepository.Update(receiptmodel);
        }

        /// <summary>
        /// One receipt line with its lot and custom fields as an edit DTO, for the QC rule filters; null when the line does not exist.
        /// </summary>
        private ReceiptDetailEditDTO GetReceiptDetailDto(IWmsWorkContext unity, string receiptId, decimal? lineId)
        {
            // All three lookups use the same receiptId and lineId pair, so the detail, lot and
            // custom-field rows describe one line.
            var repo = unity.Resolve<CrudRepositoryBase>();
            var detail = repo.Get<receipt_detail>(d => d.RECEIPT_ID == receiptId && d.LINE_ID == lineId, true);
            if (detail == null)
            {
                return null;
            }
            // The DTO is filled in layers: base detail fields first, then lot fields, then custom
            // fields mapped onto the same instance.
            var dto = detail.MapTo<receipt_detail, ReceiptDetailEditDTO>();
            var lot = repo.Get<receipt_detail_lot>(d => d.RECEIPT_ID == receiptId && d.LINE_ID == lineId, true);
            // A missing lot or custom-field row is not an error; the DTO just keeps the values
            // taken from the detail row.
            if (lot != null)
            {
                lot.MapTo(dto);
            }
            var udf = repo.Get<receipt_detail_udf>(d => d.RECEIPT_ID == receiptId && d.LINE_ID == lineId, true);
            if (udf != null)
            {
                udf.MapTo(dto);
            }
            return dto;
        }
    }
}
