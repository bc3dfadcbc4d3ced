/*
 * Runs a one-click quality check over a batch of QC detail rows, grouped by QC_ID. It locks every
 * affected QC id under the "OneKeyQc" lock and then works inside one read-committed transaction.
 * For each group it validates the QC, saves the details and refreshes the QC status. It then
 * checks inventory lots, builds and adjusts history rows and confirms them. For OK results it also
 * creates and confirms a move order. Any failure rolls the whole batch back and returns the error
 * text, so an empty return means every group went through.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Common.Request;
using SCM.WMS7.DTO.Common.Response;
using SCM.WMS7.DTO.CustomsDeclaration;
using SCM.WMS7.DTO.BRINEZO;
using SCM.WMS7.DTO.Interface;
using SCM.WMS7.DTO.Inventory;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.QcResult;
using SCM.WMS7.DTO.QcResult.Response;
using SCM.WMS7.DTO.Receipt.Response;
using SCM.WMS7.DTO.Return;
using SCM.WMS7.DTO.Return.Response;
using SCM.WMS7.DTO.TMS7;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inbound.Qc;
using SCM.WMS7.Service.QcSamples;
using SCM.WMS7.Service.Return;
using SCM.WMS7.Service.SOManagement;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class BRINEZOService : AppServiceBase
    {
        /// <summary>
        /// qcList is only used to find the receipt for OK move orders. qcResult drives both the
        /// saved result and the history override, and isConcession takes priority over qcResult
        /// when the history is rewritten.
        /// </summary>
        string CreateQcResultAndConfirm(List<qc> qcList, List<qc_detail> qcDetails, string qcType, string qcResult = "", string qcRemark = "", bool isConcession = false, string concessionReason = "")
        {
            InboundQcService inboundQcService = unity.Resolve<InboundQcService>();
            InboundFunction inboundFunction = unity.Resolve<InboundFunction>();
            string message = string.Empty;

            var itemLots = qcDetails.Select(c => c.QC_ID).Distinct().ToList();
            var qcs = repo.GetByIDs<qc>(x => x.QC_ID, itemLots, true);
            var itemQcDetails = qcDetails.GroupBy(c => c.QC_ID).ToList();

            // Each group key, a QC_ID, becomes one lock entry, so two calls touching the same QC
            // id cannot run this flow at the same time.
            var orderLocks = itemQcDetails.Select(x => new OrderDetailAction() { OrderId = x.Key }).ToList();
            using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("OneKeyQc", orderLocks))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(unity));
                quantumLockManager.SetExpireTime(600000);
                // The warehouse id and expiry must be set before Lock, because they shape the lock
                // that is taken here.
                quantumLockManager.Lock();

                using (var transaction = unitOfWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                { 
                    try
                    { 
                        // Groups are processed in order inside one transaction, so a failure in a
                        // later group also undoes groups already handled.
                        foreach (var itemDetail in itemQcDetails)
                        {
                            #region  检查
                            var check = inboundQcService.CheckQcInfo(itemDetail.Key);
                            if (check.IS_OK != "Y")
                            {
                                message = check.ERROR_MSG;
                                throw new BusinessException(message);
                            }
                            #endregion

                            // SaveQcInfo returns one result per row, and any row whose IS_OK is
                            // not "Y" aborts the batch with the first such row's message.
                            var result = inboundQcService.SaveQcInfo(itemDetail.ToList(), qcResult).Where(c => c.IS_OK != "Y").ToList();
                            if (result.Count > 0)
                            {
                                message = result.First().ERROR_MSG;
                                throw new BusinessException(message);
                            }

                            // The list holds one id, so the joined string passed to CheckQcInvLot
                            // is just that QC_ID.
                            List<string> orderDetailAction = new List<string> { itemDetail.Key };
                            // UpdateQcStatusNew reports errors as a non-empty string, so any
                            // returned text is turned into an exception.
                            message = inboundFunction.UpdateQcStatusNew(itemDetail.Key,         false, true);
                            if (!string.IsNullOrEmpty(message))
                            {
                                throw new BusinessException(message);
                            }
                            var checkresult = _inboundInfoService.CheckQcInvLot(unity, string.Join(',', orderDetailAction), null, null);

                            if (checkresult.Any(x => x.IS_OK == "N"))
                            {
                                message = checkresult.First(x => x.IS_OK == "N").ERROR_MSG;
                                throw new BusinessException(message);
                            }

                            // The history rows built here are what ConfirmQcResult confirms, which
                            // is why an empty list is treated as an error.
                            var qcDetailHisoties = inboundQcService.GetQcDetailHistory(itemDetail.ToList());

                            if (qcDetailHisoties.Count == 0)
                            {
                                message = "生成质检结果为空";
                                throw new BusinessException(message);
                            }
                            // For a concession, every history row is marked CF and stamped with
                            // the remark, the concession flag and the reason in DATA1. Otherwise,
                            // any result other than "OK" forces every row to NG, and an OK result
                            // leaves the rows as returned.
                            if (isConcession)
                            {
                                qcDetailHisoties.ForEach(c =>
                                {
                                    c.QC_RESULT = "CF";
                                    c.QC_REMARK = qcRemark;
                                    c.ISCONCESSION = "是";
                                    c.DATA1 = concessionReason;
                                });
                            }
                            else if (qcResult != "OK")
                            {
                                qcDetailHisoties.ForEach(c =>
                                {
                                    c.QC_RESULT = "NG";
                                });
                            }
                            var confirmResult = inboundQcService.ConfirmQcResult(qcDetailHisoties).Where(c => c.IS_OK != "Y").ToList();
                            if (confirmResult.Count > 0)
                            {
                                throw new BusinessException(confirmResult.First(x => x.IS_OK == "N").ERROR_MSG);
                            }

                            // The status is refreshed a second time so the QC reflects the
                            // confirmed results and not only the saved ones.
                            message = inboundFunction.UpdateQcStatusNew(itemDetail.Key, false, true);
                            if (!string.IsNullOrEmpty(message))
                            {
                                throw new BusinessException(message);
                            }

                            #region 创建移库单
                            // A move order is only created for an OK result, and only when the
                            // group's QC is present in qcList.
                            if(qcResult == "OK")
                            {
                                var _qc = qcList.FirstOrDefault(c => c.QC_ID == itemDetail.Key); //质检数据
                                if (_qc != null)
                                {
                                    var skuIds = itemDetail.Select(c => c.SKU_ID).Distinct().ToList();
                                    var exLots = itemDetail.Select(c => c.EXTERNAL_LOT).Distinct().ToList();
                                    // The query matches inventory with positive quantity from the
                                    // same receipt, one of the group's SKUs and external lots, and
                                    // a SKU_PROPERTY equal to the result, which is "OK" here. With
                                    // no match, no move order is created.
                                    var invs = repo.GetByQuery<vinventory>(c => c.INV_QTY > 0 && skuIds.Contains(c.SKU_ID) && c.SKU_PROPERTY == qcResult && exLots.Contains(c.EXTERNAL_LOT)
                                                                      && c.RECEIPT_ID == _qc.RECEIPT_ID);
                                    if (invs.Count != 0)
                                    {
                                        CreateAndOneClickConfirm(_qc, invs, qcType, qcResult, itemDetail.ToList());
                                    }
                                }
                            }
                            #endregion
                        }

                        // The commit happens only after every group has succeeded.
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // The exception is swallowed here, so callers learn of the failure
                            // only through the returned message.
                            message = ex.Message;
                            // The unit of work is reset before the rollback so its tracked
                            // entities are dropped along with the database changes. A failure
                            // during this cleanup is only logged.
                            unitOfWork.Reset();
                            transaction.Rollback();
                        }
                        catch (Exception subEx)
                        {
                            LogEx.LogDebug(subEx.Message);
                        }
                    }
                }
            }
            return message;
        }

    }
}
