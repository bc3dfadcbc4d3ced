/*
 * Updates receiving detail history rows, their lot attributes and receipt-level records from two
 * kinds of edit input, each inside one database transaction. QCUpdateReceivingDetails2 validates
 * QC rows, finds history rows whose RDH_UDF2 matches an external receipt id, narrows them through
 * receipt details on PO_ID, copies fields from the matching input row and flags damaged lines on
 * the receipt_udf and receipt records. UpdateReceivingDatas copies fields onto history rows found
 * by GUID, flushes, then recomputes each affected receipt's EDI sync flag and writes receipt_udf
 * remarks, optionally also setting SKU_PROPERTY on edited lines and their lots. Both methods flush
 * through _unitofWork.Commit(true) before committing the transaction, and roll back and rethrow on
 * failure.
 */
using Autofac;
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.Aspx.Common;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Contract.ConvertValue;
using SCM.Contract.WebApi.DynamicWebApi;
using SCM.Contract.WebWork.EntityFactory;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Button;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.MIVETRO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : BaseService, IMLILYService
	{
        public void QCUpdateReceivingDetails2(List<MIVETROReveivingUpdateDTO> datas)
        {
            // Validation runs before any query, so a batch missing an external receipt id or PO id
            // fails without touching the database.
            CheckQCReceivingDetail2(datas);
            var externalReceiptIds = datas.Select(s => s.EXTERNAL_RECEIPT_ID).Distinct().ToList();
            // Selects history rows by RDH_UDF2 against the distinct external receipt ids from the
            // input.
            var receiptDetails = GetReceiptDetailHistorys(new QueryModel
            {
                Items = new List<ConditionItem>
                {
                    new ConditionItem
                    {
                        Field = "RDH_UDF2",
                        Method = QueryMethod.Contains,
                        Value = externalReceiptIds
                    }
                }
            }).ToList();

            // With no history rows there is nothing to update, so the call fails with the external
            // ids joined by commas.
            if (!receiptDetails.Any())
            {
                throw new Exception(string.Format(Quantum.FrameWorkCore.WebUI.C.R("未查询到自定义字段2为:{0},收货明细"), string.Join(",", externalReceiptIds.Distinct())));
            }
            var poIds = datas.Select(s => s.PO_ID).Distinct().ToList();
            var receiptids = receiptDetails.Select(r => r.RECEIPT_ID).Distinct().ToList();
            // Receipt details and receipt records are loaded for every receipt the history rows
            // belong to; the receipt records are used later to reset IS_EDI_SYNC_FLG.
            var ds = GetReceiptDetails(new QueryModel
            {
                Items = new List<ConditionItem>
                {
                    new ConditionItem
                    {
                        Field = "RECEIPT_ID",
                        Method = QueryMethod.Contains,
                        Value = receiptids
							}
                }
            }).ToList();
            var receiptUdfS = GetReceipts(new QueryModel
            {
                Items = new List<ConditionItem>
                {
                    new ConditionItem
                    {
                        Field = "RECEIPT_ID",
                        Method = QueryMethod.Contains,
                        Value = receiptids
                    }
                }
            }).ToList();
            // Keeps only detail lines on an input PO; for example, if a receipt has lines on PO A
            // and PO B and the input names only A, just the A lines remain.
            var receiptDetailData = ds.Where(s => poIds.Contains(s.PO_ID)).ToList();
            if (!receiptDetailData.Any())
            {
                throw new Exception(string.Format(Quantum.FrameWorkCore.WebUI.C.R("订单号为:{0},入库明细不存在!"), string.Join(",", receiptids)));
            }
            var receiptUdfs = _repo.GetByQuery<receipt_udf>(q => receiptids.Contains(q.RECEIPT_ID), true);
            if (!receiptUdfs.Any())
            {
                throw new Exception(string.Format(Quantum.FrameWorkCore.WebUI.C.R("订单号为:{0},入库订单不存在!"), string.Join(",", receiptids)));
            }

            // Each group holds one external receipt id, so its PO ids and RDH_UDF2 filter apply
            // only to the rows of that id.
            var groups = datas.GroupBy(g => g.EXTERNAL_RECEIPT_ID);
            // The transaction starts after all reads, so exceptions thrown above leave nothing to
            // roll back.
            var trans = _unitofWork.DataContext.Database.BeginTransaction();
            // Field names that Extend copies from the input row onto each history row.
            var lotFileds = lotAttrFileds;
            lotFileds.AddRange(recevingUdfFileds);
            var reasonContent = Quantum.FrameWorkCore.WebUI.C.R("CustomsDeclaration_000183");
            try
            {
                foreach (var grps in groups)
                {
                    var temppoIds = grps.Select(s => s.PO_ID).Distinct().ToList();
                    // Builds (RECEIPT_ID, RECEIPT_LINE_ID) pairs for this group's PO lines.
                    var tempDetails = receiptDetailData.Where(w => temppoIds.Contains(w.PO_ID)).Select(s => new
                    {
                        RECEIPT_ID = s.RECEIPT_ID,
                        RECEIPT_LINE_ID = s.LINE_ID
                    }).ToList();
                    var tempReceiptDetailHistorys = receiptDetails.Where(w => tempDetails.Contains(new { w.RECEIPT_ID, RECEIPT_LINE_ID = w.RECEIPT_LINE_ID }) && w.RDH_UDF2 == grps.Key).ToList();
                    var tempReceiptIds = tempReceiptDetailHistorys.Select(s => s.RECEIPT_ID);
                    var tempReceiptUdfS = receiptUdfs.Where(w => tempReceiptIds.Contains(w.RECEIPT_ID)).ToList();
                    var lots = tempReceiptDetailHistorys.Select(s => s.LOT).Distinct().ToList();
                    // Lot attributes are loaded once per group for all lots of its history rows.
                    var lotAttribute = _repo.GetByQuery<lot_attribute>(q => lots.Contains(q.LOT), true);
                    var errReceiptIds = new List<string>(); ;
                    foreach (var item in tempReceiptDetailHistorys)
                    {
                        // First always finds a detail here, because the history rows were filtered
                        // to pairs taken from receiptDetailData.
                        var detailData = receiptDetailData.First(f => f.RECEIPT_ID == item.RECEIPT_ID && f.LINE_ID == item.RECEIPT_LINE_ID);
                        // If several input rows share the same external id, PO and SKU, only the
                        // first one is used.
                        var queryModel = datas.FirstOrDefault(f => f.EXTERNAL_RECEIPT_ID == item.RDH_UDF2 && f.PO_ID == detailData.PO_ID && f.SKU_ID == item.SKU_ID);
                        item.Extend(queryModel, null, false, null, lotFileds.ToArray());
                        // Checked after Extend, so it sees any SKU_PROPERTY value that Extend
                        // copied onto the row.
                        if (item.SKU_PROPERTY == "DAMAGE")
                        {
                            item.RDH_UDF3 = reasonContent;
                            item.IS_EDI_SYNC_FLG = "R";
                            // The receipt id is collected so the receipt-level records can be
                            // marked after the loop.
                            errReceiptIds.Add(item.RECEIPT_ID);
                        }
                        _repo.Update(item);


                        // First throws if a lot has no attribute row; the catch below then rolls
                        // back the whole batch.
                        var lotAttr = lotAttribute.First(f => f.LOT == item.LOT);
                        lotAttr.Extend(queryModel, null, false, null, lotAttrFileds.ToArray());
                        _repo.Update(lotAttr);

                    }
                    // A receipt with several damaged lines is listed once.
                    errReceiptIds = errReceiptIds.Distinct().ToList();
                    // Only receipt_udf rows of this group with at least one damaged line get the
                    // R_UDF20 remark.
                    tempReceiptUdfS.ForEach(f =>
                    {
                        if (errReceiptIds.Contains(f.RECEIPT_ID))
                        {
                            f.R_UDF20 = "存在不合格产品，请检查";
                            _repo.Update(f);
                        }
                    });
                    // Receipt records with damaged lines that were marked Y are set back to N;
                    // records with any other flag are left alone.
                    receiptUdfS.Where(w => errReceiptIds.Contains(w.RECEIPT_ID)).ForEach(f =>
                    {
                        if (f.IS_EDI_SYNC_FLG == "Y")
                        {
                            f.IS_EDI_SYNC_FLG = "N";
                            _repo.Update(f);
                        }
                    });
                }
                _unitofWork.Commit(true);//必须尽快提交，不然会外键查不到
                trans.Commit();
            }
            catch (Exception ex)
            {
                // A failed rollback is only logged at debug level, so the original exception is
                // still the one rethrown.
                try
                {
                    trans.Rollback();
                }
                catch (Exception ex1)
                {
                    Quantum.FrameWorkCore.Log.LogEx.LogDebug(ex1.Message);
                }
                throw ex;
            }
            finally
            {
                // The transaction is disposed whether the commit succeeded or not.
                trans?.Dispose();
            }
		}

		/// <summary>
		/// Rejects the whole batch if any row lacks EXTERNAL_RECEIPT_ID or PO_ID; the external id
		/// is checked first, so its message wins when both are missing.
		/// </summary>
		private void CheckQCReceivingDetail2(List<MIVETROReveivingUpdateDTO> datas)
		{
			if (datas.Any(a => string.IsNullOrEmpty(a.EXTERNAL_RECEIPT_ID)))
			{
				throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("CustomsDeclaration_000184"));
            }
            if (datas.Any(a => string.IsNullOrEmpty(a.PO_ID)))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("CustomsDeclaration_000185"));
            }
		}

        /// <summary>
        /// Applies edited history fields by GUID, then updates receipt sync flags and receipt_udf
        /// remarks; isUpdateLotAttr also sets SKU_PROPERTY on the edited lines and their lots.
        /// </summary>
        public void UpdateReceivingDatas(List<ReceiptDetailHistoryEditDTO> datas, bool isUpdateLotAttr = false)
        {
            CheckReceivingDetail(datas);
            var guids = datas.Select(s => s.GUID).ToList();
            var receiptDetails = GetReceiptDetailHistorys(new QueryModel
            {
                Items = new List<ConditionItem>
                {
                    new ConditionItem
                    {
                        Field = "GUID",
                        Method = QueryMethod.Contains,
                        Value = guids
                    }
                }
            }).ToList();
            // Adds IS_EDI_SYNC_FLG to the copied fields so the input's flag reaches the history
            // row and drives the flag check on the receipt.
            var fileds = recevingUdfFileds;
            fileds.Add("IS_EDI_SYNC_FLG");
            // The confirmation and test numbers come from the first input row only and are written
            // to every affected receipt.
            var confirmNo = datas.FirstOrDefault().RDH_UDF10;
            var testNo = datas.FirstOrDefault().RDH_UDF1;
            using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    foreach (var item in datas)
                    {
                        // Input rows whose GUID matches no history row are skipped without error.
                        var receiptDetailExt = receiptDetails.FirstOrDefault(f => f.GUID == item.GUID);
                        if (receiptDetailExt != null)
                        {
                            // RDH_UDF10 is cleared before Extend, so it stays null unless Extend
                            // copies a value for it.
                            receiptDetailExt.RDH_UDF10 = null;
                            receiptDetailExt.Extend(item, null, false, null, fileds.ToArray());
                            _repo.Update(receiptDetailExt);
                        }
                    }
                    _unitofWork.Commit(true);//必须尽快提交，不然会外键查不到
                    var receiptids = receiptDetails.Select(s => s.RECEIPT_ID).Distinct().ToList();
                    // Reloads every history row of the affected receipts, not only the edited
                    // ones, so the sync rule below covers whole receipts.
                    var historys = GetReceiptDetailHistorys(new QueryModel
                    {
                        Items = new List<ConditionItem>
                        {
                            new ConditionItem
                            {
                                Field = "RECEIPT_ID",
                                Method = QueryMethod.Contains,
                                Value = receiptids
                            }
                        }
                    }).ToList();
                    var receiptUdfS = GetReceipts(new QueryModel
                    {
                        Items = new List<ConditionItem>
                        {
                            new ConditionItem
                            {
                                Field = "RECEIPT_ID",
                                Method = QueryMethod.Contains,
                                Value = receiptids
                            }
                        }
                    }).ToList();

                    var receiptUdfs = _repo.GetByQuery<receipt_udf>(s => receiptids.Contains(s.RECEIPT_ID), true);

                    foreach (var item in receiptUdfS)
                    {
                        var receiptDetailHistorysExt = historys.Where(w => w.RECEIPT_ID == item.RECEIPT_ID);
                        // All is true only when every line is Y: a receipt with lines Y, Y, N
                        // keeps its flag, and one with no rows counts as all Y.
                        if (receiptDetailHistorysExt.All(a => a.IS_EDI_SYNC_FLG == "Y"))
                        {
                            // The receipt flag becomes Y only for status ReceiptStatus.Received or
                            // 150; the record is updated either way.
                            if (item.RECEIPT_STATUS_SC == ReceiptStatus.Received || item.RECEIPT_STATUS_SC == 150)
                            {
                                item.IS_EDI_SYNC_FLG = "Y";
                            }
                        }
                        _repo.Update(item);

                        var receiptUdf = receiptUdfs.FirstOrDefault(w => w.RECEIPT_ID == item.RECEIPT_ID);
                        // The defect remark is taken from the first history row of the receipt.
                        var defectRemark = receiptDetailHistorysExt.FirstOrDefault().RDH_UDF1;
                        // A receipt without a receipt_udf row gets one inserted with the same
                        // values an existing row would receive.
                        if (receiptUdf == null)
                        {
                            receiptUdf = new receipt_udf();
                            receiptUdf.RECEIPT_ID = item.RECEIPT_ID;
                            receiptUdf.R_UDF20 = defectRemark;
                            // For example, confirmNo "" and testNo "T1" store "T1"; a non-empty
                            // confirmNo is always preferred.
                            receiptUdf.R_UDF10 = string.IsNullOrEmpty(confirmNo) ? testNo : confirmNo;
                            _repo.Insert(receiptUdf);
                        }
                        else
                        {
                            receiptUdf.R_UDF20 = defectRemark;
                            receiptUdf.R_UDF10 = string.IsNullOrEmpty(confirmNo) ? testNo : confirmNo;
                            _repo.Update(receiptUdf);
                        }
                        if (isUpdateLotAttr)
                        {
                            // Only edited rows (by GUID) of this receipt are changed, not its
                            // other lines.
                            var receiptDetailEditList = receiptDetailHistorysExt.Where(w => guids.Contains(w.GUID)).ToList();
                            var lots = receiptDetailEditList.Select(r => r.LOT).Distinct().ToList();
                            var lotAttributas = _repo.GetByQuery<lot_attribute>(l => lots.Contains(l.LOT), true);
                            foreach (var lotAttr in lotAttributas)
                            {
                                lotAttr.SKU_PROPERTY = "103";
                                lotAttr.UPDATED_DATE = DateTime.Now;
                                _repo.Update(lotAttr);
                            }
                            foreach (var detail in receiptDetailEditList)
                            {
                                detail.SKU_PROPERTY = "103";
                                detail.UPDATED_DATE = DateTime.Now;
                                _repo.Update(detail);
                            }
                        }
                    }
                    // A second flush writes the receipt, receipt_udf and lot changes before the
                    // transaction commits.
                    _unitofWork.Commit(true);
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        trans.Rollback();
                    }
                    catch (Exception ex1)
                    {
                        Quantum.FrameWorkCore.Log.LogEx.LogDebug(ex1.Message);
                    }
                    throw ex;
                }
            }
        }
    }
}
