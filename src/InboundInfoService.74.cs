/*
 * Handles putaway lines of inbound receipts: it builds split putaway lines and stock filters,
 * deletes, closes and reopens lines, creates putaway from a QC record, and runs distribution per
 * receipt. The delete, close, undo-close and QC operations each resolve repositories and a unit of
 * work from a Unity container. Each one changes the entities, writes a receipt operation log
 * through ReceiptOperationNew, and then calls uow.Commit(true). GenDetail fills a new line from a
 * template line and an inventory row, and Calculate then derives its totals. Per-line refusals are
 * returned as SyncResult entries with IS_OK "N" instead of being thrown.
 */
using SCM.WMS7.DTO;
#region 引用类

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inbound.Putaway;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inbound.Rules;
using System.Transactions;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.CommonClass;
using SCM.WMS7.Model.DBExtension;
#endregion

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 描述：InboundInfoService
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {

        /// <summary>
        /// 按单拆批次
        /// </summary>
        /// <param name="Deatails"></param>
        /// <param name="item"></param>
        /// <param name="qty"></param>
        /// <param name="MaxLineId"></param>
        /// <returns></returns>
        public putaway_detail GenDetail(List<putaway_detail> Deatails, vinv_lot_loc_lpn_case iitem, putaway_detail item, decimal? qty, decimal MaxLineId)
        {
            // Fields are copied first from the template line item and then from the inventory row
            // iitem, so where both supply a field, the inventory row's value is applied last.
            var pdetails = CommonMethod.MapData<putaway_detail, putaway_detail>(item, new putaway_detail());
            pdetails = CommonMethod.MapData<vinv_lot_loc_lpn_case, putaway_detail>(iitem, pdetails);
            // The quantity is set after both mappings so that neither copy can replace it.
            pdetails.RECEIVED_QTY = qty;
            // The new line number is one past the given maximum: MaxLineId 12 gives LINE_ID 13.
            // The caller must pass the current maximum each time, because two calls with the same
            // value give the same LINE_ID.
            pdetails.LINE_ID = MaxLineId + 1;
            // Unit weights and volume are put back from the template line, because the copy from
            // iitem may have replaced them.
            pdetails.NET_WGT = item.NET_WGT;
            pdetails.GROSS_WGT = item.GROSS_WGT;
            pdetails.VOLUME = item.VOLUME;
            // Calculate multiplies by RECEIVED_QTY, so it must run after the quantity is set.
            Calculate(pdetails);
            return pdetails;
        }

        /// <summary>
        /// Builds a filter over inventory rows that have stock available and the same lot, key lot,
        /// SKU property, all thirty lot attributes, factory and storage location as the given
        /// putaway line.
        /// </summary>
        private DefaultLambdaExpression<vinv_lot_loc_lpn_case> GetLambdaLot(putaway_detail item)
        {
            var parameter = Expression.Parameter(typeof(vinv_lot_loc_lpn_case), "n");
            // The base predicate is n => n.AVAILABLE_QTY > (decimal?)0. The two conversions lift
            // the int constant to decimal? so it can be compared with the nullable property, and a
            // row whose AVAILABLE_QTY is null does not match.
            var lambda = new DefaultLambdaExpression<vinv_lot_loc_lpn_case>(Expression.Lambda<Func<vinv_lot_loc_lpn_case, bool>>(Expression.GreaterThan(Expression.Property(parameter, typeof(vinv_lot_loc_lpn_case).GetProperty("AVAILABLE_QTY")), Expression.Convert(Expression.Convert(Expression.Constant(0, typeof(int)), typeof(decimal)), typeof(decimal?))), new ParameterExpression[] { parameter }));
            // Each Append adds a condition on the named column, using this line's value. The names
            // are plain strings, so the compiler does not check them against the properties of
            // vinv_lot_loc_lpn_case.
            lambda.Append("SKU_PROPERTY", item.SKU_PROPERTY);
            lambda.Append("LOT", item.LOT);
            lambda.Append("KEY_LOT", item.KEY_LOT);
            lambda.Append("LOT_ATTR01", item.LOT_ATTR01);
            lambda.Append("LOT_ATTR02", item.LOT_ATTR02);
            lambda.Append("LOT_ATTR03", item.LOT_ATTR03);
            lambda.Append("LOT_ATTR04", item.LOT_ATTR04);
            lambda.Append("LOT_ATTR05", item.LOT_ATTR05);
            lambda.Append("LOT_ATTR06", item.LOT_ATTR06);
            lambda.Append("LOT_ATTR07", item.LOT_ATTR07);
            lambda.Append("LOT_ATTR08", item.LOT_ATTR08);
            lambda.Append("LOT_ATTR09", item.LOT_ATTR09);
            lambda.Append("LOT_ATTR10", item.LOT_ATTR10);
            lambda.Append("LOT_ATTR11", item.LOT_ATTR11);
            lambda.Append("LOT_ATTR12", item.LOT_ATTR12);
            lambda.Append("LOT_ATTR13", item.LOT_ATTR13);
            lambda.Append("LOT_ATTR14", item.LOT_ATTR14);
            lambda.Append("LOT_ATTR15", item.LOT_ATTR15);
            lambda.Append("LOT_ATTR16", item.LOT_ATTR16);
            lambda.Append("LOT_ATTR17", item.LOT_ATTR17);
            lambda.Append("LOT_ATTR18", item.LOT_ATTR18);
            lambda.Append("LOT_ATTR19", item.LOT_ATTR19);
            lambda.Append("LOT_ATTR20", item.LOT_ATTR20);
            lambda.Append("LOT_ATTR21", item.LOT_ATTR21);
            lambda.Append("LOT_ATTR22", item.LOT_ATTR22);
            lambda.Append("LOT_ATTR23", item.LOT_ATTR23);
            lambda.Append("LOT_ATTR24", item.LOT_ATTR24);
            lambda.Append("LOT_ATTR25", item.LOT_ATTR25);
            lambda.Append("LOT_ATTR26", item.LOT_ATTR26);
            lambda.Append("LOT_ATTR27", item.LOT_ATTR27);
            lambda.Append("LOT_ATTR28", item.LOT_ATTR28);
            lambda.Append("LOT_ATTR29", item.LOT_ATTR29);
            lambda.Append("LOT_ATTR30", item.LOT_ATTR30);
            lambda.Append("FACTORY_CODE", item.FACTORY_CODE);
            lambda.Append("STORAGE_LOCATION", item.STORAGE_LOCATION);
            return lambda;
        }

        /// <summary>
        /// Builds the same positive-stock filter, but keys it on a physical identity instead of lot
        /// attributes: receipt and receipt line, owner, SKU, location, LPN and case.
        /// </summary>
        private DefaultLambdaExpression<vinv_lot_loc_lpn_case> GetLambda(putaway_detail putawaydetail)
        {
            var parameter = Expression.Parameter(typeof(vinv_lot_loc_lpn_case), "n");
            var lambda = new DefaultLambdaExpression<vinv_lot_loc_lpn_case>(Expression.Lambda<Func<vinv_lot_loc_lpn_case, bool>>(Expression.GreaterThan(Expression.Property(parameter, typeof(vinv_lot_loc_lpn_case).GetProperty("AVAILABLE_QTY")), Expression.Convert(Expression.Convert(Expression.Constant(0, typeof(int)), typeof(decimal)), typeof(decimal?))), new ParameterExpression[] { parameter }));
            lambda.Append("RECEIPT_ID", putawaydetail.RECEIPT_ID);
            lambda.Append("RECEIPT_LINE_ID", putawaydetail.RECEIPT_LINE_ID);
            lambda.Append("OWNER_ID", putawaydetail.OWNER_ID);
            lambda.Append("SKU_ID", putawaydetail.SKU_ID);
            lambda.Append("LOC", putawaydetail.LOC);
            lambda.Append("LPN_ID", putawaydetail.LPN_ID);
            lambda.Append("CASE_ID", putawaydetail.CASE_ID);
            return lambda;
        }

        /// <summary>
        /// Each total is the received quantity times the unit figure, and a null unit figure counts
        /// as zero. For example, qty 5 with GROSS_WGT 2.4 gives TOTAL_GROSS_WGT 12.0, and a null
        /// NET_WGT gives TOTAL_NET_WGT 0. A null RECEIVED_QTY makes all three totals null.
        /// </summary>
        private void Calculate(putaway_detail pdetail)
        {
            pdetail.TOTAL_GROSS_WGT = pdetail.RECEIVED_QTY * (pdetail.GROSS_WGT == null ? default(decimal) : pdetail.GROSS_WGT);
            pdetail.TOTAL_NET_WGT = pdetail.RECEIVED_QTY * (pdetail.NET_WGT == null ? default(decimal) : pdetail.NET_WGT);
            pdetail.TOTAL_VOLUME = pdetail.RECEIVED_QTY * (pdetail.VOLUME == null ? default(decimal) : pdetail.VOLUME);
            // The model's auto-filled fields are stamped after the totals are set.
            AutoFillModelData(pdetail);
        }
        /// <summary>
        /// 抽验生成上架
        /// </summary>
        /// <param name="id"></param>
        /// <param name="lineid"></param>
        public string CreatePutawayByQc(string id, string lineid, RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            var msg = string.Empty;
            // wh is passed by ref, so the value left by GetUnityContainer is the one later handed
            // to UpdateReceiptStatusAsync.
            var unity = UnityTool.GetUnityContainer(ref wh); //初始化UnityContainer
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var INBOUNDFUNC = unity.Resolve<InboundFunction>();
            var INBOUNDMETHOD = unity.Resolve<InboundCommonMethod>();
            var QCRepository = unity.Resolve<CrudRepository<qc>>();
            // The QC record is loaded up front only to supply RECEIPT_ID for the status updates
            // after the commit.
            var Qc = QCRepository.GetByID(id);
            // An empty message means the putaway was created. Any other text is returned to the
            // caller unchanged, and the method then writes no log and makes no commit.
            msg = INBOUNDFUNC.CreatePutawayByQc(id, lineid, unity, null);
            if (string.IsNullOrEmpty(msg))
            {
                INBOUNDMETHOD.ReceiptOperationNew(id, string.Empty, "BaseInfoService_000064", string.Empty, "InboundInfoService_000293", unity, uow);
                // The putaway and the log entry are committed before the receipt's putaway status
                // and receipt step are updated.
                uow.Commit(true);
                INBOUNDFUNC.UpdateReceiptPTStatus(Qc.RECEIPT_ID);
                INBOUNDMETHOD.UpdateReceiptStatusAsync(Qc.RECEIPT_ID, ReceiptStep.Putaway, wh, true);
            }
            // The event log is sent on a separate scoped task whether creation succeeded or
            // failed.
            ScopedTask.Run(taskUnity => {
                var tool = taskUnity.Resolve<MessageTool>();
                tool.SendEventLog(taskUnity);
            });
            return msg;
        }

        /// <summary>
        /// 批量删除上架明细
        /// </summary>
        /// <param name="receiptid"></param>
        /// <param name="lineids"></param>
        /// <returns></returns>
        public List<SyncResult> DeletePutawayDetail(string receiptid, string lineids)
        {
            // Deletes the chosen putaway lines of one receipt and lets their source history rows
            // generate putaway again.
            var list = new List<SyncResult>();
            var unity = UnityTool.GetUnityContainer();
            var pdRespository = unity.Resolve<CrudRepository<putaway_detail>>();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // lineids is a comma-separated list of decimal line numbers, for example "1,,3", which
            // gives 1 and 3 because empty entries are dropped. A value that is not a number makes
            // decimal.Parse throw before anything is changed.
            var listkeyr = lineids.Split(new char[] {','}, StringSplitOptions.RemoveEmptyEntries).Select(s => decimal.Parse(s)).ToList();
            var putawaylist = pdRespository.GetByQuery(q => q.RECEIPT_ID == receiptid && listkeyr.Contains(q.LINE_ID));
            foreach (var putaway in putawaylist)
            {
                // Only lines still in New status may be deleted. Any other line gets a failure
                // entry and is kept; the entry carries the receipt id but no line id.
                if (putaway.PT_STATUS_SC != PutawayStatus.New)
                {
                    list.Add(new SyncResult { WH_ID = "", DATA_ID = receiptid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("InboundInfoService_000294")});
                    continue;
                }
                #region 更新收货明细表是否生成上架任务字段
                // FROM_TABLE names the history table the line came from, compared without case.
                // Setting that row's IS_GENERATE_PT back to "N" marks it as having no putaway task
                // again.
                if (putaway.FROM_TABLE.ToLower() == "receipt_detail_history")
                {
                    var RECEIPTDHRepository = unity.Resolve<CrudRepository<receipt_detail_history>>();
                    var rh = RECEIPTDHRepository.GetByID(putaway.FROM_GUID);
                    if (rh != null)
                    {
                        rh.IS_GENERATE_PT = "N";
                        AutoFillModelData(rh);
                        RECEIPTDHRepository.Update(rh);
                    }
                }
                if (putaway.FROM_TABLE.ToLower() == "qc_detail_history")
                {
                    var QCHRepository = unity.Resolve<CrudRepository<qc_detail_history>>();
                    var qh = QCHRepository.GetByID(putaway.FROM_GUID);
                    if (qh != null)
                    {
                        qh.IS_GENERATE_PT = "N";
                        AutoFillModelData(qh);
                        QCHRepository.Update(qh);
                    }
                }
                #endregion
                // The line is deleted in the same unit of work as the history reset, so both are
                // committed together at the end.
                pdRespository.Delete(putaway);
            }
            var inboundCommon = unity.Resolve<InboundCommonMethod>();
            // The log entry is written and committed even when every selected line was refused.
            inboundCommon.ReceiptOperationNew(receiptid, string.Empty, "BaseInfoService_000064", string.Empty, "InboundInfoService_000295", unity, uow);
            uow.Commit(true);
            return list;
        }

        /// <summary>
        /// 批量关闭上架明细
        /// </summary>
        /// <param name="receiptid"></param>
        /// <param name="lineids"></param>
        /// <returns></returns>
        public List<SyncResult> ClosePutawayDetail(string receiptid,string lineids)
        {
            var list = new List<SyncResult>();
            var unity = UnityTool.GetUnityContainer();
            var crudRepository = unity.Resolve<CrudRepositoryBase>();
            var pdRepository  = unity.Resolve<CrudRepository<putaway_detail>>();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var listkeyr = lineids.Split(new char[] {','}, StringSplitOptions.RemoveEmptyEntries).Select(s => decimal.Parse(s)).ToList();
            var receipt = crudRepository.GetByID<receipt>(receiptid);
            // All lines of the receipt are loaded, not only the selected ones, because the
            // receipt-level check below needs every line.
            var list1 = pdRepository.GetByQuery(n => n.RECEIPT_ID == receiptid);
            foreach (var pd in list1.Where(n => listkeyr.Contains(n.LINE_ID)).ToList())
            {
                // Only lines in Processing are refused. New, Complete and already Closed lines are
                // all set to Closed.
                if (pd.PT_STATUS_SC == PutawayStatus.Processing)
                {
                    list.Add(new SyncResult { WH_ID = "", DATA_ID = receiptid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = string.Format(C.R("单据为[{0}]状态,不能关闭"), C.R("PutawayStatus_20")) });
                    continue;
                }
                pd.PT_STATUS_SC = PutawayStatus.Closed;
                pdRepository.Update(pd);
            }
            // The loop updated the same objects held in list1, so this check sees the new
            // statuses. The receipt is closed only when no line is left open, which is also the
            // case when the receipt has no putaway lines.
            if (!list1.Any(q => q.PT_STATUS_SC != PutawayStatus.Closed))
                receipt.PT_STATUS_SC = CommonStatus.Closed;
            var inboundCommon = unity.Resolve<InboundCommonMethod>();
            inboundCommon.ReceiptOperationNew(receiptid, string.Empty, "BaseInfoService_000064", string.Empty, "InboundInfoService_000297", unity, uow);
            uow.Commit(true);
            return list;
        }

        /// <summary>
        /// 撤销关闭
        /// 1、检查单据是否已经完全关闭，完全关闭则报错返回
        /// 2、循环单据下的每一条上架明细
        /// 3、检查上架明细是否为关闭状态，如果不为关闭状态则报错返回
        /// 4、根据单据下其余明细的状态更新单据状态
        /// </summary>
        /// <param name="receiptid"></param>
        /// <param name="lineids"></param>
        /// <returns></returns>
        public List<SyncResult> CancelDetailClose(string receiptid, string lineids)
        {
            var list = new List<SyncResult>();
            var unity = UnityTool.GetUnityContainer();
            var crudRepository = unity.Resolve<CrudRepositoryBase>();
            var pdRepository = unity.Resolve<CrudRepository<putaway_detail>>();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var listkeyr = lineids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => decimal.Parse(s)).ToList();
            var receipt = crudRepository.GetByID<receipt>(receiptid);
            // If the whole receipt's putaway is closed, one failure is returned, and nothing is
            // changed or committed.
            if (receipt.PT_STATUS_SC == PutawayStatus.Closed)
            {
                list.Add(new SyncResult { WH_ID = "", DATA_ID = receiptid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = string.Format("{0}{1},{2}", C.R("上架"), C.R("HAVE_CLOSE"), C.R("NOT_REVOKE")) });
                return list;
            }
            var list1 = pdRepository.GetByQuery(q => q.RECEIPT_ID == receiptid, true);            
            foreach (var pd in list1.Where(q =>listkeyr.Contains(q.LINE_ID)).ToList())
            {
                // Only lines in Closed status can be reopened. Others get a failure entry and keep
                // their status.
                if (pd.PT_STATUS_SC != PutawayStatus.Closed)
                {
                    list.Add(new SyncResult { WH_ID = "", DATA_ID = receiptid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("Putaway_CancelDetailClose_Check1") });
                    continue;
                }
                // A reopened line goes back to New if nothing was put away, and to Complete
                // otherwise. For example, a line closed after 3 of 10 units were put away becomes
                // Complete.
                pd.PT_STATUS_SC = pd.PUTAWAY_QTY == 0 ? PutawayStatus.New : PutawayStatus.Complete;
                pdRepository.Update(pd);
            }
            // The receipt status is recomputed only when some line is neither New nor Complete;
            // otherwise it is left as it was. If those lines share one status, the receipt takes
            // that status. If they hold more than one, for example Closed and Processing, the
            // receipt becomes Processing.
            if (list1.Any(q => q.PT_STATUS_SC != PutawayStatus.New && q.PT_STATUS_SC != PutawayStatus.Complete))
            {
                var receiptstatus = list1.Where(q => q.PT_STATUS_SC != PutawayStatus.New && q.PT_STATUS_SC != PutawayStatus.Complete).Select(q => q.PT_STATUS_SC);
                var receiptstatuscount = receiptstatus.Distinct().ToList();
                receipt.PT_STATUS_SC = receiptstatuscount.Count > 1 ? PutawayStatus.Processing : receiptstatuscount.First();
            }
            var inboundCommon = unity.Resolve<InboundCommonMethod>();
            // This log entry passes literal text where the other operations pass a resource key.
            inboundCommon.ReceiptOperationNew(receiptid, string.Empty, "BaseInfoService_000064", string.Empty, "撤销关闭", unity, uow);
            uow.Commit(true);
            return list;
        }

        /// <summary>
        /// 小批量分配
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public List<SyncResult> DistributeOnly(List<string> ids, IWmsWorkContext unity)
        {
            var list = new List<SyncResult>();
            var service = unity.Resolve<DistributeService>();
            var tsRepository = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var inboundCommon = unity.Resolve<InboundCommonMethod>();
            var rdRepository = unity.Resolve<CrudRepository<receipt_detail>>();
            // Reads every receipt detail row of the given receipts, ordered by receipt, so that
            // each receipt is handled as one group.
            var rdlist = rdRepository.GetQueryableByQuery((n => ids.Contains(n.RECEIPT_ID)), false).OrderBy(n => n.RECEIPT_ID).ToList();
            // If none of the ids has detail rows, the method throws instead of returning an empty
            // result.
            if (rdlist.Count == 0) throw new BusinessException(C.R("VAS_000007"));
            foreach (var treceiptkey in rdlist.GroupBy(n => n.RECEIPT_ID))
            {
                // This calls the overload that takes one receipt's detail rows, not this method
                // again.
                var syncresults = DistributeOnly(treceiptkey.ToList(), unity);
                //记录轨迹
                if (syncresults.Where(c => c.IS_OK == "Y").ToList().Count > 0)
                {
                    // A receipt's operation log is written only if at least one of its results is
                    // "Y".
                    ReceiptOperationNew(treceiptkey.Key, "InboundInfoService_000298", string.Empty, "InboundInfoService_000299");
                }
                // Results from all receipts, successes and failures alike, are merged into one
                // list in receipt order.
                list.AddRange(syncresults);
            }
            return list;
        }
    }
}
