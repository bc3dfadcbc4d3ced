/*
 * Builds the rows of a status bar for a single document, given a status category and a document
 * key. The rows come from that document's status or process-step records, read in SEQ_NO order.
 * Each known category has its own switch case, which picks the entity table, the column matched
 * against the key and the system code group that turns status codes into display labels. Every row
 * becomes a StrongStatusBarParaDTO holding a sort number, a label, the last update time and user,
 * and start and end times that may be empty. Any other category goes to a builder class found by
 * reflection from the category name. All reads go through a child container built from the
 * warehouse configuration, and each query is read into memory before that container is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;

using SCM.Common.Result;
using SCM.WMS7.DAO;
using SCM.WMS7.DTO.BaseInfo;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.WorkContext;
using Quantum.FrameWorkCore.EFEx;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.StatusBarBuilder;
using SCM.WMS7.DTO.EnumExt;
using SCM.WMS7.Model;
using Quantum.Framework;
using Quantum.Framework.DataAccess;
using SCM.WMS7.DTO.BaseInfo.Rule;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Tx;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service
{
    //公用接口
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {

        /// <summary>
        /// Returns an empty list when valString is null or empty, when the chosen table has no rows
        /// for the key, or when the default branch cannot find or create a builder. Otherwise a
        /// named case returns one entry per row found, in SEQ_NO order. whConfigDto only selects
        /// the container scope, and statusType only selects the branch.
        /// </summary>
        public List<StrongStatusBarParaDTO> GetStatusBarConvert(string statusType, string valString, WHConfigQueryDTO whConfigDto)
        {
            // The child container is created for whConfigDto, so the work context and
            // DbContextFactory resolved below belong to that configuration. Every query below is
            // read into memory with ToList inside this using block, and the default branch calls
            // Build inside it too, so no deferred query is left pending when the scope is
            // disposed.
            using (var scope = UnityTool.GetCreateChildContainer(whConfigDto))
            {
                // Relies on the scope's WorkContext implementing IWmsWorkContext. The as cast
                // leaves workContext null for any other type, and the Resolve call on the next
                // line would then throw a NullReferenceException.
                var workContext = scope.WorkContext as IWmsWorkContext;
                // This one factory is handed to every CrudRepository created in the cases below
                // and to the reflective builder's constructor, so all reads made by one call share
                // the same factory.
                var db = workContext.Resolve<DbContextFactory<scmwmsContext>>();

                // Each named case adds to this list in place. The default branch instead replaces
                // the list with whatever the builder returns. If nothing is added or replaced, the
                // empty list is what the caller gets.
                List<StrongStatusBarParaDTO> statusDto = new List<StrongStatusBarParaDTO>();

                // A C# switch on a string compares ordinally and is case-sensitive, so the
                // category must match a literal exactly, including its mix of upper-case and
                // camel-case forms. A null statusType matches no literal and goes to default.
                switch (statusType)
                {
                    // Receipt process steps. valString is a receipt ID, rows come from
                    // receipt_process_list, and labels come from the ExecuteRpStep code group.
                    case "RECEIPT_PROCESS_LIST":
                        {
                            // Inside a matched case, statusType already equals a non-empty
                            // literal, so this test in effect only checks valString. A null or
                            // empty key skips the query and leaves the list empty; the same holds
                            // for every case below.
                            if (!string.IsNullOrEmpty(statusType) && !string.IsNullOrEmpty(valString))
                            {

                                #region ReceiptProcessStatus 商品入庫作業
                                // Maps step codes, written as strings, to display labels. A code
                                // not found in this dictionary falls back to the
                                // EXECUTE_RPSTEP_DESCR text stored on the row itself.
                                Dictionary<string, string> _executeRpstepDic = CommonMethod.GetSysCodeDictonary("ExecuteRpStep", workContext);
                                CrudRepository<receipt_process_list> crudProcessStatus = new CrudRepository<receipt_process_list>(db);
                                var receiptID = valString;
                                // Steps whose EXECUTE_RPSTEP_SC equals the integer value of
                                // CommonStatus.Closed are filtered out in the query, so they never
                                // appear on the bar. The remaining steps for the receipt are
                                // sorted by SEQ_NO, and ToList runs the query while the scope is
                                // still open.
                                var receiptProcessStatusList = crudProcessStatus.GetByQuery(sv => sv.RECEIPT_ID.Equals(receiptID) && sv.EXECUTE_RPSTEP_SC != (int)CommonStatus.Closed).OrderBy(ob => ob.SEQ_NO).ToList();


                                // Produces exactly one bar entry per remaining step, so the bar's
                                // length equals the number of steps that passed the filter.
                                foreach (var item in receiptProcessStatusList)
                                {
                                    // Both strings start empty, and an empty string is what
                                    // reaches the DTO for any date the status switch below does
                                    // not fill.
                                    string processStartDate = string.Empty;
                                    string processEndDate = string.Empty;
                                    // Which dates appear is decided by PROCESS_STATUS, not by
                                    // whether the date columns hold values. Executing shows only
                                    // the start, Finish shows both start and end, and NotStart or
                                    // any other value shows neither.
                                    switch (item.PROCESS_STATUS)
                                    {
                                        //执行中
                                        case DTO.Enum.ProcessStatus.Executing:
                                            // GetValueOrDefault turns a missing begin date into
                                            // DateTime.MinValue, so an Executing step with no
                                            // EXECUTE_B_DATE shows a start in year 0001. In a .NET
                                            // custom format, "/" and ":" become the current
                                            // culture's date and time separators.
                                            processStartDate = item.EXECUTE_B_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                            break;
                                        //已結案
                                        case DTO.Enum.ProcessStatus.Finish:
                                            // A finished step shows both ends. Each nullable date
                                            // falls back to DateTime.MinValue independently, so
                                            // one missing column does not blank the other.
                                            processStartDate = item.EXECUTE_B_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                            processEndDate = item.EXECUTE_E_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                            break;
                                        //未开始
                                        case DTO.Enum.ProcessStatus.NotStart:
                                        // NotStart shares this label with default, so a step that
                                        // has not started, or has an unlisted status, keeps both
                                        // date strings empty even if date columns are filled.
                                        default:
                                            break;
                                    }

                                    // Field mapping used by every case. sort is SEQ_NO through
                                    // Convert.ToInt32. status is the dictionary label when the
                                    // code is known, otherwise the row's own description. For
                                    // example, code 30 looks up the key "30" and uses the
                                    // description only when that key is absent. date is
                                    // UPDATED_DATE's plain ToString with no format, so it does not
                                    // follow the fixed pattern of the start and end strings. by is
                                    // UPDATED_BY as stored.
                                    statusDto.Add(new StrongStatusBarParaDTO()
                                    {
                                        sort = Convert.ToInt32(item.SEQ_NO),
                                        status = (_executeRpstepDic.ContainsKey(item.EXECUTE_RPSTEP_SC.ToString())) ? _executeRpstepDic[item.EXECUTE_RPSTEP_SC.ToString()] : item.EXECUTE_RPSTEP_DESCR,
                                        date = item.UPDATED_DATE.ToString(),
                                        by = item.UPDATED_BY,
                                        showstartdate = processStartDate,
                                        showenddate = processEndDate
                                    });
                                }
                                #endregion
                            }
                            // Leaves the switch with the list filled; control then goes straight
                            // to the return after the switch.
                            break;
                        }
                    // Status history of an order in inv_otransfer_status. valString is matched
                    // against ORDER_ID, and labels come from the OTransferStatus code group.
                    case "INV_OTRANSFER_STATUS":
                        {
                            if (!string.IsNullOrEmpty(statusType) && !string.IsNullOrEmpty(valString))
                            {
                                #region OTransferStatus
                                // The keys are status codes written as strings, and they are
                                // compared with each row's STATUS.ToString() below.
                                Dictionary<string, string> _statusDic_Dismutation = CommonMethod.GetSysCodeDictonary("OTransferStatus", workContext);
                                CrudRepository<inv_otransfer_status> crudStatus_Dismutation = new CrudRepository<inv_otransfer_status>(db);
                                var id_Dismutation = valString;
                                // Unlike the receipt step case, no status is excluded here. Every
                                // row with this ORDER_ID is returned, in SEQ_NO order.
                                var disassemblyStatusList_Dismutation = crudStatus_Dismutation.GetByQuery(sv => sv.ORDER_ID.Equals(id_Dismutation)).OrderBy(ob => ob.SEQ_NO).ToList();

                                // Each status row becomes one bar entry, in the SEQ_NO order set
                                // by the query.
                                foreach (inv_otransfer_status item in disassemblyStatusList_Dismutation)
                                {
                                    string startDate = string.Empty;
                                    string endDate = string.Empty;
                                    // From here on, dates are shown whenever the column holds a
                                    // value, whatever the status code is. A row with only
                                    // EXECUTE_B_DATE gets a start and an empty end, and a row with
                                    // neither gets two empty strings. Most of the cases below use
                                    // this null-check pattern; only the process-list cases use the
                                    // PROCESS_STATUS switch.
                                    if (item.EXECUTE_B_DATE != null)
                                    {
                                        // The null check above means GetValueOrDefault always has
                                        // a real value here, so no year-0001 date can appear from
                                        // this branch.
                                        startDate = item.EXECUTE_B_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }
                                    if (item.EXECUTE_E_DATE != null)
                                    {
                                        endDate = item.EXECUTE_E_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }

                                    // status uses the OTransferStatus label for STATUS.ToString()
                                    // and falls back to the row's STATUS_NAME when the code is not
                                    // in the group.
                                    statusDto.Add(new StrongStatusBarParaDTO()
                                    {
                                        sort = Convert.ToInt32(item.SEQ_NO),
                                        status = (_statusDic_Dismutation.ContainsKey(item.STATUS.ToString())) ? _statusDic_Dismutation[item.STATUS.ToString()] : item.STATUS_NAME,
                                        date = item.UPDATED_DATE.ToString(),
                                        by = item.UPDATED_BY,
                                        showstartdate = startDate,
                                        showenddate = endDate
                                    });
                                }
                                #endregion

                            }
                            // Ends the order-status case; the list now holds one entry per row
                            // that was found.
                            break;
                        }
                    // Quality control. valString is a qc ID, not a receipt ID. The case loads the
                    // qc row first and then shows the process steps of the receipt it points to,
                    // so the bar matches the RECEIPT_PROCESS_LIST bar for that receipt.
                    case "QC_PROCESS_STATUS":
                        {
                            if (!string.IsNullOrEmpty(statusType) && !string.IsNullOrEmpty(valString))
                            {

                                #region QCProcessStatus 品質管制作業
                                // Uses the same ExecuteRpStep group as the receipt case, so the
                                // step labels match the receipt's own bar.
                                Dictionary<string, string> _executeRpstepDic_QC = CommonMethod.GetSysCodeDictonary("ExecuteRpStep", workContext);
                                // Two repositories are needed: one reads the qc header by its ID,
                                // the other reads the receipt's process steps.
                                CrudRepository<qc> qcCrud = new CrudRepository<qc>(db);
                                CrudRepository<receipt_process_list> receiptCrud = new CrudRepository<receipt_process_list>(db);
                                // The next line reads qcinfo.RECEIPT_ID, so this case depends on
                                // GetByID finding a qc row for valString.
                                var qcinfo = qcCrud.GetByID(valString);
                                // Same rule as the receipt case: steps whose code equals
                                // CommonStatus.Closed are left out, and the rest are sorted by
                                // SEQ_NO.
                                var qcProcessStatusList_QC = receiptCrud.GetByQuery(sv => sv.RECEIPT_ID.Equals(qcinfo.RECEIPT_ID) && sv.EXECUTE_RPSTEP_SC != (int)CommonStatus.Closed).OrderBy(ob => ob.SEQ_NO).ToList();


                                // The loop body repeats the receipt-step mapping, so a change to
                                // one of them is not carried over to the other.
                                foreach (var item in qcProcessStatusList_QC)
                                {
                                    string processStartDate = string.Empty;
                                    string processEndDate = string.Empty;
                                    // Dates follow PROCESS_STATUS, as in the receipt case:
                                    // Executing gives the start only, Finish gives both, and
                                    // anything else gives none.
                                    switch (item.PROCESS_STATUS)
                                    {
                                        //执行中
                                        case DTO.Enum.ProcessStatus.Executing:
                                            // A null begin date becomes DateTime.MinValue here,
                                            // because GetValueOrDefault runs without a null check
                                            // in this switch.
                                            processStartDate = item.EXECUTE_B_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                            break;
                                        //已結案
                                        case DTO.Enum.ProcessStatus.Finish:
                                            // Both ends are formatted with the same
                                            // culture-dependent separators as the other start and
                                            // end strings.
                                            processStartDate = item.EXECUTE_B_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                            processEndDate = item.EXECUTE_E_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                            break;
                                        //未开始
                                        case DTO.Enum.ProcessStatus.NotStart:
                                        // Not started and unknown statuses leave both strings
                                        // empty.
                                        default:
                                            break;
                                    }

                                    // Labels come from EXECUTE_RPSTEP_SC, falling back to
                                    // EXECUTE_RPSTEP_DESCR, exactly as for the receipt.
                                    statusDto.Add(new StrongStatusBarParaDTO()
                                    {
                                        sort = Convert.ToInt32(item.SEQ_NO),
                                        status = (_executeRpstepDic_QC.ContainsKey(item.EXECUTE_RPSTEP_SC.ToString())) ? _executeRpstepDic_QC[item.EXECUTE_RPSTEP_SC.ToString()] : item.EXECUTE_RPSTEP_DESCR,
                                        date = item.UPDATED_DATE.ToString(),
                                        by = item.UPDATED_BY,
                                        showstartdate = processStartDate,
                                        showenddate = processEndDate
                                    });
                                }
                                #endregion
                            }
                            break;
                        }
                    // Status history in disassembly_status, matched on ORDER_ID, with labels from
                    // the DisassemblyStatus code group.
                    case "DisassemblyStatus":
                        {
                            if (!string.IsNullOrEmpty(statusType) && !string.IsNullOrEmpty(valString))
                            {
                                #region DisassemblyStatus 拆卸单状态
                                // This dictionary is built once per call, before the loop, so
                                // every row of the order is labelled from the same snapshot of the
                                // code group.
                                Dictionary<string, string> _statusDic_Dismutation_2 = CommonMethod.GetSysCodeDictonary("DisassemblyStatus", workContext);
                                CrudRepository<disassembly_status> crudStatus_Dismutation_2 = new CrudRepository<disassembly_status>(db);
                                var id_Dismutation_2 = valString;
                                // The query keeps every status of the order, including closed
                                // ones, and ToList reads them all into memory.
                                var disassemblyStatusList_Dismutation_2 = crudStatus_Dismutation_2.GetByQuery(sv => sv.ORDER_ID.Equals(id_Dismutation_2)).OrderBy(ob => ob.SEQ_NO).ToList();

                                foreach (disassembly_status item in disassemblyStatusList_Dismutation_2)
                                {
                                    string startDate = string.Empty;
                                    string endDate = string.Empty;
                                    // A start date appears only when EXECUTE_B_DATE holds a value;
                                    // otherwise showstartdate stays empty.
                                    if (item.EXECUTE_B_DATE != null)
                                    {
                                        startDate = item.EXECUTE_B_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }
                                    // The end date is checked on its own, so a row can show an end
                                    // date with an empty start when only EXECUTE_E_DATE is set.
                                    if (item.EXECUTE_E_DATE != null)
                                    {
                                        endDate = item.EXECUTE_E_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }

                                    // status uses the DisassemblyStatus label for the code and
                                    // falls back to STATUS_NAME.
                                    statusDto.Add(new StrongStatusBarParaDTO()
                                    {
                                        sort = Convert.ToInt32(item.SEQ_NO),
                                        status = (_statusDic_Dismutation_2.ContainsKey(item.STATUS.ToString())) ? _statusDic_Dismutation_2[item.STATUS.ToString()] : item.STATUS_NAME,
                                        date = item.UPDATED_DATE.ToString(),
                                        by = item.UPDATED_BY,
                                        showstartdate = startDate,
                                        showenddate = endDate
                                    });
                                }
                                #endregion

                            }
                            // Ends the disassembly case.
                            break;
                        }
                    // Stock move orders. The case name INV_MOVE_STATUS reads the inv_move_status
                    // table but takes its labels from the MoveStatus code group, so the case name
                    // and the group name differ.
                    case "INV_MOVE_STATUS":
                        {
                            if (!string.IsNullOrEmpty(statusType) && !string.IsNullOrEmpty(valString))
                            {
                                #region InvMoveStatus 库存移位单状态
                                // A status missing from MoveStatus is not an error; the row's
                                // STATUS_NAME is shown instead.
                                Dictionary<string, string> _statusDic_Movement = CommonMethod.GetSysCodeDictonary("MoveStatus", workContext);
                                CrudRepository<inv_move_status> crudStatus_Movement = new CrudRepository<inv_move_status>(db);
                                var id_Movement = valString;
                                // Every status row whose ORDER_ID equals valString is read, in
                                // SEQ_NO order.
                                var invMoveStatusList_Movement = crudStatus_Movement.GetByQuery(sv => sv.ORDER_ID.Equals(id_Movement)).OrderBy(ob => ob.SEQ_NO).ToList();

                                foreach (inv_move_status item in invMoveStatusList_Movement)
                                {
                                    string startDate = string.Empty;
                                    string endDate = string.Empty;
                                    // The start and end dates are filled independently from their
                                    // own nullable columns, as in the other order-status cases.
                                    if (item.EXECUTE_B_DATE != null)
                                    {
                                        startDate = item.EXECUTE_B_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }
                                    if (item.EXECUTE_E_DATE != null)
                                    {
                                        endDate = item.EXECUTE_E_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }

                                    // Same DTO mapping as the other order-status cases; only the
                                    // code dictionary differs.
                                    statusDto.Add(new StrongStatusBarParaDTO()
                                    {
                                        sort = Convert.ToInt32(item.SEQ_NO),
                                        status = (_statusDic_Movement.ContainsKey(item.STATUS.ToString())) ? _statusDic_Movement[item.STATUS.ToString()] : item.STATUS_NAME,
                                        date = item.UPDATED_DATE.ToString(),
                                        by = item.UPDATED_BY,
                                        showstartdate = startDate,
                                        showenddate = endDate
                                    });
                                }
                                #endregion

                            }
                            // Ends the stock move case.
                            break;
                        }
                    // Hand-label orders. Rows come from handlabel_order_status, matched on
                    // ORDER_ID, and labels from the HandLabelStatus group.
                    case "HandLabelStatus":
                        {
                            if (!string.IsNullOrEmpty(statusType) && !string.IsNullOrEmpty(valString))
                            {
                                #region HandLabelStatus
                                Dictionary<string, string> _statusDic_HandLabel = CommonMethod.GetSysCodeDictonary("HandLabelStatus", workContext);
                                CrudRepository<handlabel_order_status> crudStatus_HandLabel = new CrudRepository<handlabel_order_status>(db);
                                var id_HandLabel = valString;
                                // ORDER_ID must equal valString exactly as Equals compares it once
                                // the repository runs the query. No trimming or case folding is
                                // done in this code.
                                var HandLabelStatusList_HandLabel = crudStatus_HandLabel.GetByQuery(sv => sv.ORDER_ID.Equals(id_HandLabel)).OrderBy(ob => ob.SEQ_NO).ToList();

                                foreach (handlabel_order_status item in HandLabelStatusList_HandLabel)
                                {
                                    string startDate = string.Empty;
                                    string endDate = string.Empty;
                                    // A missing begin date leaves the start empty instead of
                                    // showing a year-0001 value.
                                    if (item.EXECUTE_B_DATE != null)
                                    {
                                        startDate = item.EXECUTE_B_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }
                                    if (item.EXECUTE_E_DATE != null)
                                    {
                                        endDate = item.EXECUTE_E_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }

                                    // One entry per hand-label status row; sort keeps the stored
                                    // SEQ_NO value, so gaps in the numbering carry through to the
                                    // bar.
                                    statusDto.Add(new StrongStatusBarParaDTO()
                                    {
                                        sort = Convert.ToInt32(item.SEQ_NO),
                                        status = (_statusDic_HandLabel.ContainsKey(item.STATUS.ToString())) ? _statusDic_HandLabel[item.STATUS.ToString()] : item.STATUS_NAME,
                                        date = item.UPDATED_DATE.ToString(),
                                        by = item.UPDATED_BY,
                                        showstartdate = startDate,
                                        showenddate = endDate
                                    });
                                }
                                #endregion

                            }
                            // Ends the hand-label case.
                            break;
                        }
                    // Tally work. Rows come from tally_work_status, matched on ORDER_ID, with
                    // labels from the TallyWorkStatus group.
                    case "TallyWorkStatus":
                        {
                            if (!string.IsNullOrEmpty(statusType) && !string.IsNullOrEmpty(valString))
                            {
                                #region TallyWorkStatus 理貨工作狀態檔
                                Dictionary<string, string> _statusDic_TallyWork = CommonMethod.GetSysCodeDictonary("TallyWorkStatus", workContext);
                                CrudRepository<tally_work_status> crudStatus_TallyWork = new CrudRepository<tally_work_status>(db);
                                var id_TallyWork = valString;
                                // Rows are read in ascending SEQ_NO, so the bar lists statuses in
                                // their stored sequence, not by update time.
                                var tallyWorkStatusList_TallyWork = crudStatus_TallyWork.GetByQuery(sv => sv.ORDER_ID.Equals(id_TallyWork)).OrderBy(ob => ob.SEQ_NO).ToList();

                                foreach (tally_work_status item in tallyWorkStatusList_TallyWork)
                                {
                                    string startDate = string.Empty;
                                    string endDate = string.Empty;
                                    // Dates are shown according to the nullable columns, not
                                    // according to the status code.
                                    if (item.EXECUTE_B_DATE != null)
                                    {
                                        startDate = item.EXECUTE_B_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }
                                    if (item.EXECUTE_E_DATE != null)
                                    {
                                        endDate = item.EXECUTE_E_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }

                                    // The label falls back to STATUS_NAME when the TallyWorkStatus
                                    // group has no entry for the code.
                                    statusDto.Add(new StrongStatusBarParaDTO()
                                    {
                                        sort = Convert.ToInt32(item.SEQ_NO),
                                        status = (_statusDic_TallyWork.ContainsKey(item.STATUS.ToString())) ? _statusDic_TallyWork[item.STATUS.ToString()] : item.STATUS_NAME,
                                        date = item.UPDATED_DATE.ToString(),
                                        by = item.UPDATED_BY,
                                        showstartdate = startDate,
                                        showenddate = endDate
                                    });
                                }
                                #endregion

                            }
                            // Ends the tally work case.
                            break;
                        }
                    // Stock adjustment orders. Rows come from inv_adj_status, matched on ORDER_ID,
                    // with labels from the AdjStatus group.
                    case "INV_ADJ_STATUS":
                        {
                            if (!string.IsNullOrEmpty(statusType) && !string.IsNullOrEmpty(valString))
                            {
                                #region InvAdjStatus 库存调整单状态
                                Dictionary<string, string> _statusDic_Adjustment = CommonMethod.GetSysCodeDictonary("AdjStatus", workContext);
                                CrudRepository<inv_adj_status> crudStatus_Adjustment = new CrudRepository<inv_adj_status>(db);
                                var id_Adjustment = valString;
                                // The list named invMoveStatusList_Adjustment holds inv_adj_status
                                // rows, not move rows, as its type in the foreach below shows.
                                var invMoveStatusList_Adjustment = crudStatus_Adjustment.GetByQuery(sv => sv.ORDER_ID.Equals(id_Adjustment)).OrderBy(ob => ob.SEQ_NO).ToList();

                                foreach (inv_adj_status item in invMoveStatusList_Adjustment)
                                {
                                    string startDate = string.Empty;
                                    string endDate = string.Empty;
                                    // Each date string stays empty unless its column holds a
                                    // value.
                                    if (item.EXECUTE_B_DATE != null)
                                    {
                                        startDate = item.EXECUTE_B_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }
                                    if (item.EXECUTE_E_DATE != null)
                                    {
                                        endDate = item.EXECUTE_E_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }

                                    // status uses the AdjStatus label for STATUS.ToString(), or
                                    // STATUS_NAME when the code is not in the group.
                                    statusDto.Add(new StrongStatusBarParaDTO()
                                    {
                                        sort = Convert.ToInt32(item.SEQ_NO),
                                        status = (_statusDic_Adjustment.ContainsKey(item.STATUS.ToString())) ? _statusDic_Adjustment[item.STATUS.ToString()] : item.STATUS_NAME,
                                        date = item.UPDATED_DATE.ToString(),
                                        by = item.UPDATED_BY,
                                        showstartdate = startDate,
                                        showenddate = endDate
                                    });
                                }
                                #endregion
                            }
                            // Ends the stock adjustment case.
                            break;
                        }
                    // Assembly orders. Rows come from assembly_status, matched on ORDER_ID, with
                    // labels from the AssemblyStatus group.
                    case "AssemblyStatus":
                        {
                            if (!string.IsNullOrEmpty(statusType) && !string.IsNullOrEmpty(valString))
                            {
                                #region AssemblyStatus 组装单状态
                                Dictionary<string, string> _statusDic_Assembly = CommonMethod.GetSysCodeDictonary("AssemblyStatus", workContext);
                                CrudRepository<assembly_status> crudStatus_Assembly = new CrudRepository<assembly_status>(db);
                                var id_Assembly = valString;
                                // Every status of the assembly order is returned in SEQ_NO order,
                                // with no status filtered out.
                                var assemblyStatusList_Assembly = crudStatus_Assembly.GetByQuery(sv => sv.ORDER_ID.Equals(id_Assembly)).OrderBy(ob => ob.SEQ_NO).ToList();

                                foreach (assembly_status item in assemblyStatusList_Assembly)
                                {
                                    string startDate = string.Empty;
                                    string endDate = string.Empty;
                                    // Start and end are formatted with the same yyyy/MM/dd
                                    // HH:mm:ss pattern as every other case.
                                    if (item.EXECUTE_B_DATE != null)
                                    {
                                        startDate = item.EXECUTE_B_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }
                                    if (item.EXECUTE_E_DATE != null)
                                    {
                                        endDate = item.EXECUTE_E_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }

                                    // Same mapping as the other order-status cases, labelled from
                                    // AssemblyStatus.
                                    statusDto.Add(new StrongStatusBarParaDTO()
                                    {
                                        sort = Convert.ToInt32(item.SEQ_NO),
                                        status = (_statusDic_Assembly.ContainsKey(item.STATUS.ToString())) ? _statusDic_Assembly[item.STATUS.ToString()] : item.STATUS_NAME,
                                        date = item.UPDATED_DATE.ToString(),
                                        by = item.UPDATED_BY,
                                        showstartdate = startDate,
                                        showenddate = endDate
                                    });
                                }
                                #endregion

                            }
                            // Ends the assembly case.
                            break;
                        }
                    // Abnormal work orders. Unlike most order-status cases, the key column here is
                    // ABNORMAL_WORK_ORDER_ID, not ORDER_ID. Labels come from the AbnormalStatus
                    // group.
                    case "AbnormalStatus":
                        {
                            if (!string.IsNullOrEmpty(statusType) && !string.IsNullOrEmpty(valString))
                            {
                                #region AbnormalStatus 异常工单状态档
                                Dictionary<string, string> _statusDic_Abnormal = CommonMethod.GetSysCodeDictonary("AbnormalStatus", workContext);
                                CrudRepository<abnormal_work_order_status> crudStatus_Abnormal = new CrudRepository<abnormal_work_order_status>(db);
                                var id_Abnormal = valString;
                                // valString is matched against ABNORMAL_WORK_ORDER_ID, so the
                                // caller must pass that ID and not some other order number.
                                var abnormalStatusList_Abnormal = crudStatus_Abnormal.GetByQuery(sv => sv.ABNORMAL_WORK_ORDER_ID.Equals(id_Abnormal)).OrderBy(ob => ob.SEQ_NO).ToList();

                                foreach (abnormal_work_order_status item in abnormalStatusList_Abnormal)
                                {
                                    string startDate = string.Empty;
                                    string endDate = string.Empty;
                                    // Dates depend only on whether the columns hold values.
                                    if (item.EXECUTE_B_DATE != null)
                                    {
                                        startDate = item.EXECUTE_B_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }
                                    if (item.EXECUTE_E_DATE != null)
                                    {
                                        endDate = item.EXECUTE_E_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }

                                    // status falls back to STATUS_NAME for codes missing from
                                    // AbnormalStatus.
                                    statusDto.Add(new StrongStatusBarParaDTO()
                                    {
                                        sort = Convert.ToInt32(item.SEQ_NO),
                                        status = (_statusDic_Abnormal.ContainsKey(item.STATUS.ToString())) ? _statusDic_Abnormal[item.STATUS.ToString()] : item.STATUS_NAME,
                                        date = item.UPDATED_DATE.ToString(),
                                        by = item.UPDATED_BY,
                                        showstartdate = startDate,
                                        showenddate = endDate
                                    });
                                }
                                #endregion

                            }
                            // Ends the abnormal work order case.
                            break;
                        }
                    // Handover orders. Rows come from handover_order_status, matched on ORDER_ID,
                    // with labels from the HandoverStatus group.
                    case "HandoverStatus":
                        {
                            if (!string.IsNullOrEmpty(statusType) && !string.IsNullOrEmpty(valString))
                            {
                                #region HandoverStatus 交接单状态
                                Dictionary<string, string> _statusDic_Handover = CommonMethod.GetSysCodeDictonary("HandoverStatus", workContext);
                                CrudRepository<handover_order_status> crudStatus_Handover = new CrudRepository<handover_order_status>(db);
                                var id_Handover = valString;
                                // All statuses for the handover order are read in SEQ_NO order.
                                var handoverStatusList_Handover = crudStatus_Handover.GetByQuery(sv => sv.ORDER_ID.Equals(id_Handover)).OrderBy(ob => ob.SEQ_NO).ToList();

                                foreach (handover_order_status item in handoverStatusList_Handover)
                                {
                                    string startDate = string.Empty;
                                    string endDate = string.Empty;
                                    // A row with neither date set still produces a bar entry, just
                                    // with both date strings empty.
                                    if (item.EXECUTE_B_DATE != null)
                                    {
                                        startDate = item.EXECUTE_B_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }
                                    if (item.EXECUTE_E_DATE != null)
                                    {
                                        endDate = item.EXECUTE_E_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }

                                    // Same mapping, labelled from HandoverStatus.
                                    statusDto.Add(new StrongStatusBarParaDTO()
                                    {
                                        sort = Convert.ToInt32(item.SEQ_NO),
                                        status = (_statusDic_Handover.ContainsKey(item.STATUS.ToString())) ? _statusDic_Handover[item.STATUS.ToString()] : item.STATUS_NAME,
                                        date = item.UPDATED_DATE.ToString(),
                                        by = item.UPDATED_BY,
                                        showstartdate = startDate,
                                        showenddate = endDate
                                    });
                                }
                                #endregion

                            }
                            // Ends the handover case.
                            break;
                        }
                    // Stock count plans. Rows come from inv_count_status, matched on ORDER_ID,
                    // with labels from the InvCountStatus group.
                    case "INV_COUNT_STATUS":
                        {
                            if (!string.IsNullOrEmpty(statusType) && !string.IsNullOrEmpty(valString))
                            {
                                #region InvCountStatus 盘点计划单状态
                                Dictionary<string, string> _statusDic_InvCount = CommonMethod.GetSysCodeDictonary("InvCountStatus", workContext);
                                CrudRepository<inv_count_status> crudStatus_InvCount = new CrudRepository<inv_count_status>(db);
                                var id_InvCount = valString;
                                // The query returns every count-plan status for the key, oldest
                                // sequence first.
                                var invCountStatusList_InvCount = crudStatus_InvCount.GetByQuery(sv => sv.ORDER_ID.Equals(id_InvCount)).OrderBy(ob => ob.SEQ_NO).ToList();

                                foreach (inv_count_status item in invCountStatusList_InvCount)
                                {
                                    string startDate = string.Empty;
                                    string endDate = string.Empty;
                                    // Dates are shown only when set, as in the other order-status
                                    // cases.
                                    if (item.EXECUTE_B_DATE != null)
                                    {
                                        startDate = item.EXECUTE_B_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }
                                    if (item.EXECUTE_E_DATE != null)
                                    {
                                        endDate = item.EXECUTE_E_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }

                                    // status uses the InvCountStatus label for the code, otherwise
                                    // STATUS_NAME.
                                    statusDto.Add(new StrongStatusBarParaDTO()
                                    {
                                        sort = Convert.ToInt32(item.SEQ_NO),
                                        status = (_statusDic_InvCount.ContainsKey(item.STATUS.ToString())) ? _statusDic_InvCount[item.STATUS.ToString()] : item.STATUS_NAME,
                                        date = item.UPDATED_DATE.ToString(),
                                        by = item.UPDATED_BY,
                                        showstartdate = startDate,
                                        showenddate = endDate
                                    });
                                }
                                #endregion

                            }
                            // Ends the stock count case.
                            break;
                        }
                    // Rearrangement orders. Rows come from inv_arrange_status, matched on
                    // ORDER_ID, with labels from the InvArrangeStatus group.
                    case "InvArrangeStatus":
                        {
                            if (!string.IsNullOrEmpty(statusType) && !string.IsNullOrEmpty(valString))
                            {
                                #region InvArrangeStatus 重排作业单作业单
                                Dictionary<string, string> _statusDic_InvArrange = CommonMethod.GetSysCodeDictonary("InvArrangeStatus", workContext);
                                CrudRepository<inv_arrange_status> crudStatus_InvArrange = new CrudRepository<inv_arrange_status>(db);
                                var id_InvArrange = valString;
                                // Every rearrangement status row for valString, in SEQ_NO order.
                                var invArrangeStatusList_InvArrange = crudStatus_InvArrange.GetByQuery(sv => sv.ORDER_ID.Equals(id_InvArrange)).OrderBy(ob => ob.SEQ_NO).ToList();

                                foreach (inv_arrange_status item in invArrangeStatusList_InvArrange)
                                {
                                    string startDate = string.Empty;
                                    string endDate = string.Empty;
                                    // Start and end come straight from the two nullable columns,
                                    // independently of each other.
                                    if (item.EXECUTE_B_DATE != null)
                                    {
                                        startDate = item.EXECUTE_B_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }
                                    if (item.EXECUTE_E_DATE != null)
                                    {
                                        endDate = item.EXECUTE_E_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }

                                    // Same mapping, labelled from InvArrangeStatus.
                                    statusDto.Add(new StrongStatusBarParaDTO()
                                    {
                                        sort = Convert.ToInt32(item.SEQ_NO),
                                        status = (_statusDic_InvArrange.ContainsKey(item.STATUS.ToString())) ? _statusDic_InvArrange[item.STATUS.ToString()] : item.STATUS_NAME,
                                        date = item.UPDATED_DATE.ToString(),
                                        by = item.UPDATED_BY,
                                        showstartdate = startDate,
                                        showenddate = endDate
                                    });
                                }
                                #endregion

                            }
                            // Ends the rearrangement case.
                            break;
                        }
                    // In-transit orders. The case literal INTRANSIT_STATUS_STATUS maps to the
                    // shipping_intransit_status table and the IntransitStatus group. The key
                    // column is INTRANSIT_ID, not ORDER_ID.
                    case "INTRANSIT_STATUS_STATUS":
                        {
                            if (!string.IsNullOrEmpty(statusType) && !string.IsNullOrEmpty(valString))
                            {
                                #region IntransitStatus 在途单状态
                                Dictionary<string, string> _statusDic_IntransitStatus = CommonMethod.GetSysCodeDictonary("IntransitStatus", workContext);
                                CrudRepository<shipping_intransit_status> crudStatus_IntransitStatus = new CrudRepository<shipping_intransit_status>(db);
                                var id_IntransitStatus = valString;
                                // valString must be an in-transit ID, because it is compared with
                                // INTRANSIT_ID.
                                var invIntransitStatusList_IntransitStatus = crudStatus_IntransitStatus.GetByQuery(sv => sv.INTRANSIT_ID.Equals(id_IntransitStatus)).OrderBy(ob => ob.SEQ_NO).ToList();

                                foreach (shipping_intransit_status item in invIntransitStatusList_IntransitStatus)
                                {
                                    string startDate = string.Empty;
                                    string endDate = string.Empty;
                                    // Dates are filled only when present.
                                    if (item.EXECUTE_B_DATE != null)
                                    {
                                        startDate = item.EXECUTE_B_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }
                                    if (item.EXECUTE_E_DATE != null)
                                    {
                                        endDate = item.EXECUTE_E_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }

                                    // The label falls back to STATUS_NAME for codes missing from
                                    // IntransitStatus.
                                    statusDto.Add(new StrongStatusBarParaDTO()
                                    {
                                        sort = Convert.ToInt32(item.SEQ_NO),
                                        status = (_statusDic_IntransitStatus.ContainsKey(item.STATUS.ToString())) ? _statusDic_IntransitStatus[item.STATUS.ToString()] : item.STATUS_NAME,
                                        date = item.UPDATED_DATE.ToString(),
                                        by = item.UPDATED_BY,
                                        showstartdate = startDate,
                                        showenddate = endDate
                                    });
                                }
                                #endregion

                            }
                            // Ends the in-transit case.
                            break;
                        }
                    // Maintenance plans. Rows come from maintenance_plan_status, matched on
                    // MAINTENANCE_PLAN_ID, with labels from the MaintenancePlanStatus group.
                    case "MAINTENANCE_PLAN_STATUS":
                        {
                            if (!string.IsNullOrEmpty(statusType) && !string.IsNullOrEmpty(valString))
                            {
                                #region MaintenancePlanStatus 维护计划单状态
                                Dictionary<string, string> _statusDicMaintenancePlanStatus = CommonMethod.GetSysCodeDictonary("MaintenancePlanStatus", workContext);
                                CrudRepository<maintenance_plan_status> crudStatus_MaintenancePlanStatus = new CrudRepository<maintenance_plan_status>(db);
                                var maintenancePlanId = valString;
                                // valString is compared with MAINTENANCE_PLAN_ID, so the key must
                                // be a plan ID.
                                var maintenancePlanStatusList_MaintenancePlanStatus = crudStatus_MaintenancePlanStatus.GetByQuery(sv => sv.MAINTENANCE_PLAN_ID.Equals(maintenancePlanId)).OrderBy(ob => ob.SEQ_NO).ToList();

                                foreach (maintenance_plan_status item in maintenancePlanStatusList_MaintenancePlanStatus)
                                {
                                    string startDate = string.Empty;
                                    string endDate = string.Empty;
                                    // Dates follow the null checks, not the plan's status code.
                                    if (item.EXECUTE_B_DATE != null)
                                    {
                                        startDate = item.EXECUTE_B_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }
                                    if (item.EXECUTE_E_DATE != null)
                                    {
                                        endDate = item.EXECUTE_E_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }

                                    // The status expression is split over two lines but works like
                                    // the others: a dictionary label if present, otherwise
                                    // STATUS_NAME.
                                    statusDto.Add(new StrongStatusBarParaDTO()
                                    {
                                        sort = Convert.ToInt32(item.SEQ_NO),
                                        status = (_statusDicMaintenancePlanStatus.ContainsKey(item.STATUS.ToString())) ?
                                                _statusDicMaintenancePlanStatus[item.STATUS.ToString()] : item.STATUS_NAME,
                                        date = item.UPDATED_DATE.ToString(),
                                        by = item.UPDATED_BY,
                                        showstartdate = startDate,
                                        showenddate = endDate
                                    });
                                }
                                #endregion
                            }
                            // Ends the maintenance plan case.
                            break;
                        }
                    // Sampling containers. Rows come from sampling_container_status, matched on
                    // ORDER_ID, with labels from the SamplingContainerStatus group.
                    case "SAMPLING_CONTAINER_STATUS":
                        {
                            if (!string.IsNullOrEmpty(statusType) && !string.IsNullOrEmpty(valString))
                            {
                                #region SamplingContainerStatus
                                Dictionary<string, string> statusDic_SamplingContainerStatus = CommonMethod.GetSysCodeDictonary("SamplingContainerStatus", workContext);
                                CrudRepository<sampling_container_status> crudStatus_SamplingContainerStatus = new CrudRepository<sampling_container_status>(db);
                                var samplingContainerId = valString;
                                // The container key in valString is compared with ORDER_ID on the
                                // status rows.
                                var samplingContainerStatusList_SamplingContainerStatus = crudStatus_SamplingContainerStatus.GetByQuery(sv => sv.ORDER_ID.Equals(samplingContainerId)).OrderBy(ob => ob.SEQ_NO).ToList();

                                foreach (sampling_container_status item in samplingContainerStatusList_SamplingContainerStatus)
                                {
                                    string startDate = string.Empty;
                                    string endDate = string.Empty;
                                    // A set date is formatted; an unset one stays an empty string.
                                    if (item.EXECUTE_B_DATE != null)
                                    {
                                        startDate = item.EXECUTE_B_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }
                                    if (item.EXECUTE_E_DATE != null)
                                    {
                                        endDate = item.EXECUTE_E_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }

                                    // Same mapping, labelled from SamplingContainerStatus.
                                    statusDto.Add(new StrongStatusBarParaDTO()
                                    {
                                        sort = Convert.ToInt32(item.SEQ_NO),
                                        status = (statusDic_SamplingContainerStatus.ContainsKey(item.STATUS.ToString())) ? statusDic_SamplingContainerStatus[item.STATUS.ToString()] : item.STATUS_NAME,
                                        date = item.UPDATED_DATE.ToString(),
                                        by = item.UPDATED_BY,
                                        showstartdate = startDate,
                                        showenddate = endDate
                                    });
                                }
                                #endregion
                            }
                            // Ends the sampling container case.
                            break;
                        }
                    // Transfer batches. Rows come from inv_transfer_batch_status, matched on
                    // ORDER_ID. Labels come from the TransferStatus group, which
                    // INV_TRANSFER_STATUS below also uses.
                    case "INV_TRANSFER_BATCH_STATUS":
                        {
                            if (!string.IsNullOrEmpty(statusType) && !string.IsNullOrEmpty(valString))
                            {
                                #region
                                // Sharing the TransferStatus group means a label change there
                                // affects both the batch and the plain transfer bars.
                                Dictionary<string, string> _statusDic = CommonMethod.GetSysCodeDictonary("TransferStatus", workContext);
                                CrudRepository<inv_transfer_batch_status> crudStatus = new CrudRepository<inv_transfer_batch_status>(db);
                                var id = valString;
                                var invTransferStatusList = crudStatus.GetByQuery(sv => sv.ORDER_ID.Equals(id)).OrderBy(ob => ob.SEQ_NO).ToList();

                                foreach (inv_transfer_batch_status item in invTransferStatusList)
                                {
                                    // lotStartDate ends up holding EXECUTE_B_DATE and lpnStartDate
                                    // holds EXECUTE_E_DATE. They feed showstartdate and
                                    // showenddate respectively.
                                    string lotStartDate = string.Empty;
                                    string lpnStartDate = string.Empty;
                                    if (item.EXECUTE_B_DATE != null)
                                    {
                                        lotStartDate = item.EXECUTE_B_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }
                                    // lpnStartDate takes the end date, when one is set.
                                    if (item.EXECUTE_E_DATE != null)
                                    {
                                        lpnStartDate = item.EXECUTE_E_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }

                                    // The start and end shown come from lotStartDate and
                                    // lpnStartDate, in that order.
                                    statusDto.Add(new StrongStatusBarParaDTO()
                                    {
                                        sort = Convert.ToInt32(item.SEQ_NO),
                                        status = (_statusDic.ContainsKey(item.STATUS.ToString())) ? _statusDic[item.STATUS.ToString()] : item.STATUS_NAME,
                                        date = item.UPDATED_DATE.ToString(),
                                        by = item.UPDATED_BY,
                                        showstartdate = lotStartDate,
                                        showenddate = lpnStartDate
                                    });
                                }
                                #endregion
                            }
                            // Ends the transfer batch case.
                            break;
                        }
                    // Shipping order process steps. Rows come from shipping_process_list, matched
                    // on ORDER_ID, with labels from the ExecuteOpStep group keyed by
                    // EXECUTE_OPSTEP_SC.
                    case "SHIPPING_PROCESS_LIST":
                        {
                            #region ShippingProcessList shippingOrder --> processStepList
                            if (!string.IsNullOrEmpty(statusType) && !string.IsNullOrEmpty(valString))
                            {
                                // Op-step labels come from ExecuteOpStep, not the receipt-side
                                // ExecuteRpStep group.
                                Dictionary<string, string> ExecuteOpStepDic = CommonMethod.GetSysCodeDictonary("ExecuteOpStep", workContext);
                                CrudRepository<shipping_process_list> shippingOrderCrud = new CrudRepository<shipping_process_list>(db);
                                var id = valString;
                                // Unlike the receipt and QC cases, no step is filtered out by
                                // status here; every step of the order is shown in SEQ_NO order.
                                var processInfo = shippingOrderCrud.GetByQuery(sv => sv.ORDER_ID.Equals(id)).OrderBy(ob => ob.SEQ_NO).ToList();
                                foreach (var item in processInfo)
                                {
                                    string startDate = string.Empty;
                                    string endDate = string.Empty;
                                    // As for receipts, dates are chosen by PROCESS_STATUS:
                                    // Executing gives the start, Finish gives both, and anything
                                    // else gives none.
                                    switch (item.PROCESS_STATUS)
                                    {
                                        //执行中
                                        case SCM.WMS7.DTO.Enum.ProcessStatus.Executing:
                                            // GetValueOrDefault runs without a null check, so a
                                            // missing begin date shows as year 0001.
                                            startDate = item.EXECUTE_B_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                            break;
                                        //已結案
                                        case SCM.WMS7.DTO.Enum.ProcessStatus.Finish:
                                            // Both ends are formatted when the step is finished.
                                            startDate = item.EXECUTE_B_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                            endDate = item.EXECUTE_E_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                            break;
                                        //未开始
                                        case SCM.WMS7.DTO.Enum.ProcessStatus.NotStart:
                                        // NotStart and unknown statuses keep both strings empty.
                                        default:
                                            break;
                                    }
                                    // The label falls back to EXECUTE_OPSTEP_DESCR when the
                                    // op-step code is not in the dictionary.
                                    statusDto.Add(new StrongStatusBarParaDTO()
                                    {
                                        sort = Convert.ToInt32(item.SEQ_NO),
                                        status = (ExecuteOpStepDic.ContainsKey(item.EXECUTE_OPSTEP_SC.ToString())) ? ExecuteOpStepDic[item.EXECUTE_OPSTEP_SC.ToString()] : item.EXECUTE_OPSTEP_DESCR,
                                        date = item.UPDATED_DATE.ToString(),
                                        by = item.UPDATED_BY,
                                        showstartdate = startDate,
                                        showenddate = endDate
                                    });
                                }
                            }
                            #endregion
                            // Ends the shipping process case.
                            break;
                        }
                    // Packing. valString is a shipping_packing ID; the case resolves it to its
                    // shipping order and shows that order's process steps. A packing record
                    // therefore shows the same bar as its SHIPPING_ORDER_ID would under
                    // SHIPPING_PROCESS_LIST.
                    case "SHIPPING_PACKING_PROCESS":
                        {
                            #region ShippingProcessList packing --> processStepList
                            if (!string.IsNullOrEmpty(statusType) && !string.IsNullOrEmpty(valString))
                            {
                                Dictionary<string, string> ExecuteOpStepDic = CommonMethod.GetSysCodeDictonary("ExecuteOpStep", workContext);
                                CrudRepository<shipping_packing> packingCrud = new CrudRepository<shipping_packing>(db);
                                CrudRepository<shipping_process_list> shippingOrderCrud = new CrudRepository<shipping_process_list>(db);
                                var id = valString;
                                // The next query reads packingModel.SHIPPING_ORDER_ID, so this
                                // case depends on GetByID finding the packing row.
                                var packingModel = packingCrud.GetByID(id);
                                // Steps are read for the packing's shipping order, with no status
                                // filter, in SEQ_NO order.
                                var processInfo = shippingOrderCrud.GetByQuery(sv => sv.ORDER_ID.Equals(packingModel.SHIPPING_ORDER_ID)).OrderBy(ob => ob.SEQ_NO).ToList();
                                foreach (var item in processInfo)
                                {
                                    string startDate = string.Empty;
                                    string endDate = string.Empty;
                                    // The dates follow the same PROCESS_STATUS rules as the
                                    // shipping process case.
                                    switch (item.PROCESS_STATUS)
                                    {
                                        //执行中
                                        case SCM.WMS7.DTO.Enum.ProcessStatus.Executing:
                                            // Executing steps show only their start time.
                                            startDate = item.EXECUTE_B_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                            break;
                                        //已結案
                                        case SCM.WMS7.DTO.Enum.ProcessStatus.Finish:
                                            // Finished steps show start and end.
                                            startDate = item.EXECUTE_B_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                            endDate = item.EXECUTE_E_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                            break;
                                        //未开始
                                        case SCM.WMS7.DTO.Enum.ProcessStatus.NotStart:
                                        // Not started or unknown steps show no dates.
                                        default:
                                            break;
                                    }
                                    // Same mapping as SHIPPING_PROCESS_LIST, so the two cases must
                                    // be changed together to keep their bars identical.
                                    statusDto.Add(new StrongStatusBarParaDTO()
                                    {
                                        sort = Convert.ToInt32(item.SEQ_NO),
                                        status = (ExecuteOpStepDic.ContainsKey(item.EXECUTE_OPSTEP_SC.ToString())) ? ExecuteOpStepDic[item.EXECUTE_OPSTEP_SC.ToString()] : item.EXECUTE_OPSTEP_DESCR,
                                        date = item.UPDATED_DATE.ToString(),
                                        by = item.UPDATED_BY,
                                        showstartdate = startDate,
                                        showenddate = endDate
                                    });
                                }
                            }
                            #endregion
                            // Ends the packing case.
                            break;
                        }
                    // Plain transfers. Rows come from inv_transfer_status, matched on ORDER_ID,
                    // with labels from TransferStatus, the same group as the batch case.
                    case "INV_TRANSFER_STATUS":
                        {
                            if (!string.IsNullOrEmpty(statusType) && !string.IsNullOrEmpty(valString))
                            {
                                #region
                                Dictionary<string, string> _statusDic = CommonMethod.GetSysCodeDictonary("TransferStatus", workContext);
                                CrudRepository<inv_transfer_status> crudStatus = new CrudRepository<inv_transfer_status>(db);
                                var id = valString;
                                // Every transfer status row for the order, in SEQ_NO order.
                                var invTransferStatusList = crudStatus.GetByQuery(sv => sv.ORDER_ID.Equals(id)).OrderBy(ob => ob.SEQ_NO).ToList();

                                foreach (inv_transfer_status item in invTransferStatusList)
                                {
                                    // As in the batch case, lotStartDate holds the begin date and
                                    // lpnStartDate holds the end date.
                                    string lotStartDate = string.Empty;
                                    string lpnStartDate = string.Empty;
                                    // Each date string is filled only when its column holds a
                                    // value.
                                    if (item.EXECUTE_B_DATE != null)
                                    {
                                        lotStartDate = item.EXECUTE_B_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }
                                    if (item.EXECUTE_E_DATE != null)
                                    {
                                        lpnStartDate = item.EXECUTE_E_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }

                                    // lotStartDate feeds showstartdate and lpnStartDate feeds
                                    // showenddate.
                                    statusDto.Add(new StrongStatusBarParaDTO()
                                    {
                                        sort = Convert.ToInt32(item.SEQ_NO),
                                        status = (_statusDic.ContainsKey(item.STATUS.ToString())) ? _statusDic[item.STATUS.ToString()] : item.STATUS_NAME,
                                        date = item.UPDATED_DATE.ToString(),
                                        by = item.UPDATED_BY,
                                        showstartdate = lotStartDate,
                                        showenddate = lpnStartDate
                                    });
                                }
                                #endregion
                            }
                            // Ends the transfer case.
                            break;
                        }
                    // Waves. Rows come from wave_status, matched on WAVE_ID, with labels from the
                    // WaveStatus group.
                    case "WAVE_STATUS":
                        {
                            if (!string.IsNullOrEmpty(statusType) && !string.IsNullOrEmpty(valString))
                            {
                                #region
                                Dictionary<string, string> _statusDic = CommonMethod.GetSysCodeDictonary("WaveStatus", workContext);
                                CrudRepository<wave_status> crudStatus = new CrudRepository<wave_status>(db);
                                var id = valString;
                                // valString is compared with WAVE_ID, so the key must be a wave
                                // ID.
                                var waveStatusList = crudStatus.GetByQuery(sv => sv.WAVE_ID.Equals(id)).OrderBy(ob => ob.SEQ_NO).ToList();

                                foreach (wave_status item in waveStatusList)
                                {
                                    string lotStartDate = string.Empty;
                                    string lpnStartDate = string.Empty;
                                    // lotStartDate and lpnStartDate again carry the begin and end
                                    // dates, filled only when set.
                                    if (item.EXECUTE_B_DATE != null)
                                    {
                                        lotStartDate = item.EXECUTE_B_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }
                                    if (item.EXECUTE_E_DATE != null)
                                    {
                                        lpnStartDate = item.EXECUTE_E_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }

                                    // Same mapping, labelled from WaveStatus.
                                    statusDto.Add(new StrongStatusBarParaDTO()
                                    {
                                        sort = Convert.ToInt32(item.SEQ_NO),
                                        status = (_statusDic.ContainsKey(item.STATUS.ToString())) ? _statusDic[item.STATUS.ToString()] : item.STATUS_NAME,
                                        date = item.UPDATED_DATE.ToString(),
                                        by = item.UPDATED_BY,
                                        showstartdate = lotStartDate,
                                        showenddate = lpnStartDate
                                    });
                                }
                                #endregion
                            }
                            // Ends the wave case.
                            break;
                        }
                    // Loads. Rows come from load_status, matched on ORDER_ID, with labels from the
                    // LoadStatus group; here the case literal and the group name are the same.
                    case "LoadStatus":
                        {
                            if (!string.IsNullOrEmpty(statusType) && !string.IsNullOrEmpty(valString))
                            {
                                #region
                                Dictionary<string, string> _statusDic = CommonMethod.GetSysCodeDictonary("LoadStatus", workContext);
                                CrudRepository<load_status> crudStatus = new CrudRepository<load_status>(db);
                                var id = valString;
                                // Although it is named invTransferStatusList, this list holds
                                // load_status rows.
                                var invTransferStatusList = crudStatus.GetByQuery(sv => sv.ORDER_ID.Equals(id)).OrderBy(ob => ob.SEQ_NO).ToList();

                                foreach (load_status item in invTransferStatusList)
                                {
                                    string lotStartDate = string.Empty;
                                    string lpnStartDate = string.Empty;
                                    // Begin and end dates are taken only when present.
                                    if (item.EXECUTE_B_DATE != null)
                                    {
                                        lotStartDate = item.EXECUTE_B_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }
                                    if (item.EXECUTE_E_DATE != null)
                                    {
                                        lpnStartDate = item.EXECUTE_E_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }

                                    // The label falls back to STATUS_NAME when LoadStatus has no
                                    // entry for the code.
                                    statusDto.Add(new StrongStatusBarParaDTO()
                                    {
                                        sort = Convert.ToInt32(item.SEQ_NO),
                                        status = (_statusDic.ContainsKey(item.STATUS.ToString())) ? _statusDic[item.STATUS.ToString()] : item.STATUS_NAME,
                                        date = item.UPDATED_DATE.ToString(),
                                        by = item.UPDATED_BY,
                                        showstartdate = lotStartDate,
                                        showenddate = lpnStartDate
                                    });
                                }
                                #endregion
                            }
                            // Ends the load case.
                            break;
                        }
                    // Maintenance orders. Rows come from maintenance_order_status, matched on
                    // MAINTENANCE_ORDER_ID, with labels from the MaintenanceOrderStatus group.
                    case "MAINTENANCE_ORDER_STATUS_SC":
                        {
                            if (!string.IsNullOrEmpty(statusType) && !string.IsNullOrEmpty(valString))
                            {
                                #region MaintenanceOrderStatus 收费服务单状态
                                Dictionary<string, string> _statusDicMaintenancePlanStatus = CommonMethod.GetSysCodeDictonary("MaintenanceOrderStatus", workContext);
                                CrudRepository<maintenance_order_status> crudStatus_MaintenancePlanStatus = new CrudRepository<maintenance_order_status>(db);
                                var maintenanceorderId = valString;
                                // The variable names carry MaintenancePlan, but the repository
                                // reads maintenance_order_status and filters on
                                // MAINTENANCE_ORDER_ID.
                                var maintenancePlanStatusList_MaintenancePlanStatus = crudStatus_MaintenancePlanStatus.GetByQuery(sv => sv.MAINTENANCE_ORDER_ID.Equals(maintenanceorderId)).OrderBy(ob => ob.SEQ_NO).ToList();

                                foreach (maintenance_order_status item in maintenancePlanStatusList_MaintenancePlanStatus)
                                {
                                    string startDate = string.Empty;
                                    string endDate = string.Empty;
                                    // Dates follow the null checks.
                                    if (item.EXECUTE_B_DATE != null)
                                    {
                                        startDate = item.EXECUTE_B_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }
                                    if (item.EXECUTE_E_DATE != null)
                                    {
                                        endDate = item.EXECUTE_E_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }

                                    // A dictionary label if the code is known, otherwise the row's
                                    // STATUS_NAME.
                                    statusDto.Add(new StrongStatusBarParaDTO()
                                    {
                                        sort = Convert.ToInt32(item.SEQ_NO),
                                        status = (_statusDicMaintenancePlanStatus.ContainsKey(item.STATUS.ToString())) ?
                                                _statusDicMaintenancePlanStatus[item.STATUS.ToString()] : item.STATUS_NAME,
                                        date = item.UPDATED_DATE.ToString(),
                                        by = item.UPDATED_BY,
                                        showstartdate = startDate,
                                        showenddate = endDate
                                    });
                                }
                                #endregion
                            }
                            // Ends the maintenance order case.
                            break;
                        }
                    // Value-added service orders. Rows come from vas_status, matched on ORDER_ID,
                    // with labels from the VasStatus group.
                    case "VasStatus":
                        {
                            if (!string.IsNullOrEmpty(statusType) && !string.IsNullOrEmpty(valString))
                            {
                                #region VAS状态描述
                                Dictionary<string, string> _statusDicVasStatus = CommonMethod.GetSysCodeDictonary("VasStatus", workContext);
                                CrudRepository<vas_status> crudStatusVasStatus = new CrudRepository<vas_status>(db);
                                var id = valString;
                                // Every VAS status row for the order, in SEQ_NO order.
                                var vasStatusList = crudStatusVasStatus.GetByQuery(sv => sv.ORDER_ID.Equals(id)).OrderBy(ob => ob.SEQ_NO).ToList();

                                foreach (vas_status item in vasStatusList)
                                {
                                    string startDate = string.Empty;
                                    string endDate = string.Empty;
                                    // Start and end are filled independently when set.
                                    if (item.EXECUTE_B_DATE != null)
                                    {
                                        startDate = item.EXECUTE_B_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }
                                    if (item.EXECUTE_E_DATE != null)
                                    {
                                        endDate = item.EXECUTE_E_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }
                                    // Same mapping, labelled from VasStatus.
                                    statusDto.Add(new StrongStatusBarParaDTO()
                                    {
                                        sort = Convert.ToInt32(item.SEQ_NO),
                                        status = _statusDicVasStatus.ContainsKey(item.STATUS.ToString()) ? _statusDicVasStatus[item.STATUS.ToString()] : item.STATUS_NAME,
                                        date = item.UPDATED_DATE.ToString(),
                                        by = item.UPDATED_BY,
                                        showstartdate = startDate,
                                        showenddate = endDate
                                    });
                                }
                                #endregion
                            }
                            // Ends the VAS case.
                            break;
                        }
                    // Production scrap orders. Rows come from produce_scrap_status, matched on
                    // PRODUCE_SCRAP_ID, with labels from the ProduceScrapStatus group.
                    case "ProduceScrapStatus":
                        {
                            if (!string.IsNullOrEmpty(statusType) && !string.IsNullOrEmpty(valString))
                            {
                                #region ProduceScrapStatus 生产报废单状态表
                                Dictionary<string, string> _statusDic_ProduceScrap = CommonMethod.GetSysCodeDictonary("ProduceScrapStatus", workContext);
                                CrudRepository<produce_scrap_status> crudStatus_ProduceScrap = new CrudRepository<produce_scrap_status>(db);
                                var id_ProduceScrap = valString;
                                // valString is compared with PRODUCE_SCRAP_ID, so the key must be
                                // a scrap order ID.
                                var produceScrapStatusList_ProduceScrap = crudStatus_ProduceScrap.GetByQuery(sv => sv.PRODUCE_SCRAP_ID.Equals(id_ProduceScrap)).OrderBy(ob => ob.SEQ_NO).ToList();

                                foreach (produce_scrap_status item in produceScrapStatusList_ProduceScrap)
                                {
                                    string startDate = string.Empty;
                                    string endDate = string.Empty;
                                    // Dates are formatted only when the columns hold values.
                                    if (item.EXECUTE_B_DATE != null)
                                    {
                                        startDate = item.EXECUTE_B_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }
                                    if (item.EXECUTE_E_DATE != null)
                                    {
                                        endDate = item.EXECUTE_E_DATE.GetValueOrDefault().ToString("yyyy/MM/dd HH:mm:ss");
                                    }

                                    // The label falls back to STATUS_NAME for codes missing from
                                    // ProduceScrapStatus.
                                    statusDto.Add(new StrongStatusBarParaDTO()
                                    {
                                        sort = Convert.ToInt32(item.SEQ_NO),
                                        status = (_statusDic_ProduceScrap.ContainsKey(item.STATUS.ToString())) ? _statusDic_ProduceScrap[item.STATUS.ToString()] : item.STATUS_NAME,
                                        date = item.UPDATED_DATE.ToString(),
                                        by = item.UPDATED_BY,
                                        showstartdate = startDate,
                                        showenddate = endDate
                                    });
                                }
                                #endregion

                            }
                            // Ends the last named case.
                            break;
                        }
                    // Any other category, including a null statusType, is handed to a builder
                    // class located by naming convention, so new categories can be added without
                    // editing this switch.
                    default:
                        {
                            // Forms an assembly-qualified name from the category. For example,
                            // statusType "Xyz" gives
                            // "SCM.WMS7.Service.StatusBarBuilder.XyzBuild,SCM.WMS7.Service". With
                            // throwOnError false, a missing type returns null instead of throwing,
                            // and ignoreCase true lets the type name match regardless of letter
                            // case.
                            Type t = Type.GetType(string.Format("SCM.WMS7.Service.StatusBarBuilder.{0}Build,SCM.WMS7.Service", statusType), false, true);
                            // No matching type means no builder, and the method returns the empty
                            // list.
                            if (t != null)
                            {
                                // Activator.CreateInstance looks for a public constructor that
                                // accepts the db factory, the work context and the category
                                // string, in that order, and throws MissingMethodException if
                                // there is none. The as cast yields null when the created type is
                                // not a StatusBarBuilder<StrongStatusBarParaDTO>.
                                var builder = Activator.CreateInstance(t, db, workContext, statusType) as StatusBarBuilder<StrongStatusBarParaDTO>;

                                // Only valString is tested here, after the builder has already
                                // been constructed. An empty key still creates the instance but
                                // skips Build, so the empty list is returned.
                                if (builder != null && (!string.IsNullOrEmpty(valString)))
                                {
                                    // Replaces the list rather than adding to it, so the caller
                                    // receives exactly what the builder's Build returns for the
                                    // key.
                                    statusDto = builder.Build(valString);
                                }
                            }
                        }
                        // The break closes the default branch; its braces hold the lookup and the
                        // builder call.
                        break;
                }
                // Returned from inside the using block, so the scope is disposed right after this
                // value is produced. Every named case has already read its rows with ToList, and
                // the default branch has already called Build.
                return statusDto;
            }
        }
    }
}
