/*
 * Builds putaway detail rows for a receipt from its receipt detail history rows that have not yet
 * produced putaway rows. CreatePutaway checks the receipt and its ordered process steps and picks
 * source rows according to an owner setting. It then calls GeneratePutawyDetial, which numbers the
 * new rows and flags each source row with IS_GENERATE_PT "Y". Next it updates those sources, adds
 * the new rows, logs an event for each row, sets the receipt's putaway status and commits once.
 * Only after that commit does PutawayProcessor receive the new rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Application.Log.NLog;
using SCM.Contract.WMS7.MessageDTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Tools;
using _Enum = SCM.WMS7.DTO.Enum;
using CommonMethod = SCM.WMS7.Service.Common.CommonMethod;

namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction:BaseService
    {

        /// <summary>
        /// 生成上架作业
        /// </summary>
        /// <param name="id"></param>
        /// <param name="unity"></param>
        /// <param name="_unitofWork"></param>
        public void CreatePutaway(string id, IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork)
        {
            #region Init
            var _receiptCrud = unity.Resolve<CrudRepository<receipt>>();
            var _process = unity.Resolve<CrudRepository<receipt_process>>();
            var _processlist = unity.Resolve<CrudRepository<receipt_process_list>>();
            var _receipt_detail_historyCrud = unity.Resolve<CrudRepository<receipt_detail_history>>();
            var _ownerWorkSettingCrud = unity.Resolve<CrudRepository<owner_work_setting>>();
            var _settingCrud = unity.Resolve<CrudRepository<sys_setting>>();
            var _putawayDetailCrud = unity.Resolve<CrudRepository<putaway_detail>>();
            var _validationInRdhFilter = unity.Resolve<CrudRepository<validation_in_rule_rdh_filter>>();
            List<putaway_detail> lstNewPdt = new List<putaway_detail>();
            var message = unity.Resolve<MessageTool>();
            // The event code is registered before the SaveStandardPostEventLog calls further down,
            // which write one log entry per new putaway row.
            message.RegisterStandardPostEventCode(StandardPostEventCode.IN_POST_CREATE_PUTAWAY_DETAIL);
            #endregion

            #region Validation
            var receipt = _receiptCrud.GetByID(id);
            if (receipt == null)
            {
                throw new BusinessException("AssetsManager_000018".R());
            }

            // The process record is looked up by the receipt id itself; a receipt whose process
            // record is flagged for receipt QC is refused.
            var process = _process.GetByID(id);
            if (process.IS_RECEIPT_QC.Equals("Y"))
            {
                throw new BusinessException("Inbound_000126".R());
            }

            // Ordering by SEQ_NO makes list neighbours the steps just before and after in the
            // configured flow, which the index arithmetic below relies on.
            var prolist = _processlist.GetByQuery(d => d.RECEIPT_ID == id, true).OrderBy(d => d.SEQ_NO).ToList();
            int receivingStatusindex = prolist.FindIndex(d => d.EXECUTE_RPSTEP_SC.Equals(_Enum.ReceiptStep.Putaway));

            //判断上一步骤是否允许不完结
            if (!prolist[receivingStatusindex - 1].EXECUTE_RPSTEP_SC.Equals(_Enum.ReceiptStep.Receiving))
            {
                // When the step before Putaway is anything other than Receiving, it must be
                // Complete. For example, with steps Receiving, QC, Putaway, the QC step must be
                // Complete.
                if (prolist[receivingStatusindex - 1].PROCESS_STATUS != _Enum.ProcessStatus.Complete)
                {
                    throw new BusinessException(string.Format("Inbound_000123".R(), prolist[receivingStatusindex - 1].EXECUTE_RPSTEP_DESCR));
                }
            }
            else
            {
                // When Receiving comes right before Putaway, Receiving may still be open, but the
                // first Receiving step in sequence must be directly followed by Putaway.
                var receivingIndex = prolist.FindIndex(d => d.EXECUTE_RPSTEP_SC.Equals(_Enum.ReceiptStep.Receiving));
                if (!prolist[receivingIndex + 1].EXECUTE_RPSTEP_SC.Equals(_Enum.ReceiptStep.Putaway))
                {
                    throw new BusinessException("Inbound_000127".R());
                }
            }
            #endregion

            #region Get Data

            var suggestWithNooksettings = string.Empty;
            var nooksetting = CacheMethod.GetSetting("SYS-10008", receipt.OWNER_ID, unity);
            // Only an exact "Y" turns the flag on; a missing setting or any other value leaves it
            // empty and takes the else branch.
            if (nooksetting != null && nooksetting.VALUE == "Y")
            {
                suggestWithNooksettings = "Y";
            }

            var lstReceiptDetail = new List<receipt_detail_history>();

            //有建议库位的先添加
            if (suggestWithNooksettings.Equals("Y"))
            {
                // With the flag on, source rows are limited to those with SKU_PROPERTY "OK", and
                // ValidationInRdhFilter is not applied.
                lstReceiptDetail = _receipt_detail_historyCrud.GetByQuery(d =>
                    d.RECEIPT_ID == id &&
                    d.IS_GENERATE_PT != "Y" &&
                    d.SKU_PROPERTY == "OK", true);
            }
            else
            {
                lstReceiptDetail = _receipt_detail_historyCrud.GetByQuery(d =>
                    d.RECEIPT_ID == id &&
                    d.IS_GENERATE_PT != "Y", true);
                // With the flag off, every row not yet generated passes through
                // ValidationInRdhFilter, and its result replaces the list.
                lstReceiptDetail = ValidationInRdhFilter(
                    unity,
                    lstReceiptDetail);
            }

            //获取上架明细最大号
            decimal putawayMaxLineid = 0;
            // The existing putaway rows give the numbering base and are reused later for the
            // receipt status. Existing LINE_IDs 1, 2 and 5 give a base of 5, so the new rows
            // become 6, 7 and so on.
            var putawayList = _putawayDetailCrud.GetByQuery(d => d.RECEIPT_ID == id, true);
            if (putawayList != null && putawayList.Count > 0)
            {
                putawayMaxLineid = putawayList.Max(d => d.LINE_ID);
            }

            // GeneratePutawyDetial throws Inbound_000128 when the selection is null or empty. An
            // empty selection therefore ends here with a BusinessException, and the count check
            // below is only reached with rows present.
            lstNewPdt.AddRange(GeneratePutawyDetial(
                lstReceiptDetail,
                putawayMaxLineid));
            #endregion end

            if (lstNewPdt.Count > 0)
            {
                // The source rows were flagged IS_GENERATE_PT "Y" during generation; updating them
                // saves that flag so later calls skip these rows.
                lstReceiptDetail.ForEach(f =>
                {
                    _receipt_detail_historyCrud.Update(f);
                });
                CommonMethod.CheckQty(lstNewPdt);
                // New rows go straight into the data context and are saved by the commit below
                // together with the updated history rows.
                _unitofWork.DataContext.putaway_detail.AddRange(lstNewPdt);

                lstNewPdt.ForEach(f =>
                {
                    //保存事务处理数据表
                    message.SaveStandardPostEventLog(Mapper.Map<putaway_detail, PutawayDetailMessageDTO>(f)
                        , f.RECEIPT_ID);
                });

                //收货单状态
                var receiptStatus = lstNewPdt.Select(s => s.PT_STATUS_SC).Distinct()
                    .Where(w => w != _Enum.CommonStatus.Closed).ToList();
                receiptStatus.AddRange(putawayList.Select(s => s.PT_STATUS_SC).Distinct()
                    .Where(w => w != _Enum.CommonStatus.Closed).ToList());
                receiptStatus = receiptStatus.Distinct().ToList();
                // Statuses of new and existing rows are merged without Closed and deduplicated.
                // More than one distinct status gives Processing, and a single one is used as is.
                // Example: existing rows all Closed plus new rows New gives {New}, so the receipt
                // becomes New. New rows always start as New, so the list is not empty and First
                // has a value.
                receipt.PT_STATUS_SC = receiptStatus.Count > 1 ? _Enum.PutawayStatus.Processing : receiptStatus.First();

                // History flags, new putaway rows and the receipt status are saved in this one
                // commit, and the processor calls run only after it succeeds.
                _unitofWork.Commit(true);

                //处理过程数据
                var putawayPro = new PutawayProcessor(unity);
                // The processor is first given the receipt id and then the rows created in this
                // call, in that order.
                putawayPro.SetProcessData(id, false);
                putawayPro.AutoGeneratePutawayTask(lstNewPdt);
            }
        }
        /// <summary>
        /// 生成上架明细
        /// </summary>
        /// <param name="rdhlist"></param>
        /// <param name="putawayMaxLineid">当前最大上架明细行号</param>
        /// <returns></returns>
        public List<putaway_detail> GeneratePutawyDetial(List<receipt_detail_history> rdhlist, decimal putawayMaxLineid)
        {
            if (rdhlist == null || !rdhlist.Any())
            {
                throw new BusinessException("Inbound_000128".R());
            }
            var lstnormal = new List<putaway_detail>();
            // lineId is pre-incremented per row, so the first new row gets putawayMaxLineid + 1,
            // or 1 when no putaway rows exist.
            var lineId = putawayMaxLineid;

            foreach (var rdh in rdhlist)
            {
                // Each row copies the source's identity, lot and attribute fields and keeps
                // FROM_GUID and FROM_TABLE as a link back to its history row. PUTAWAY_QTY starts
                // at zero. Totals are received quantity times unit weight or volume; for example,
                // 10 received at GROSS_WGT 2.5 gives TOTAL_GROSS_WGT 25.
                putaway_detail pdt = new putaway_detail()
                {
                    WH_ID = rdh.WH_ID,
                    RECEIPT_ID = rdh.RECEIPT_ID,

                    LINE_ID = ++lineId,
                    RECEIPT_LINE_ID = rdh.RECEIPT_LINE_ID,

                    FROM_GUID = rdh.GUID,
                    FROM_TABLE = "RECEIPT_DETAIL_HISTORY",

                    PT_STATUS_SC = _Enum.ProcessStatus.New,
                    OWNER_ID = rdh.OWNER_ID,
                    SKU_OWNER_ID = rdh.SKU_OWNER_ID,
                    SKU_ID = rdh.SKU_ID,
                    SKU_NAME = rdh.SKU_NAME,
                    PACK_ID = rdh.PACK_ID,
                    UOM_ID = rdh.UOM_ID,
                    EA_UOM_ID = rdh.EA_UOM_ID,
                    PACK_QTY = rdh.PACK_QTY,
                    RECEIVED_QTY = rdh.RECEIVED_QTY,
                    PUTAWAY_QTY = default(decimal),
                    LOT = rdh.LOT,
                    KEY_LOT = rdh.KEY_LOT,
                    LOC = rdh.LOC,
                    LPN_ID = rdh.LPN_ID,
                    CASE_ID = rdh.CASE_ID,
                    LOT_ATTR01 = rdh.LOT_ATTR01,
                    LOT_ATTR02 = rdh.LOT_ATTR02,
                    LOT_ATTR03 = rdh.LOT_ATTR03,
                    LOT_ATTR04 = rdh.LOT_ATTR04,
                    LOT_ATTR05 = rdh.LOT_ATTR05,
                    LOT_ATTR06 = rdh.LOT_ATTR06,
                    LOT_ATTR07 = rdh.LOT_ATTR07,
                    LOT_ATTR08 = rdh.LOT_ATTR08,
                    LOT_ATTR09 = rdh.LOT_ATTR09,
                    LOT_ATTR10 = rdh.LOT_ATTR10,
                    LOT_ATTR11 = rdh.LOT_ATTR11,
                    LOT_ATTR12 = rdh.LOT_ATTR12,
                    LOT_ATTR13 = rdh.LOT_ATTR13,
                    LOT_ATTR14 = rdh.LOT_ATTR14,
                    LOT_ATTR15 = rdh.LOT_ATTR15,
                    LOT_ATTR16 = rdh.LOT_ATTR16,
                    LOT_ATTR17 = rdh.LOT_ATTR17,
                    LOT_ATTR18 = rdh.LOT_ATTR18,
                    LOT_ATTR19 = rdh.LOT_ATTR19,
                    LOT_ATTR20 = rdh.LOT_ATTR20,
                    LOT_ATTR21 = rdh.LOT_ATTR21,
                    LOT_ATTR22 = rdh.LOT_ATTR22,
                    LOT_ATTR23 = rdh.LOT_ATTR23,
                    LOT_ATTR24 = rdh.LOT_ATTR24,
                    LOT_ATTR25 = rdh.LOT_ATTR25,
                    LOT_ATTR26 = rdh.LOT_ATTR26,
                    LOT_ATTR27 = rdh.LOT_ATTR27,
                    LOT_ATTR28 = rdh.LOT_ATTR28,
                    LOT_ATTR29 = rdh.LOT_ATTR29,
                    LOT_ATTR30 = rdh.LOT_ATTR30,
                    FACTORY_CODE = rdh.FACTORY_CODE,
                    STORAGE_LOCATION = rdh.STORAGE_LOCATION,
                    EXTERNAL_LOT = rdh.EXTERNAL_LOT,
                    PRODUCE_DATE = rdh.PRODUCE_DATE,
                    EXPIRE_DATE = rdh.EXPIRE_DATE,
                    SKU_PROPERTY = rdh.SKU_PROPERTY,
                    RECEIPT_DATE = rdh.RECEIPT_DATE,
                    VENDOR_ID = rdh.VENDOR_ID,
                    VOLUME = rdh.VOLUME,
                    GROSS_WGT = rdh.GROSS_WGT,
                    NET_WGT = rdh.NET_WGT,
                    UNIT_PRICE = rdh.UNIT_PRICE,
                    TOTAL_GROSS_WGT = rdh.RECEIVED_QTY * rdh.GROSS_WGT,
                    TOTAL_NET_WGT = rdh.RECEIVED_QTY * rdh.NET_WGT,
                    TOTAL_VOLUME = rdh.RECEIVED_QTY * rdh.VOLUME
                };

                this.AutoFillModelData(pdt);

                lstnormal.Add(pdt);
                // This changes the caller's objects; the flag persists only if the caller saves
                // these rows, as CreatePutaway does before committing.
                rdh.IS_GENERATE_PT = "Y";
            }
            return lstnormal;
        }
    }
}
