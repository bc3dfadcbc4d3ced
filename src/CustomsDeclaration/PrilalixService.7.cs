/*
 * Takes an externally pushed receipt and, under a lock keyed on its external order number, creates
 * the receipt, receives it, generates putaway details and confirms putaway tasks into one given
 * location. Receipt creation, receiving, putaway generation and confirmation run in order against
 * one unit of work and are committed together at the end. Audit fields on receiving and putaway
 * rows are copied from the matching receipt detail, so the records carry the pushed creator and
 * dates. Once committed, an event log is sent on a background task.
 */
using Dapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.XmlDTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.Utils;
using static SCM.WMS7.Service.Common.CommonMethod;
using SCM.WMS7.Service.Common.Processor.Inbound;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using Quantum.Data.DapperEx.EntityAdapter;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailHistoryProcess;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class PrilalixService : BaseService, IPrilalixService
    {

        #region 接收推送订单
        /// <summary>
        /// 接收推送订单
        /// </summary>
        /// <returns></returns>
        public string ReceiptProcess(ReceiptEditDTO receiptDto, string putawayLoc)
        {
            string processType = "Receiving";
            string uniqueCode = receiptDto.EXTERNAL_RECEIPT_ID2;
            // The lock is taken before the input checks, so its key is the raw external number
            // even when that number is empty.
            using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(processType, uniqueCode))
            {
                locker.SetWhId(GetWhGid(this._unity));
                locker.Lock();

                if (string.IsNullOrEmpty(receiptDto.EXTERNAL_RECEIPT_ID2)) { throw new BusinessException(C.R("EXTERNAL_RECEIPT_ID2") + "不能为空"); }
                if (string.IsNullOrEmpty(putawayLoc)) { throw new BusinessException(C.R("LOC") + "不能为空"); }

                int[] invalidStatus = { CommonStatus.Closed, CommonStatus.Cancelled };
                // Only receipts that are neither closed nor cancelled count as duplicates, so a
                // closed or cancelled order with the same external number can be pushed again.
                if (_repo.GetQueryableByQuery<receipt>(p => p.EXTERNAL_RECEIPT_ID2 == receiptDto.EXTERNAL_RECEIPT_ID2 && !invalidStatus.Contains(p.RECEIPT_STATUS_SC)).Any()) { throw new BusinessException("外部订单号" + receiptDto.EXTERNAL_RECEIPT_ID2 + "已存在"); }

                string createdBy = string.Empty;
                DateTime? createdDate = null;

                // Commits are held back here and released only by ResetCommit just before the
                // single Commit, so creation, receiving and putaway land together.
                this.UnitOfWorkWrap.ProhibitCommit();

                //1.创建收货
                var processor = _unity.Resolve<CreateReceiptProcessor>();
                processor.PrepareData(new List<ReceiptEditDTO> { receiptDto });
                // Header and lines get updated-by and updated-date equal to their created values,
                // so a new receipt shows no later modification.
                receiptDto.UPDATED_BY = receiptDto.CREATED_BY;
                receiptDto.UPDATED_DATE = receiptDto.CREATED_DATE;
                receiptDto.ReceiptDetailList.ForEach(n =>
                {
                    n.UPDATED_BY = n.CREATED_BY;
                    n.UPDATED_DATE = n.CREATED_DATE;
                });

                processor.Create(receiptDto, "new");
                // Read after Create so the later steps use the id the receipt was created with.
                var receiptId = receiptDto.RECEIPT_ID;



                //2.做收货
                CacheReceiptRelatedData crrd =_unity.Resolve<CacheReceiptRelatedData>();
                crrd.Register(receiptDto.RECEIPT_ID, null, null, null);
                // The error text ties step code 60 to the putaway flow; without it the receipt
                // type cannot reach the putaway steps below.
                if (!crrd.GetAllProcess().Any(n => n.EXECUTE_RPSTEP_SC == 60))
                {
                    throw new BusinessException(C.R("RECEIPT_TYPE_SC") + receiptDto.RECEIPT_TYPE_SC + "没有上架流程");
                }

                var receivingProcessor = _unity.Resolve<ReceivingProcessor>();
                var defaultReceivingGenerateDataProcess= _unity.Resolve<DefaultReceivingGenerateDataProcess>();
                defaultReceivingGenerateDataProcess.Init(receiptId, null);
                var rdhs = defaultReceivingGenerateDataProcess.GetProcessData();
                // Stops with an error naming the receipt when there is nothing to receive.
                CheckHasRdhs(rdhs,receiptId);
                receivingProcessor.SetIsUpdateOrder(true);// 需要更新订单数据
                // Auto-commit is off so receiving stays inside the held-back unit of work.
                receivingProcessor.SetIsAutoCommit(false);
                receivingProcessor.SetRelatedData(crrd);
                receivingProcessor.SetProcessData(rdhs);
                receivingProcessor.Exceute(receiptId);

                //3.生成上架
                var indexId = 0;

                var unpushedItems = new List<putaway_detail>();
                var receiptDetails = crrd.GetDetails();
                //根据line_id分组过账
                foreach (var item in receivingProcessor.Data.GroupBy(n=>n.RECEIPT_LINE_ID))
                {
                    var receiptDetail = receiptDetails.FirstOrDefault(n => n.LINE_ID == item.Key);
                    createdBy = receiptDetail?.CREATED_BY;
                    createdDate = receiptDetail?.CREATED_DATE;

                    item.ForEach(n =>
                    {
                        n.CREATED_BY = createdBy;
                        n.CREATED_DATE = createdDate;
                        n.UPDATED_BY = createdBy;
                        n.UPDATED_DATE = createdDate;
                        n.RECEIPT_DATE = createdDate;
                        n.FIRST_RECEIPT_DATE = createdDate;
                    });
                }

                //根据每个rdh生成上架
                foreach (var rdh in receivingProcessor.Data)
                {
                    var pad = new putaway_detail();
                    pad.Extend(rdh);
                    pad.FROM_GUID = rdh.GUID;
                    pad.FROM_TABLE = "RECEIPT_DETAIL_HISTORY";
                    // Line ids run 1, 2, 3… across all rows in receiving order, not per receipt
                    // line.
                    pad.LINE_ID = ++indexId;
                    pad.PT_STATUS_SC = ProcessStatus.New;
                    pad.PUTAWAY_QTY = 0;
                    // Totals are per-unit values times received quantity, e.g. gross weight 2.5
                    // with 4 received gives 10.
                    pad.TOTAL_GROSS_WGT = (rdh.GROSS_WGT * rdh.RECEIVED_QTY);
                    pad.TOTAL_NET_WGT = (rdh.NET_WGT * rdh.RECEIVED_QTY);
                    pad.TOTAL_VOLUME = (rdh.VOLUME * rdh.RECEIVED_QTY);
                    unpushedItems.Add(pad);
                    // Flags the receiving row as already turned into a putaway detail.
                    rdh.IS_GENERATE_PT = "Y";
                }

                unitOfWorkWrap.Insert(unpushedItems);

                //4.创建上架
                //创建上架任务
                var pp = _unity.Resolve<PutawayProcessor>();
                var cps = new List<putaway_task_detail>();
                // The putaway processor shares this unit of work, so its writes join the same
                // final commit.
                pp.SetNewUnitofWork(unitOfWorkWrap);
                pp.SetProcessData(crrd);
                foreach (var item in unpushedItems)
                {
                    // One putaway detail may yield several tasks; all are gathered and confirmed
                    // in one call.
                    cps.AddRange(pp.CreateTask(item, putawayLoc));
                }
                pp.PutawayConfirmNew(cps);
                //根据line_id分组过账
                foreach (var item in cps.GroupBy(n => n.RECEIPT_LINE_ID))
                {
                    var receiptDetail = receiptDetails.FirstOrDefault(n => n.LINE_ID == item.Key);
                    createdBy = receiptDetail?.CREATED_BY;
                    createdDate = receiptDetail?.CREATED_DATE;

                    item.ForEach(n =>
                    {
                        n.CREATED_BY = createdBy;
                        n.CREATED_DATE = createdDate;
                        n.UPDATED_BY = createdBy;
                        n.UPDATED_DATE = createdDate;
                        n.CONFIRM_BY = createdBy;
                        n.CONFIRM_DATE = createdDate;
                        
                    });
                }

                unitOfWorkWrap.ResetCommit();
                this.unitOfWorkWrap.Commit();

                // Runs after the commit with its own resolved container, so the event log does not
                // block or roll back the receipt.
                new TaskContextWithWh(_unity).RunAsync((taskUnity) => { {
                    var mTool = taskUnity.Resolve<MessageTool>();
                        
                        mTool.SendEventLog(taskUnity);
                } });
                
            }

            // Returned after the lock is released; this is the id set during creation.
            return receiptDto.RECEIPT_ID;
        }


        /// <summary>
        /// 生成上架Id
        /// </summary>
        /// <param name="editDTO"></param>
        /// <returns></returns>
        private string GenerateId(ReceiptEditDTO editDTO)
        {
            // The owner is looked up first, even when an existing id is returned.
            var owner = cacheOwnerInfo.GetOwner(editDTO.OWNER_ID, true);
            // An id already on the DTO is kept; otherwise one is built from the owner's ASN prefix
            // plus the next RECEIPT number for the warehouse.
            if (!string.IsNullOrEmpty(editDTO.RECEIPT_ID))
                return editDTO.RECEIPT_ID;

            return owner.ASN_ALPHA_PREFIX + NextNumGenService.GetInstance().GenNextNumStr("RECEIPT", wh);
        }

        private void CheckHasRdhs(List<ReceiptDetailHistoryEditDTO> rdhs,string receiptId=null)
        {
            if (!rdhs.Any())
            {
                var msgTit = "没有可收货明细数据";
                if (!string.IsNullOrEmpty(receiptId))
                {
                    // With an id the message becomes a template such as "{0}[{1}]" plus the text,
                    // filled with the RECEIPT_ID label and the id; without one the placeholders
                    // are absent and the arguments are ignored.
                    msgTit = "{0}[{1}]" + msgTit;
                }
                throw new BusinessException(string.Format(C.R(msgTit), C.R("RECEIPT_ID"), receiptId));
            }
        }


        #endregion
    }
}
