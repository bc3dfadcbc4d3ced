/*
 * Cancels finished pre-QC checks and returns them to the New state, given a comma-separated list
 * of check IDs, and reports one SyncResult per outcome. A batch-level guard first inspects the
 * latest process row of the first check's receipt. Checks, their details and the receipt details
 * are then loaded once and changed in memory. Each check is tested in turn for a lock, its flow,
 * its status and the latest process step. If a check passes, its own transaction clears detail
 * history and quantities, resets receipt rows and the process row, commits, and logs the
 * operation.
 */
using Microsoft.Extensions.Options;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebApp.EFEx.DbUnit;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Receipt;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Quantum.Contract.Instance;
using Newtonsoft.Json;
using SCM.WMS7.Contract.Other;
using Quantum.FrameWorkCore.Common.Entity;
using Quantum.Framework;
using SCM.WMS7.Service.Sorting;
using SCM.WMS7.Validator;
using System.Xml.XPath;
using SCM.WMS7.DTO.Commands;
using SCM.WMS7.Service.Allocation;
using SCM.WMS7.Service.Inbound;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 入库作业服务类
    /// 提供包括收货、质检、上架、AutoReceipt 等流程的核心业务方法。
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        /// 取消质检操作，允许质检人员对指定质检 ID 的质检任务进行取消操作。
        /// 此方法会检查质检任务是否已完成，并根据任务状态进行相应的处理。
        /// </summary>
        /// <param name="qcIDS">需要取消质检的质检任务 ID 列表，多个 ID 用逗号分隔。</param>
        /// <returns>一个包含操作结果的列表，表示每个质检任务取消操作的成功或失败状态。</returns>
        /// <exception cref="Exception">当质检任务不存在时，抛出异常。</exception>
        public List<SyncResult> CancelQc(string qcIDS)
        {
            // The split does no trimming, so a space around an ID stays part of it and will not
            // match. Duplicate IDs collapse, because the queries below only use Contains.
            var qcidList = qcIDS.Split(',');
            List<SyncResult> result = new List<SyncResult>();

            // The repositories and the unit of work all come from this one container, and the loop
            // later resolves the process-list repository from it again.
            var cmd = UnityTool.GetUnityContainer();

            var qcRepository = cmd.Resolve<CrudRepository<qc>>();
            var qcdRepository = cmd.Resolve<CrudRepository<qc_detail>>();
            var receiptrepository = cmd.Resolve<CrudRepository<receipt>>();
            var rpRepository = cmd.Resolve<CrudRepository<receipt_process_list>>();
            var rdRepository = cmd.Resolve<CrudRepository<receipt_detail>>();
            var rdlRepository = cmd.Resolve<CrudRepository<receipt_detail_lot>>();
            var qc_detail_history_repository = cmd.Resolve<CrudRepository<qc_detail_history>>();
            var crudRepository = cmd.Resolve<CrudRepositoryBase>();
            var uow = cmd.Resolve<UnitOfWork<scmwmsContext>>();
            var comm = cmd.Resolve<InboundCommonMethod>();

            // 此处为了批量取消多个质检单而设，如果是批量取消多个质检单，则必须满足相同的入库单，才可以取消
            var firstQcId = qcidList.FirstOrDefault();
            // The first ID's receipt is checked here for the whole batch; each check's own receipt
            // is checked again in the loop below. An empty or unknown first ID makes firstQc
            // null and throws here, outside the per-check error handling.
            var firstQc = qcRepository.GetByID(qcidList.FirstOrDefault());
            var receiptModel = receiptrepository.GetByID(firstQc.RECEIPT_ID);

            // Rows are ordered by EXECUTE_E_DATE descending, so this picks the most recently
            // finished process step. A receipt with no process rows leaves list null, and the next
            // line then throws before any result is built.
            var list = rpRepository.GetQueryableByQuery(r => r.RECEIPT_ID == receiptModel.RECEIPT_ID).OrderByDescending(r => r.EXECUTE_E_DATE).FirstOrDefault();
            // The batch is blocked when the latest step is complete, its step code is above 160
            // and its description equals the localized QC-check text. In that case only one
            // failure entry is returned, keyed to the first ID.
            if (list.PROCESS_STATUS == ProcessStatus.Complete && list.EXECUTE_RPSTEP_SC > 160 && list.EXECUTE_RPSTEP_DESCR == C.R("质检检查"))
            {
                result.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = firstQcId,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("InboundInfoService_000021") + C.R(":质检检查已完成，不允许取消质检")
                });
                return result;
            }

            // Checks and their details are loaded once for every requested ID. Each iteration then
            // filters the details in memory by QC_ID.
            var qcs = qcRepository.GetByQuery(n => qcidList.Contains(n.QC_ID));
            var qcds = new List<qc_detail>();
            var qcdhs = new List<qc_detail_history>();
            qcds = qcdRepository.GetByQuery(n => qcidList.Contains(n.QC_ID));

            var receiptIds = qcs.Select(n => n.RECEIPT_ID).ToArray();
            // Receipt details are loaded for all receipts involved. When two checks share a
            // receipt, the second check resets the same rows again.
            var rds = rdRepository.GetByQuery(n => receiptIds.Contains(n.RECEIPT_ID));
            //已上锁的入库单，不可取消质检，会报错

            try
            {
                // The tests run in a fixed order: lock, flow, status, then process step. The first
                // test that fails adds an N entry with the check's ID and moves on to the next
                // check.
                foreach (var qc in qcs)
                {
                    var qcid = qc.QC_ID;
                    try
                    {
                        // CheckPrecQcLock reports a lock by throwing, and its message becomes the
                        // error text.
                        CheckPrecQcLock(qcid, cmd);
                    }
                    catch (Exception ex)
                    {
                        result.Add(new SyncResult
                        {
                            DATA_ID = qcid,
                            IS_OK = "N",
                            ERROR_MSG = ex.Message,
                        });
                        continue;
                    }
                    // Only checks in the PreQc flow can be cancelled here.
                    if (qc.QC_FLOW_SC != QcFlow.PreQc)
                    {
                        result.Add(new SyncResult
                        {
                            DATA_ID = qcid,
                            IS_OK = "N",
                            ERROR_MSG = C.R("InboundInfoService_000271"),
                        });
                        continue;
                    }
                    // A check that is still New has no result to undo, so it is rejected.
                    if (qc.QC_STATUS_SC == QcStatus.New)
                    {
                        result.Add(new SyncResult
                        {
                            DATA_ID = qcid,
                            IS_OK = "N",
                            ERROR_MSG = C.R("InboundInfoService_000272"),
                        });
                        continue;
                    }

                    var receiptid = qc.RECEIPT_ID;
                    var qcProcess = rpRepository.GetQueryableByQuery(r => r.RECEIPT_ID == receiptid).OrderByDescending(r => r.EXECUTE_E_DATE).FirstOrDefault();
                    // This repeats the batch guard for this check's own receipt, with a null check
                    // added.
                    if (qcProcess != null && qcProcess.PROCESS_STATUS == ProcessStatus.Complete && qcProcess.EXECUTE_RPSTEP_SC > 160 && qcProcess.EXECUTE_RPSTEP_DESCR == C.R("质检检查"))
                    {
                        result.Add(new SyncResult
                        {
                            DATA_ID = qcid,
                            IS_OK = "N",
                            ERROR_MSG = C.R("InboundInfoService_000021") + C.R(":质检检查已完成，不允许取消质检"),
                        });
                        continue;
                    }
                    // The query is deferred over the loaded list and is enumerated twice below,
                    // once for line IDs and once to reset the lines.
                    var qcdetails = qcds.Where(n => n.QC_ID == qcid);
                    // Each check gets its own ReadCommitted transaction, so a failure rolls back
                    // only that check.
                    using var trans = uow.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                    try
                    {
                        var lineids = qcdetails.Select(n => n.QC_LINE_ID).ToList();
                        qc_detail_history_repository.BatchDelete(n => n.QC_ID.Equals(qcid) && lineids.Contains(n.QC_LINE_ID));

                        foreach (var qcd in qcdetails)
                        {
                            var currqty = qcd.DAMAGE_QTY;
                            qcd.DAMAGE_QTY = 0;
                            qcd.GOOD_QTY = 0;
                            qcd.QCD_QTY = 0;
                            qcd.GOOD_SKIP_QTY = 0;
                            qcd.QCD_SKIP_QTY = 0;
                            // The QC quantity is restored to what is left after skipped units. For
                            // example, EXPECTED_QTY 10 with QC_SKIP_QTY 2 gives QC_QTY 8.
                            qcd.QC_QTY = qcd.EXPECTED_QTY - qcd.QC_SKIP_QTY;
                            qcd.QC_RESULT_SC = "";
                            qcd.QC_STATUS_SC = QcStatus.New;
                        }

                        // Every detail line of the receipt is reset, not just the lines on this
                        // check.
                        foreach (var rd in rds.Where(n => n.RECEIPT_ID.Equals(receiptid)))
                        {
                            rd.REJECTED_QTY = 0;
                            rd.DAMAGE_REASON_SC = "";
                        }
                        qc.QC_STATUS_SC = QcStatus.New;

                        var rps = cmd.Resolve<CrudRepository<receipt_process_list>>().GetByQuery(d => d.RECEIPT_ID == receiptid);
                        // Only the first process row for the receipt is reset. Because rp belongs
                        // to rps, the flow calculation below sees its New status.
                        var rp = rps.FirstOrDefault(x => x.RECEIPT_ID == receiptid);
                        if (rp != null)
                        {
                            rp.PROCESS_STATUS = ProcessStatus.New;
                            rp.EXECUTE_B_DATE = null;
                            rp.EXECUTE_E_DATE = null;
                        }

                        var rop = crudRepository.Get<receipt_process>(q => q.RECEIPT_ID == receiptid);
                        if (rop != null)
                        {
                            rop.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(receiptid, rop.RECEIPT_OPERATION_FLOW, rps, "IN", false);
                        }

                        // Tracked changes are saved through the unit of work before the database
                        // transaction commits, so both land together.
                        uow.Commit();
                        trans.Commit();
                        result.Add(new SyncResult
                        {
                            WH_ID = qc.WH_ID,
                            DATA_ID = qc.QC_ID,
                            IS_OK = "Y",
                            ERROR_MSG = "",
                        });

                        // The operation log is written only after the commit succeeds.
                        ReceiptOperationNew(qc.RECEIPT_ID, "InboundInfoService_000210", string.Empty, "InboundInfoService_000273", null);
                    }
                    catch (Exception ex)
                    {
                        // This failure entry carries no DATA_ID or WH_ID.
                        trans.Rollback();
                        result.Add(new SyncResult
                        {
                            IS_OK = "N",
                            ERROR_MSG = ex.Message
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // An error raised outside the per-check handling ends the loop, and results
                // gathered so far are still returned.
                result.Add(new SyncResult
                {
                    IS_OK = "N",
                    ERROR_MSG = ex.Message,
                });
            }

            // IDs with no matching check in the database add no entry, so the list can be shorter
            // than the input.
            return result;
        }
    }
}
