/*
 * Receives, in one step, everything still outstanding on the receipt lines that match a search.
 * DetailReceivingNew filters the receipt detail view by the search DTO and keeps only lines that
 * are not fully received. It reloads those rows as receipt_detail, sets each row's quantity to its
 * outstanding amount, and has GenerateRDH turn them into history records. It then locks the lines
 * and runs the receiving processor inside a read-committed transaction, rolling back on any
 * failure.
 */
using AutoMapper;
using Autofac.Features.Indexed;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Applications;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extend;
using Quantum.FrameWorkCore.Helper;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Extend;
using Quantum.FrameWorkCore.WebUI.Http;
using Quantum.FrameWorkCore.WebUI.Http.Report;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.Interface;
using SCM.Contract.WMS7.Interface.Query;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.PDA;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.App;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Process;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor;

namespace SCM.WMS7.Service
{
    public partial class ReceiptService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IReceiptService
    {
		private void DetailReceivingNew(ReceivingDataDTO searchDto, ReceivingDataDTO toSaveDto, bool isStrSplitMatching)
        {
            var drsp = new SearchParameters();
            // Fills drsp with a filter built from the populated fields of searchDto;
            // isStrSplitMatching is passed through to control how string fields are matched.
            CommonMethod.GetSqlWhereByModel<ReceivingDataDTO, v_receipt_detail_list>(drsp, searchDto, isStrSplitMatching: isStrSplitMatching);

            var query2 =
                _repo.GetQueryableByQuery<v_receipt_detail_list>(w => true, false)
                    .Where(drsp.QueryModel);
            // A line is kept while received is below expected minus rejected: with expected 10,
            // rejected 2 and received 5 it stays (5 < 8), but with received 8 it is dropped.
            var recepitDetailList = query2.Where(w => w.RECEIVED_QTY < w.EXPECTED_QTY - w.REJECTED_QTY).AsNoTracking().ToList();
            if (recepitDetailList == null || !recepitDetailList.Any())
            {
                throw new BusinessException("ReceiptService_Check8".R());
            }
            var lienIds = recepitDetailList.Select(g => g.LINE_ID).Distinct().ToList();
            // Reloads the base rows for this receipt, limited to the line ids found above.
            var receipts =
                _repo.GetQueryableByQuery<receipt_detail>(x => searchDto.RECEIPT_ID == x.RECEIPT_ID && lienIds.Contains(x.LINE_ID), isNoTracking: true).ToList();
            // Only the reloaded lines of this receipt are locked, not the whole receipt.
            var lockActions = new List<OrderDetailAction>()
            {
                new OrderDetailAction()
                {
                    OrderId = searchDto.RECEIPT_ID,
                    LineIds = receipts.Select(x=>x.LINE_ID).ToList()
                }
            };

            receipts.ForEach(f =>
            {
                // RECEIVED_QTY now holds the quantity still to receive: 10 - 2 - 5 = 3 in the
                // example above. GenerateRDH reads this field as the amount for each line.
                f.RECEIVED_QTY = f.EXPECTED_QTY - f.REJECTED_QTY - f.RECEIVED_QTY;
            });

            // The history is built before the lock is taken. Only location and quantities come
            // from the caller.
            var rdh = GenerateRDH(receipts, loc: toSaveDto.LOC);
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving", lockActions))
            {
                // The lock is scoped to the current warehouse and held until the using block ends.
                lockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                lockManager.Lock();

                var trans = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);

                var r = _unity.Resolve<PutawayProcessor>();
                var r_rp = _unity.Resolve<ReceivingProcessor>();
                try
                {
                    // The processor commits on its own and is fed the history built earlier for
                    // this receipt.
                    r_rp.SetIsAutoCommit(true);
                    r_rp.SetProcessData(rdh);
                    r_rp.Exceute(searchDto.RECEIPT_ID);

                    // The unit of work is committed before the database transaction.
                    _unitofWork.Commit();
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // Errors raised during rollback are only logged, so the rethrow below surfaces
                    // the original exception.
                    try
                    {
                        _unitofWork.Reset();
                        trans.Rollback();
                    }
                    catch (Exception exception)
                    {
                        LogEx.LogDebug(exception.Message);
                    }
                    throw;
                }
                finally
                {
                    trans?.Dispose();
                }

            }
        }

        /// <summary>
        /// Asks the receiving processor for history records for each detail, using the detail's
        /// RECEIVED_QTY and the optional location, then concatenates them. An empty input gives an
        /// empty list.
        /// </summary>
        private List<ReceiptDetailHistoryEditDTO> GenerateRDH(List<receipt_detail> details, string loc = null)
        {
            var rdh = new List<ReceiptDetailHistoryEditDTO>();
            var rpro = _unity.Resolve<ReceivingProcessor>();
            foreach (var rdDetail in details)
            {
                rdh.AddRange(rpro.GenerateRDH(rdDetail, rdDetail.RECEIVED_QTY,locId: loc));
            }
            return rdh;
        }


    }
}
