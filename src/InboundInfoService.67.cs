/*
 * Receives every detail line of one inbound receipt in a single database transaction and returns a
 * message string (error text, or the follow-up status result on success). Repositories and helpers
 * come from a container chosen by the warehouse config. An optional target location id is first
 * turned into its location code. Each line then gets a history record, passes the receiving rule
 * check and is executed. After commit, the status update and automatic QC or putaway task creation
 * run outside the transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore;
using Quantum.Framework;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Inbound;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        public string ReceivingBySN(string asnid, string sn, string tolpnid, string tocaseid, string tolocid,
            RoleManage.DTO.WHConfigQueryDTO wh = null) 
        {
            string rtnMessage = string.Empty;
            // The container is resolved by reference on wh, and that same wh is later passed to
            // the post-commit status update and the task creation.
            var unity = UnityTool.GetUnityContainer(ref wh);
            var contextEF = WorkContextCoreResloveExtensions.Resolve<UnitOfWork<scmwmsContext>>(unity);
            var _receiptRep = WorkContextCoreResloveExtensions.Resolve<CrudRepository<receipt>>(unity);
            var _receiptDetailRep = WorkContextCoreResloveExtensions.Resolve<CrudRepository<receipt_detail>>(unity);
            var _skuRep = WorkContextCoreResloveExtensions.Resolve<CrudRepository<sku>>(unity);
            var _asnlpndetailRep = WorkContextCoreResloveExtensions.Resolve<CrudRepository<receipt_detail_lpn>>(unity);
            var _asnlotdetailRep = WorkContextCoreResloveExtensions.Resolve<CrudRepository<receipt_detail_lot>>(unity);
            var _asnDetailhistory = WorkContextCoreResloveExtensions.Resolve<CrudRepository<receipt_detail_history>>(unity);
            var _asnProcessRep = WorkContextCoreResloveExtensions.Resolve<CrudRepository<receipt_process>>(unity);
            var _asnProcessListRep = WorkContextCoreResloveExtensions.Resolve<CrudRepository<receipt_process_list>>(unity);
            var _lottemplatedetailRep = WorkContextCoreResloveExtensions.Resolve<CrudRepository<lot_template_detail>>(unity);
            var _alskulocRep = WorkContextCoreResloveExtensions.Resolve<CrudRepository<sku_loc>>(unity);
            var inboundPubFunction = WorkContextCoreResloveExtensions.Resolve<InboundFunction>(unity);
            var commonMethod = WorkContextCoreResloveExtensions.Resolve<InboundCommonMethod>(unity);
            
            #region APP扫描入库
            // One transaction spans all lines, so a failure on any line undoes the lines already
            // received.
            var asndb = contextEF.DataContext.Database.BeginTransaction();
            // Once set, this flag keeps the catch block from rolling back when only the
            // post-commit steps throw; their message still replaces the result.
            bool committed = false;
            try
            {
                #region 将tolocid转化为库位明细
                if (!string.IsNullOrEmpty(tolocid))
                {
                    var locRep = WorkContextCoreResloveExtensions.Resolve<CrudRepository<location>>(unity);
                    var v = locRep.GetByID(tolocid);
                    // Early returns here and below leave the try block before any change is made,
                    // and the finally block still disposes the transaction.
                    if (v == null) return C.R(string.Format(C.R("InboundInfoService_000239"), tolocid));
                    // Callers pass a location id, but history records store the location code, so
                    // the id is replaced before the line loop uses it.
                    tolocid = v.LOC;
                }
                #endregion
                #region 更新预入库单状态为收货并通知
                var receipt = _receiptRep.GetByID(asnid);
                if (receipt == null) return C.R("InboundInfoService_000243");
                try
                {
                    // A receipt whose status does not allow the Receiving step makes this throw,
                    // and its message is returned directly to the caller.
                    inboundPubFunction.CheckReceiptStatus(unity, receipt.RECEIPT_ID, DTO.Enum.ReceiptStep.Receiving);
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }

                #endregion
                List<receipt_detail_history> rdhs = new List<receipt_detail_history>();
                foreach (receipt_detail item in receipt.receipt_detail)
                {


                    #region 获取预入库单子表

                    var asnDetail = _receiptDetailRep.GetByID(item.RECEIPT_ID, item.LINE_ID);
                    #endregion
                    var receipt_detail_lpnCriteria = new List<receipt_detail_lpn>();

                    receipt_detail_lot lot = _asnlotdetailRep.GetByQuery(
                        d => d.RECEIPT_ID == item.RECEIPT_ID && d.LINE_ID == item.LINE_ID, true, false).FirstOrDefault();


                    receipt_detail_history rdh = null;
                    // An existing history record for the line is reused and only refreshed from
                    // the lot; otherwise a new one is filled from both the detail and the lot.
                    rdh = _asnDetailhistory.GetByQuery(
                        d => d.RECEIPT_ID == item.RECEIPT_ID && d.RECEIPT_LINE_ID == item.LINE_ID, true, false).FirstOrDefault();
                    if (rdh == null)
                    {
                        rdh = new receipt_detail_history();
                        rdh.GUID = System.Guid.NewGuid().ToString("N");
                        WmsAutoMapper.Mapper.Map(asnDetail, rdh);
                        WmsAutoMapper.Mapper.Map(lot, rdh);

                        var _receiptlot = _asnlotdetailRep.GetByID(item.RECEIPT_ID, item.LINE_ID);

                        // The received quantity is always the full expected quantity: a line
                        // expecting 10 records 10 received.
                        rdh.RECEIVED_QTY = item.EXPECTED_QTY;
                    }
                    else
                    {
                        WmsAutoMapper.Mapper.Map(lot, rdh);
                        rdh.RECEIVED_QTY = item.EXPECTED_QTY;
                    }
                    // Only lines still in New status keep the receipt date mapped from the detail.
                    if (asnDetail.RECEIPT_STATUS_SC != DTO.Enum.ReceiptStatus.New)
                    {
                        rdh.RECEIPT_DATE = null;
                    }
                    #region 入库记录
                    var sku = CacheMethod.GetSku(asnDetail.SKU_OWNER_ID, asnDetail.SKU_ID, unity);
                    var alskuloc = CacheMethod.GetSkuLoc(asnDetail.OWNER_ID, asnDetail.SKU_ID, unity);
                    // The detail's own location wins; without one, a receiving location is derived
                    // from the SKU and its SKU-location setting. For example, with an empty detail
                    // location and tolocid "null", the derived location is kept.
                    rdh.LOC = string.IsNullOrEmpty(asnDetail.LOC) ? inboundPubFunction.GetReceivingLoc(
                        unity, null, sku, alskuloc, null, null) : asnDetail.LOC;
                    // The literal text "null" is treated like an empty target location, so it does
                    // not override.
                    rdh.LOC = string.IsNullOrEmpty(tolocid) || tolocid.Equals("null") ? rdh.LOC : tolocid;
                    // Non-empty target LPN and case values replace the line's own values on every
                    // line of the receipt.
                    rdh.LPN_ID = string.IsNullOrEmpty(tolpnid) ? item.LPN_ID : tolpnid;
                    rdh.CASE_ID = string.IsNullOrEmpty(tocaseid) ? item.CASE_ID : tocaseid;
                    #endregion

                    List<SyncResult> errorList = inboundPubFunction.ReceivingRuleCheck(
                        unity, rdh, null);
                    // The first failing rule result aborts the whole receipt; the outer catch
                    // rolls back and returns its message.
                    if (errorList.FirstOrDefault(f => f.IS_OK == "N") != null)
                    {
                        throw new BusinessException(errorList.FirstOrDefault(
                        f => f.IS_OK == "N").ERROR_MSG);
                    }
                    inboundPubFunction.ExecuteReceiving(unity,
                        contextEF, 
                        receipt,
                        asnDetail,
                        lot,
                        rdh, 
                        sku, 
                        null, 
                        null, 
                        null,
                        null, 
                        null, 
                        decimal.Zero, 
                        null, 
                        null);
                    // Collected records feed the automatic QC or putaway step, which runs only
                    // after commit.
                    rdhs.Add(rdh);
                }

                // The header status is recomputed only after every line has been executed in this
                // context.
                receipt.RECEIPT_STATUS_SC = commonMethod.GetReceiptStatus(receipt.RECEIPT_ID, unity);
                #region 记录预入库单头操作日记
                commonMethod.ReceiptOperationNew(receipt.RECEIPT_ID,
                    string.Empty, 
                    "BaseInfoService_000062",
                    string.Empty,
                    "InboundInfoService_000244",
                    unity, 
                    contextEF,
                    null);
                #endregion
                // Pending changes are saved through the unit of work before the database
                // transaction itself is committed.
                contextEF.Commit(true);
                asndb.Commit();
                committed = true;
                // On success the result is whatever this status update returns, appended to the
                // empty message.
                rtnMessage += commonMethod.UpdateReceiptStatusAsync(asnid,
                    DTO.Enum.ReceiptStep.Receiving, wh);
                #region 入库后 自动添加上架任务
                // A receipt with no detail lines creates no follow-up tasks.
                if (rdhs.Count > 0)
                {
                    inboundPubFunction.AutoAddQcOrPutaway(asnid, "", "",
                        rdhs,null, "RECEIVING", wh);
                }
                #endregion

            }
            catch (Exception ex)
            {
                if (!committed) asndb.Rollback();
                rtnMessage = ex.Message;

            }
            finally
            {

                // Disposal runs on every path, including the early returns inside the try block.
                asndb.Dispose();
            }

            #endregion

            return rtnMessage;
        }
    }
}
