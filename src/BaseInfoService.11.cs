/*
 * Receives serial-numbered goods against open receipt lines and reports the serials it could not
 * take. For imports, serials stopped by the stock-management interception are dropped first. The
 * remaining serials are matched to receipt lines still below Received. Each line is received in
 * its own transaction, and its serial history and stock serial rows are written in the same
 * transaction. The post-receiving flow then runs once per receipt. One unit of work and one
 * configured receiving processor are shared across all lines.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DBAD;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.Structures;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Model.Context;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Other;
using SCM.RoleManage.DTO;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Extensions;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService,IInternalBaseInfoService
    {


        #region 判断库存管理标准参数
        /// <summary>
        /// Reads setting SYS-10026 for the given owner. It returns false only when the setting
        /// exists and its value is NO, so a missing setting counts as true.
        /// </summary>
        private bool GetSyncSysSet(IWmsWorkContext unity, string ownerid = "")
        {
            var isalert = CacheMethod.GetSetting("SYS-10026", ownerid, unity);
            if (isalert != null && isalert.VALUE == Quantum.FrameWorkCore.WebUI.WebUIConst.YesOrNo.NO)
            {
                return false;
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Returns one failed SyncResult for each intercepted or unmatched serial; successfully
        /// received serials get no entry. Any validation or receiving error throws and stops the
        /// whole call, but lines received before it stay committed.
        /// </summary>
        public List<SyncResult> SaveReceiptSerialAndReceiving(List<ReceiptSerialDetailHistoryEditDTO> objectList, string receivingMothed)
        {
            List<SyncResult> list = new List<SyncResult>();

            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var InboundFunction = unity.Resolve<InboundFunction>();
            var inboundCommonmethod = unity.Resolve<InboundCommonMethod>();
            var serviceSerial = unity.Resolve<IInvSerialManagerService>();
            var repository = unity.Resolve<CrudRepositoryBase>();

            //收货单
            var receiptids = objectList.Select(n => n.RECEIPT_ID).Distinct();
            // Loads each distinct receipt named by the input serials; the import interception
            // below needs its type and owner.
            var receipts = repository.GetByQuery<SCM.WMS7.Model.Models.receipt>(n => receiptids.Contains(n.RECEIPT_ID));

            // Interception runs only for the "Import" method; any other value skips straight to
            // line matching.
            if (receivingMothed == "Import")
            {
                //库存管理标准 流水号过滤
                List<string> serialInterceptList = new List<string>();

                foreach (var item in receipts)
                {
                    var dc = objectList.Where(n => n.RECEIPT_ID == item.RECEIPT_ID);
                    var serialnos = dc.Select(n => n.SERIAL_NO).ToList();
                    var skuids = dc.Select(n => n.SKU_ID).Distinct().ToList();
                    // The shared serial service is given new parameters for every receipt, so each
                    // SerialInterceptProcess call checks only that receipt's serials and SKUs.
                    serviceSerial.SetParam(serialnos, item.RECEIPT_ID, item.RECEIPT_TYPE_SC, skuids, item.OWNER_ID, SCM.WMS7.Service.Common.SysCodeSetting.PURCHASE_SERIAL_INTERCEP_TTYPE);
                    serialInterceptList.AddRange(serviceSerial.SerialInterceptProcess());
                }

                // Filtering is by serial number across the whole list, so a number intercepted
                // under one receipt is also dropped from every other receipt.
                objectList = objectList.Where(n => !serialInterceptList.Contains(n.SERIAL_NO)).ToList();

                // If every serial was intercepted there is nothing to receive, and the error lists
                // the intercepted numbers.
                if (objectList.Count == 0)
                {
                    throw new BusinessException(string.Format(C.R("BaseInfoService_000021")/*"数据都被流水号管理标准拦截:[{0}]"*/, string.Join(", ", serialInterceptList)));
                }


                // Intercepted serials are reported as failures with the "no forecast information"
                // message, the same text used for unmatched lines.
                foreach (var s in serialInterceptList)
                {
                    list.Add(new SyncResult { DATA_ID = s, ERROR_MSG = C.R("BaseInfoService_000022") /*"没有预报信息"*/, IS_OK = WebUIConst.YesOrNo.NO });
                }


            }


            //收获单明细


            var skuIds = objectList.Select(n => n.SKU_ID).Distinct().ToList();

            // Only lines below Received are loaded, for the remaining SKUs of the input receipts.
            // Serials on fully received lines therefore fail the lookup in the loop below.
            var receiptDetails = repository.GetByQuery<SCM.WMS7.Model.Models.receipt_detail>(n => receiptids.Contains(n.RECEIPT_ID) && skuIds.Contains(n.SKU_ID) && n.RECEIPT_STATUS_SC < ReceiptStatus.Received);


            if (!receiptDetails.Any())
            {
                throw new BusinessException("没有需要处理的数据");
            }

            var serverReceiptSerial = unity.Resolve<ReceiptSerialService>();
            // The data must be set before matching, and matching runs before the grouping below,
            // which reads RECEIPT_ID and RECEIPT_LINE_ID from the same objects.
            serverReceiptSerial.SetProcessData(objectList);
            serverReceiptSerial.MatchReceiptDetail(receiptDetails);

            var matiDic = objectList.GroupBy(n => n.RECEIPT_ID);

            var receivingProcessor = unity.Resolve<SCM.WMS7.Service.Common.Processor.ReceivingProcessor>();
            var receivingPara = new ReceivingParameter { IsReceiptDateOverCurrentDate = true };
            receivingProcessor.SetOptions(new ReceiptOptions { IsSerialReceiving = true });
            // The first flag is false, and the operation label depends on whether the call is an
            // import or an EDI receipt.
            receivingProcessor.SetPara(false, receivingPara, receivingMothed == "Import"/*"EDI/包装明细收货"*/ ? C.R("BaseInfoService_000023") : C.R("BaseInfoService_000024")/*"EDI收货"*/);
            var whconfig = unity.Resolve<WHConfigQueryDTO>();


            // Generated history rows reuse each DTO's own GUID instead of a new one.
            receivingProcessor.SetGenerateGUIDFunc(history => history.GUID);
            List<receipt_detail_history> receiptHistoryList = new List<receipt_detail_history>();

            foreach (var receiptdetail in matiDic)
            {
                foreach (var detailline in receiptdetail.GroupBy(n => n.RECEIPT_LINE_ID))
                {
                    // FirstOrDefault returns null when the line is already received or its SKU was
                    // filtered out; such serials are reported back as failed results.
                    var detail = receiptDetails.Where(n => n.RECEIPT_ID.Equals(receiptdetail.Key) && n.LINE_ID.Equals(detailline.Key)).FirstOrDefault();
                    if (detail == null)
                    {
                        list.AddRange(detailline.Select(n => new SyncResult { DATA_ID = n.SERIAL_NO, ERROR_MSG = C.R("BaseInfoService_000022"), IS_OK = WebUIConst.YesOrNo.NO }));
                        continue;
                    }

                    var serialBatch = unity.Resolve<InvSerialService>();
                    serialBatch.SetSerialsProcessData(detailline.Select(n => n.SERIAL_NO).ToList(), detail.SKU_OWNER_ID, detail.SKU_ID, null);
                    // Uniqueness is checked outside the transaction, so a duplicate serial throws
                    // here before anything for this line is written.
                    serialBatch.CheckInvSerialUnique(InvSerialStatus.New);

                    var receiptRs = BuildReceiptDetailEditDto(unity, detailline);

                    FullHistoryInfo(receiptRs, detail);

                    // Each receipt line gets its own transaction. A failure rolls back only the
                    // current line, but the rethrow also skips every later line and the
                    // post-receiving flow.
                    using (var transaction = unitOfWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            receivingProcessor.SetProcessData(detail, null, null, true, false, false, true, false, false, false);
                            receivingProcessor.Exceute(receiptRs);
                            receiptHistoryList.AddRange(receivingProcessor.Data);
                            SaveDetailSerials(detailline.ToList(), receiptRs, unity);
                            // Pending unit-of-work changes are saved first, and then the database
                            // transaction that contains them is committed.
                            unitOfWork.Commit();
                            transaction.Commit();

                        }
                        catch (Exception ex)
                        {
                            // Reset discards the failed line's tracked changes before the rollback
                            // and rethrow. The original exception is wrapped, keeping only its
                            // message.
                            unitOfWork.Reset();
                            transaction.Rollback();
                            throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("BaseInfoService_000026")/*"收货异常:{0}"*/, ex.Message));
                        }

                    }
                }
            }


            //自动收货后置流程

            var receiptOrderProcessor = unity.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor>();
            // Post-receiving runs per receipt, over only the history rows created in this call.
            foreach (var by in receiptHistoryList.GroupBy(n => n.RECEIPT_ID))
            {
                // A failure here is logged with its stack trace and the loop moves to the next
                // receipt. It is not added to the returned results.
                try
                {
                    receiptOrderProcessor.Init(by.Key);
                    receiptOrderProcessor.SetProcessDetail(by.Select(n => n.RECEIPT_LINE_ID).ToList());
                    receiptOrderProcessor.SetData(by.ToList());
                    receiptOrderProcessor.DoNextAutoExecFlow();
                }
                catch (Exception ex)
                {
                    LogEx.LogInfo(string.Format(Quantum.FrameWorkCore.WebUI.C.R("BaseInfoService_000027")/*"[{0}]自动收货失败:{1}\n"*/, by.Key, ex.StackTrace));
                }
            }

            // An empty list means every input serial was received.
            return list;
        }

        /// <summary>
        /// Weight, volume and dimensions are always copied from the receipt line. Pack, UOM, pack
        /// quantity and EA UOM are filled only where the history DTO left them null.
        /// </summary>
        private void FullHistoryInfo(List<ReceiptDetailHistoryEditDTO> histoies, receipt_detail detail)
        {
            foreach (var s in histoies)
            {
                s.NET_WGT = detail.NET_WGT;
                s.GROSS_WGT = detail.GROSS_WGT;
                s.VOLUME = detail.VOLUME;
                s.LENGTH = detail.LENGTH;
                s.WIDTH = detail.WIDTH;
                s.HEIGHT = detail.HEIGHT;
                s.PACK_ID = s.PACK_ID ?? detail.PACK_ID;
                s.UOM_ID = s.UOM_ID ?? detail.UOM_ID;
                s.PACK_QTY = s.PACK_QTY ?? detail.PACK_QTY;
                s.EA_UOM_ID = s.EA_UOM_ID ?? detail.EA_UOM_ID;

            }
        }

        /// <summary>
        /// Saves the serials of one received line: each serial takes the location, lot and key lot of
        /// the history row it was grouped into (RDH_GUID), is stored as a received serial history row
        /// and enters serial stock as a new serial. The caller commits.
        /// </summary>
        private void SaveDetailSerials(List<ReceiptSerialDetailHistoryEditDTO> serials, List<ReceiptDetailHistoryEditDTO> histories, IWmsWorkContext unity)
        {
            foreach (var serial in serials)
            {
                // First throws when no history has the serial's RDH_GUID; inside the caller's try
                // block this rolls the line back.
                var history = histories.First(h => h.GUID == serial.RDH_GUID);
                serial.LOC = history.LOC;
                serial.LOT = history.LOT;
                serial.KEY_LOT = history.KEY_LOT;
                serial.RECEIPT_SERIAL_STATUS = ReceiptSerialStatus.Received;
                // An existing SERIAL_GUID is kept, and a new one is generated only when it is null
                // or empty.
                serial.SERIAL_GUID = string.IsNullOrEmpty(serial.SERIAL_GUID) ? Quantum.FrameWorkCore.Other.GuidTool.Next() : serial.SERIAL_GUID;
                CommonMethod.AutoFillModelData(serial, unity);
            }
            var whId = CommonMethod.GetWhGid(unity);
            // Serial history rows are mapped from the DTOs, and stock serials are mapped from
            // those rows. Both get the current warehouse id, and stock serials are marked New.
            var rows = WmsAutoMapper.Mapper.Map<List<ReceiptSerialDetailHistoryEditDTO>, List<receipt_serial_detail_history>>(serials);
            rows.ForEach(n => n.WH_ID = whId);
            var invSerials = WmsAutoMapper.Mapper.Map<List<receipt_serial_detail_history>, List<inv_serial>>(rows);
            invSerials.ForEach(n => { n.WH_ID = whId; n.SERIAL_STATUS = CommonStatus.New; n.SERIAL_FROM = C.R("BaseInfoService_000023"); });
            var crud = unity.Resolve<CrudRepositoryBase>();
            // Both batches are only queued on the shared repository and are written when the
            // caller commits.
            crud.BatchInsert(rows.ToArray());
            crud.BatchInsert(invSerials.ToArray());
        }
    }
}
