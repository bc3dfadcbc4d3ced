/*
 * Applies quality-check results from an outside feed to received goods. Each input row carries an
 * external receipt id, a PO id and a PO line. It is matched to receipt detail history rows through
 * RDH_UDF2, and to receipt details through the PO pair. CheckQCReceivingDetail runs first.
 * Histories, details, receipts and receipt_udf rows are then loaded in bulk, and an empty lookup
 * aborts with an exception. In one transaction the matched history and lot attribute rows take the
 * input values, and the receipts of DAMAGE rows get a warning and a sync-flag change.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Applications;
using Quantum.Applications.FileSystem;
using Quantum.Context.Core;
using Quantum.Framework;
using Quantum.Framework.Common;
using Quantum.Framework.Core;
using Quantum.Framework.EnumerableExtensions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Configration.IService;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Helper;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.MongodbHelper;
using Quantum.FrameWorkCore.MongodbHelper.Model;
using Quantum.FrameWorkCore.RedisDataBase;
using Quantum.FrameWorkCore.ServiceEx;
using Quantum.FrameWorkCore.WebHelper;
using Quantum.FrameWorkCore.WebHelper.Model;
using Quantum.FrameWorkCore.WebMqHelper;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Security;
using Quantum.Security.Encry;
using Quantum.Security.Model;
using SCM.Contract.RoleManage.DTO.Query.PDA;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query.InventoryAdjustment;
using SCM.WMS7.DTO.Query.MIVETRO;
using SCM.WMS7.DTO.QueryBase;
using SCM.WMS7.DTO.QueryBase.ProductTaskDTO;
using SCM.WMS7.DTO.QueryBase.Receipt;
using SCM.WMS7.DTO.QueryBase.Report;
using SCM.WMS7.DTO.ViewModel.Report;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.Acceptance;
using SCM.WMS7.Service.IService.Base;
using SCM.WMS7.Service.ServiceBase;
using SCM.WMS7.Service.ServiceBase.Base;
using Web.Common.HttpApi.Quantum.FrameWork.FileHelper;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    ///     收货增值
    /// </summary>
    public partial class MIVETROService : BaseService, IMLILYService
    {
        /// <summary>
        /// QC更新
        /// </summary>
        /// <param name="datas"></param>
        /// <exception cref="Exception"></exception>
        public void QCUpdateReceivingDetails(List<MIVETROReveivingUpdateDTO> datas)
        {
            // Validation runs before any query, so a row without an external receipt id, PO id or
            // PO line fails fast with a BusinessException.
            CheckQCReceivingDetail(datas);

            var externIds = datas.Select(s => s.EXTERNAL_RECEIPT_ID).Distinct().ToList();

            //入库明细历史记录
            var historys = GetReceiptDetailHistorys(new QueryModel()
            {
                Items = new List<ConditionItem>() { new ConditionItem() { Field = "RDH_UDF2", Method = QueryMethod.In, Value = externIds } },
            }).ToList();

            // Only histories whose RDH_UDF2 equals one of the input external receipt ids exist
            // from here on, so the receipt ids used by every later query come from this set.
            if (!historys.Any())
            {
                throw new Exception(string.Format(C.R("未查询到自定义字段2为:{0},收货明细"), string.Join(",", externIds.Distinct())));
            }

            var poIds = datas.Select(s => s.PO_ID).Distinct().ToList();
            var receiptids = historys.Select(r => r.RECEIPT_ID).Distinct().ToList();
            var polineIds = datas.Select(s => s.PO_LINE_ID).Distinct().ToList();
            var receipIds = historys.Select(s => s.RECEIPT_LINE_ID).Distinct().ToList();

            //入库明细
            var details = GetReceiptDetails(new QueryModel()
            {
                Items = new List<ConditionItem>() { new ConditionItem() { Field = "RECEIPT_ID", Method = QueryMethod.In, Value = receiptids } },
            }).ToList();


            //入库订单
            var orders = GetReceipts(new QueryModel()
            {
                Items = new List<ConditionItem>() { new ConditionItem() { Field = "RECEIPT_ID", Method = QueryMethod.In, Value = receiptids } },
            }).ToList();

            // PO id and PO line are tested separately against the two input lists, so this keeps
            // any mix of them that occurs in the data; exact pairs are matched later per group.
            var dbRecevingDetails = details.Where(s => polineIds.Contains(s.PO_LINE_ID) && poIds.Contains(s.PO_ID)).ToList();

            if (!dbRecevingDetails.Any())
            {
                throw new Exception(string.Format(C.R("订单号为:{0},入库明细不存在!"), string.Join(",", receiptids)));
            }

            //入库订单表
            var udfs = _repo.GetByQuery<receipt_udf>(q => receiptids.Contains(q.RECEIPT_ID), true);
            if (!udfs.Any())
            {
                throw new Exception(string.Format(C.R("订单号为:{0},入库订单不存在!"), string.Join(",", receiptids)));
            }

            // Each group holds the rows for one external receipt id, and only histories with that
            // RDH_UDF2 are touched in the group's pass.
            var groups = datas.GroupBy(g => g.EXTERNAL_RECEIPT_ID);

            var trans = _unitofWork.DataContext.Database.BeginTransaction();
            var mapStr = C.R("CustomsDeclaration_000183");
            // Holds the lot attribute fields plus the receiving user-field names, passed to Extend
            // for the history rows.
            var sysFields = lotAttrFileds;
            sysFields.AddRange(recevingUdfFileds);

            try
            {

                foreach (var grps in groups)
                {
                    var temppoIds = grps.Select(s => s.PO_ID).Distinct().ToList();
                    var temppolineIds = grps.Select(s => s.PO_LINE_ID).Distinct().ToList();

                    // Keeps details whose PO id and PO line both equal those of one row in the
                    // group. For example, rows (P1,1) and (P2,2) do not match a detail (P1,2).
                    var tempDetails = dbRecevingDetails.Where(w => grps.Any(g => g.PO_ID == w.PO_ID && g.PO_LINE_ID == w.PO_LINE_ID)).Select(s => new { s.RECEIPT_ID, s.LINE_ID }).ToList();

                    // Anonymous objects with the same property names and types compare by value,
                    // so Contains finds a history whose receipt id and line equal a selected
                    // detail's.
                    var tempHistorys = historys.Where(w => tempDetails.Contains(new { RECEIPT_ID = w.RECEIPT_ID, LINE_ID = w.RECEIPT_LINE_ID }) && w.RDH_UDF2 == grps.Key).ToList();

                    var tempReceiptIds = tempHistorys.Select(s => s.RECEIPT_ID);

                    var tempudfs = udfs.Where(w => tempReceiptIds.Contains(w.RECEIPT_ID));


                    var lots = tempHistorys.Select(s => s.LOT).Distinct().ToList();

                    var locs = _repo.GetByQuery<lot_attribute>(q => lots.Contains(q.LOT), true);
                    List<string> errReceiptIds = new List<string>();

                    foreach (var item in tempHistorys)
                    {
                        // First cannot fail here because tempHistorys was filtered to receipt and
                        // line pairs taken from dbRecevingDetails.
                        var detailData = dbRecevingDetails.First(f => f.RECEIPT_ID == item.RECEIPT_ID && f.LINE_ID == item.RECEIPT_LINE_ID);
                        // Finds the input row for this history by external receipt id and the
                        // detail's PO pair; the group guarantees such a row exists.
                        var mlData = datas.First(f => f.EXTERNAL_RECEIPT_ID == item.RDH_UDF2 && (f.PO_ID == detailData.PO_ID && f.PO_LINE_ID == detailData.PO_LINE_ID));

                        item.Extend(mlData, null, false, null, sysFields.ToArray());

                        #region 画框 

                        // Checked after Extend has applied the input row. A damaged item gets the
                        // mapped text in RDH_UDF3 and sync flag R, and its receipt is recorded for
                        // the warnings below.
                        if (item.SKU_PROPERTY == "DAMAGE")
                        {
                            item.RDH_UDF3 = mapStr;
                            item.IS_EDI_SYNC_FLG = "R";
                            errReceiptIds.Add(item.RECEIPT_ID);
                        }

                        #endregion



                        _repo.Update(item);

                        // First throws if no lot_attribute row was loaded for this LOT, which
                        // aborts and rolls back the whole call.
                        var loc = locs.First(f => f.LOT == item.LOT);

                        loc.Extend(mlData, null, false, null, lotAttrFileds.ToArray());
                        _repo.Update(loc);
                    }

                    // A receipt with several damaged lines is recorded once per line, so
                    // duplicates are removed before updating.
                    errReceiptIds = errReceiptIds.Distinct().ToList();

                    tempudfs.ForEach(f =>
                    {
                        if (errReceiptIds.Contains(f.RECEIPT_ID))
                        {
                            // This text tells users the receipt contains nonconforming product and
                            // should be checked.
                            f.R_UDF20 = "存在不合格产品，请检查";
                            _repo.Update(f);
                        }
                    });


                    orders.Where(w => errReceiptIds.Contains(w.RECEIPT_ID)).ForEach(f =>
                    {
                        // Only receipts already marked as synced (Y) are reset to N; other flag
                        // values are left alone.
                        if (f.IS_EDI_SYNC_FLG == "Y")
                        {
                            f.IS_EDI_SYNC_FLG = "N";
                            _repo.Update(f);
                        }
                    });
                }


                // The unit of work saves the tracked changes inside the open transaction, and the
                // database transaction is committed after that.
                _unitofWork.Commit(true);
                trans.Commit();
            }
            catch (Exception ex)
            {
                // A failure during rollback is only logged, so the original exception still
                // reaches the caller.
                try
                {
                    trans.Rollback();
                }
                catch (Exception e)
                {
                    LogEx.LogDebug(e.Message);
                }

                throw ex;
            }
            finally
            {
                // Runs on success and failure, releasing the transaction after commit or rollback.
                trans?.Dispose();
            }
        }


        /// <summary>
        /// 检测入参是否正确
        /// </summary>
        /// <param name="datas"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckQCReceivingDetail(List<MIVETROReveivingUpdateDTO> datas)
        {
            // The three checks run in order, so the first missing field found decides the message.
            // A PO line that is null or 0 counts as missing.
            if (datas.Any(a => string.IsNullOrEmpty(a.EXTERNAL_RECEIPT_ID)))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000184"));
            }

            if (datas.Any(a => string.IsNullOrEmpty(a.PO_ID)))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000185"));
            }

            if (datas.Any(a => a.PO_LINE_ID.GetValueOrDefault() == 0))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000186"));
            }
        }

    }
}
