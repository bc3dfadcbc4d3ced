/*
 * Turns finished quality-check lines into new putaway detail rows for the receipt that the QC
 * belongs to. CreatePutawayByQc first checks the QC, its receipt and the receipt's step order. It
 * then takes the QC history lines passed in, or queries them using the SYS-10008 setting, and
 * inserts one putaway_detail per line, numbered after the receipt's current highest putaway line.
 * Each source line is marked as generated and the receipt's putaway status is recomputed from old
 * and new rows. An empty return string means success; any other text is the reason it stopped.
 */
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.MessageDTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction : BaseService
    {
        /// <summary>
        /// Returns a message string rather than throwing on rule failures. When qdhmodelList is
        /// supplied with at least one element, it is used as given, and lineid and the SYS-10008
        /// setting are not consulted.
        /// </summary>
        public string CreatePutawayByQc(string qcid, string lineid, IWmsWorkContext unity, List<qc_detail_history> qdhmodelList = null)
        {
            string msg = string.Empty;
            var receiptrepository = unity.Resolve<CrudRepository<receipt_process>>();
            var process_listrepository = unity.Resolve<CrudRepository<receipt_process_list>>();
            var recrepository = unity.Resolve<CrudRepository<receipt>>();
            var qdhrepository = unity.Resolve<CrudRepository<receipt_detail_history>>();
            var qcrepository = unity.Resolve<CrudRepository<qc>>();
            var qdhhistoryScrepository = unity.Resolve<CrudRepository<qc_detail_history>>();
            var owersetting = unity.Resolve<CrudRepository<owner_work_setting>>();
            var sysstring = unity.Resolve<CrudRepository<sys_setting>>();
            var ptdrepository = unity.Resolve<CrudRepository<putaway_detail>>();
            var message = unity.Resolve<MessageTool>();
            // Registration happens before any SaveStandardPostEventLog call in the loop below.
            message.RegisterStandardPostEventCode(StandardPostEventCode.IN_POST_CREATE_PUTAWAY_DETAIL);

            var qcmodel = qcrepository.GetByID(qcid);
            if (qcmodel == null)
            {
                return C.R("AssetsManager_000018");
            }

            var receiptModel = recrepository.GetByID(qcmodel.RECEIPT_ID);
            if (receiptModel == null)
            {
                return C.R("AssetsManager_000018");
            }

            // The putaway flag is read from the receipt_process record sharing the receipt id, not
            // from the receipt itself, and the QC must be on the Qc flow.
            if (!receiptrepository.GetByID(qcmodel.RECEIPT_ID).IS_RECEIPT_PUTAWAY.Equals(YesNo.Yes) || !qcmodel.QC_FLOW_SC.Equals(QcFlow.Qc))
            {
                msg += C.R("Inbound_000122");
                return msg;
            }

            // Sorting by SEQ_NO makes list positions match the step order, which the neighbour
            // checks below depend on.
            var listmodel = process_listrepository.GetByQuery(x => x.RECEIPT_ID == qcmodel.RECEIPT_ID).OrderBy(x => x.SEQ_NO).ToList();

            // QCIndex holds the position of the Putaway step, not the QC step.
            int QCIndex = listmodel.FindIndex(x => x.EXECUTE_RPSTEP_SC.Equals(ReceiptStep.Putaway));

            // If the step just before Putaway is not Qc, it must be Complete; otherwise the step
            // after Qc must be Putaway. QCIndex - 1 assumes Putaway exists and is not the first
            // step.
            if (!listmodel[QCIndex - 1].EXECUTE_RPSTEP_SC.Equals(ReceiptStep.Qc))
            {
                if (listmodel[QCIndex - 1].PROCESS_STATUS != ProcessStatus.Complete)
                {
                    msg += string.Format(C.R("Inbound_000123"), listmodel[QCIndex - 1].EXECUTE_RPSTEP_DESCR);
                }

            }
            else
            {
                // NextIndex is the first Qc step in the ordered list.
                int NextIndex = listmodel.FindIndex(x => x.EXECUTE_RPSTEP_SC.Equals(ReceiptStep.Qc));
                if (!listmodel[NextIndex + 1].EXECUTE_RPSTEP_SC.Equals(ReceiptStep.Putaway))
                {
                    msg += C.R("Inbound_000124");
                }
            }

            // Leaving here means nothing has been read from QC history or written yet.
            if (!string.IsNullOrEmpty(msg))
            {
                return msg;
            }

            string putawayautovalue = string.Empty;

            if (qcmodel != null)
            {
                // The owner-level value is tried first; the lookup with a null owner below is used
                // only when that yields nothing or an empty value.
                var setting = CacheMethod.GetSetting("SYS-10008", qcmodel.OWNER_ID, unity);
                if (setting != null)
                {
                    putawayautovalue = setting.VALUE;
                }
            }

            if (string.IsNullOrEmpty(putawayautovalue))
            {
                var model = CacheMethod.GetSetting("SYS-10008", null, unity);
                if (model != null)
                {
                    putawayautovalue = model.VALUE;
                }
            }
            // The queries below return only lines that are Complete and whose IS_GENERATE_PT is
            // not "Y".
            if (!string.IsNullOrEmpty(qcid))
            {
                if (qdhmodelList == null || qdhmodelList.Count == 0)
                {

                    // With the setting at Yes, only lines with QC result "OK" are taken and
                    // ValidationInqcrdhFilter is not applied. Otherwise lines with any result are
                    // queried and then passed through ValidationInqcrdhFilter.
                    if (!string.IsNullOrEmpty(putawayautovalue) && putawayautovalue.Equals(YesNo.Yes))
                    {
                        // lineid "0" or empty means all lines of the QC. Otherwise lineid is a
                        // comma-separated list of line ids and only those lines are selected, so
                        // lineid "12" selects line 12 alone.
                        if (lineid != "0" && !string.IsNullOrEmpty(lineid))
                        {
                            // RemoveEmptyEntries drops blank tokens, so ",12,15," yields 12 and
                            // 15. A token that is not a number makes decimal.Parse throw a
                            // FormatException.
                            qdhmodelList = qdhhistoryScrepository.GetByQuery(d => d.QC_ID == qcid && lineid.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => decimal.Parse(s)).Contains(d.QC_LINE_ID) && d.IS_GENERATE_PT != "Y" && d.STATUS_SC.Equals(QcStatus.Complete) && d.QC_RESULT_SC == "OK").ToList();
                        }
                        else
                        {
                            qdhmodelList = qdhhistoryScrepository.GetByQuery(d => d.QC_ID == qcid && d.IS_GENERATE_PT != "Y" && d.STATUS_SC.Equals(QcStatus.Complete) && d.QC_RESULT_SC == "OK").ToList();
                        }


                    }

                    else
                    {
                        if (lineid != "0" && !string.IsNullOrEmpty(lineid))
                        {
                            qdhmodelList = qdhhistoryScrepository.GetByQuery(d => d.QC_ID == qcid && lineid.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => decimal.Parse(s)).Contains(d.QC_LINE_ID)
                            && d.IS_GENERATE_PT != "Y" && d.STATUS_SC.Equals(QcStatus.Complete)).ToList();
                        }
                        else
                        {
                            qdhmodelList = qdhhistoryScrepository.GetByQuery(d => d.QC_ID == qcid && d.IS_GENERATE_PT != "Y"
                            && d.STATUS_SC.Equals(QcStatus.Complete)).ToList();
                        }

                        // The filter runs only on this branch, after the query, and its result
                        // replaces the list.
                        qdhmodelList = ValidationInqcrdhFilter(unity, qdhmodelList);
                    }
                }

            }
            List<putaway_detail> Pmodelists = new List<putaway_detail>();
            // With no lines to process, nothing is inserted and the Inbound_000125 message is
            // returned.
            if (qdhmodelList != null && qdhmodelList.Count > 0)
            {
                // Existing putaway rows are read before any insert, so numbering continues from
                // them. This list is reused for the status calculation after the loop.
                var listmax = ptdrepository.GetByQuery(d => d.RECEIPT_ID == qcmodel.RECEIPT_ID);
                // Starts at 0 when the receipt has no putaway rows. Example: an existing maximum
                // of 5 and three QC lines gives LINE_ID 6, 7 and 8.
                decimal lineid2 = 0;
                if (listmax != null && listmax.Count > 0)
                {
                    lineid2 = listmax.Max(d => d.LINE_ID);
                }

                foreach (var item in qdhmodelList)
                {
                    // Stock position comes from the QC line's TO_ fields, and lot attributes and
                    // other receipt data come from its qc_detail. SKU_PROPERTY carries the QC
                    // result. The totals are per-unit values times QC_QTY, so GROSS_WGT 2.5 with
                    // QC_QTY 4 gives TOTAL_GROSS_WGT 10.
                    var model = new putaway_detail()
                    {
                        WH_ID = item.WH_ID,
                        RECEIPT_ID = qcmodel.RECEIPT_ID,
                        LINE_ID = ++lineid2,
                        RECEIPT_LINE_ID = item.qc_detail.RECEIPT_LINE_ID,
                        FROM_GUID = item.GUID,
                        FROM_TABLE = "QC_DETAIL_HISTORY",
                        PT_STATUS_SC = ProcessStatus.New,
                        OWNER_ID = item.OWNER_ID,
                        SKU_OWNER_ID = item.SKU_OWNER_ID,
                        SKU_ID = item.SKU_ID,
                        SKU_NAME = item.SKU_NAME,
                        PACK_ID = item.PACK_ID,
                        UOM_ID = item.UOM_ID,
                        EA_UOM_ID = item.EA_UOM_ID,
                        PACK_QTY = item.PACK_QTY,
                        RECEIVED_QTY = item.QC_QTY,
                        PUTAWAY_QTY = 0,
                        LOT = item.TO_LOT,
                        KEY_LOT = item.TO_KEY_LOT,
                        LOC = item.TO_LOC,
                        LPN_ID = item.TO_LPN_ID,
                        CASE_ID = item.TO_CASE_ID,
                        LOT_ATTR01 = item.qc_detail.LOT_ATTR01,
                        LOT_ATTR02 = item.qc_detail.LOT_ATTR02,
                        LOT_ATTR03 = item.qc_detail.LOT_ATTR03,
                        LOT_ATTR04 = item.qc_detail.LOT_ATTR04,
                        LOT_ATTR05 = item.qc_detail.LOT_ATTR05,
                        LOT_ATTR06 = item.qc_detail.LOT_ATTR06,
                        LOT_ATTR07 = item.qc_detail.LOT_ATTR07,
                        LOT_ATTR08 = item.qc_detail.LOT_ATTR08,
                        LOT_ATTR09 = item.qc_detail.LOT_ATTR09,
                        LOT_ATTR10 = item.qc_detail.LOT_ATTR10,
                        LOT_ATTR11 = item.qc_detail.LOT_ATTR11,
                        LOT_ATTR12 = item.qc_detail.LOT_ATTR12,
                        LOT_ATTR13 = item.qc_detail.LOT_ATTR13,
                        LOT_ATTR14 = item.qc_detail.LOT_ATTR14,
                        LOT_ATTR15 = item.qc_detail.LOT_ATTR15,
                        LOT_ATTR16 = item.qc_detail.LOT_ATTR16,
                        LOT_ATTR17 = item.qc_detail.LOT_ATTR17,
                        LOT_ATTR18 = item.qc_detail.LOT_ATTR18,
                        LOT_ATTR19 = item.qc_detail.LOT_ATTR19,
                        LOT_ATTR20 = item.qc_detail.LOT_ATTR20,
                        LOT_ATTR21 = item.qc_detail.LOT_ATTR21,
                        LOT_ATTR22 = item.qc_detail.LOT_ATTR22,
                        LOT_ATTR23 = item.qc_detail.LOT_ATTR23,
                        LOT_ATTR24 = item.qc_detail.LOT_ATTR24,
                        LOT_ATTR25 = item.qc_detail.LOT_ATTR25,
                        LOT_ATTR26 = item.qc_detail.LOT_ATTR26,
                        LOT_ATTR27 = item.qc_detail.LOT_ATTR27,
                        LOT_ATTR28 = item.qc_detail.LOT_ATTR28,
                        LOT_ATTR29 = item.qc_detail.LOT_ATTR29,
                        LOT_ATTR30 = item.qc_detail.LOT_ATTR30,
                        FACTORY_CODE = item.qc_detail.FACTORY_CODE,
                        STORAGE_LOCATION = item.qc_detail.STORAGE_LOCATION,
                        EXTERNAL_LOT = item.qc_detail.EXTERNAL_LOT,
                        PRODUCE_DATE = item.qc_detail.PRODUCE_DATE,
                        EXPIRE_DATE = item.qc_detail.EXPIRE_DATE,
                        SKU_PROPERTY = item.QC_RESULT_SC,
                        RECEIPT_DATE = item.qc_detail.RECEIPT_DATE,
                        VENDOR_ID = item.qc_detail.VENDOR_ID,
                        VOLUME = item.qc_detail.VOLUME,
                        GROSS_WGT = item.qc_detail.GROSS_WGT,
                        NET_WGT = item.qc_detail.NET_WGT,
                        UNIT_PRICE = item.qc_detail.UNIT_PRICE,
                        TOTAL_GROSS_WGT = item.qc_detail.GROSS_WGT * item.QC_QTY,
                        TOTAL_NET_WGT = item.qc_detail.NET_WGT * item.QC_QTY,
                        TOTAL_VOLUME = item.qc_detail.VOLUME * item.QC_QTY,
                    };

                    // Called before Insert, so any values it sets on the model are saved with it.
                    AutoFillModelData(model);
                   
                    // Pmodelists collects the new rows only for the status calculation after the
                    // loop.
                    Pmodelists.Add(model);
                    ptdrepository.Insert(model);

                    // One event log entry is saved per inserted row, carrying the row mapped to
                    // PutawayDetailMessageDTO and keyed by the receipt id.
                    message.SaveStandardPostEventLog(Mapper.Map<putaway_detail, PutawayDetailMessageDTO>(model), model.RECEIPT_ID, null, null, true);
                    var qdhmodel = qdhhistoryScrepository.GetByID(item.GUID);
                    // The source line is re-read by GUID and flagged. This is the field the
                    // IS_GENERATE_PT conditions in the queries above test.
                    qdhmodel.IS_GENERATE_PT = YesNo.Yes;
                    qdhhistoryScrepository.Update(qdhmodel);
                }

                // Receipt status rule: the distinct non-Closed statuses of new and existing rows
                // are merged. More than one distinct status gives Processing, and exactly one is
                // copied as is. Example: with every existing row Closed, only New remains; with an
                // existing Processing row, New and Processing give Processing.
                var list = Pmodelists.Select(s => s.PT_STATUS_SC).Distinct().Where(w => w != CommonStatus.Closed).ToList();

                list.AddRange(listmax.Select(s => s.PT_STATUS_SC).Distinct().Where(w => w != CommonStatus.Closed).ToList());

                // Removes duplicates created by merging the two separately distinct lists, so a
                // status shared by new and existing rows counts once.
                list = list.Distinct().ToList();

                if (list.Count > 1)
                {
                    receiptModel.PT_STATUS_SC = PutawayStatus.Processing;
                }
                else
                {
                    // The new rows all carry ProcessStatus.New, so this list holds at least one
                    // entry unless that status is filtered out as Closed.
                    receiptModel.PT_STATUS_SC = list.First();
                }
            }
            else
            {
                msg += C.R("Inbound_000125");
            }
            return msg;
        }
    }
}
