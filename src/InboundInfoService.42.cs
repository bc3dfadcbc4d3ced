/*
 * Confirms or cancels equipment dispatch for inbound receipt lines, walking parallel lists of
 * receipt IDs and line IDs with one destination area and one target status code. For each pair it
 * loads the receipt's process record and finds the owner setting that ties equipment status "20"
 * to a process step. It then updates the equipment detail line and its status row. Finally it
 * recomputes that step's progress and the receipt status from how many of the receipt's lines are
 * in "20", "30" or "40". A failure for one pair is caught, added to the returned text and logged
 * through ReceiptOperationNew, and the shared unit of work is committed only when no pair failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Data;
using System.Data.Common;
using Dapper;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Tools;
using SCM.MenuService.DTO;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.DataAccess.Extention;
using SCM.WMS7.DTO.Dto.DTOConvertExtention;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.BackgroudWorker;
using SCM.Contract.CommonService;
using SCM.Contract.Common;
using SCM.Contract.WMS7;
using SCM.Contract.Configration;
using Quantum.FrameWorkCore.CommonModels;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IService.IInboundInfoService
    {
        #region 设备分派
        /// <summary>
        ///确认分派操作
        /// </summary>
        public string EquipmentDispatch(List<string> receiptIds, List<string> lineIds, string areaId, string toStype, WHConfigQueryDTO wh = default(WHConfigQueryDTO))
        {
            // Collects one entry per failed pair, shaped as "receiptId,<localized
            // label>:<reason>"; an empty string on return means every pair ran without error and
            // Commit was called.
            var errorMessage = string.Empty;

            // The warehouse config is passed by ref, so the resolver may fill or replace it; that
            // same wh is later handed to ReceiptOperationNew so the log entries use the same
            // warehouse context.
            var dm = UnityTool.GetUnityContainer(ref wh);
            var user = UserContext.GetLoginUser();//当前登录用户

            var receiptRepository = dm.Resolve<CrudRepository<receipt>>();
            var receiptProcessRepository = dm.Resolve<CrudRepository<receipt_process>>();
            var receiptProcessListRepository = dm.Resolve<CrudRepository<receipt_process_list>>();

            var ownerRpSettingRepository = dm.Resolve<CrudRepository<owner_rp_setting_udf>>();
            var receiptEquipmentDetailRepository = dm.Resolve<CrudRepository<receipt_equipment_detail>>();
            var receiptEquipmentStatusRepository = dm.Resolve<CrudRepository<receipt_equipment_status>>();
            // Nothing inside the loop commits; the single Commit on this unit of work at the end
            // decides whether the repository updates below are persisted.
            var dc = dm.Resolve<UnitOfWork<scmwmsContext>>();

            // Trimmed once so the literal comparisons with "10" and "20" below still match a value
            // with surrounding spaces; a null toStype throws here, before any receipt is touched.
            toStype = toStype.Trim();
            // receiptIds and lineIds are read by the same index, so lineIds needs at least as many
            // entries as receiptIds; extra line IDs are ignored.
            for (int i = 0; i < receiptIds.Count; i++)
            {
                // Each pair has its own try block, so one failure is recorded and the loop carries
                // on with the next pair.
                try
                {
                    var receiptIdStr = receiptIds[i].ToString();
                    var lineid1 = receiptIdStr;
                    // The line ID is parsed as a decimal to match the second key of the equipment
                    // detail row; a non-numeric value throws and is reported through the catch
                    // below.
                    var lineid2 = decimal.Parse(lineIds[i]);
                    // A receipt without a process record is skipped without any error text or log
                    // entry.
                    var receiptProcessMode = receiptProcessRepository.GetByID(receiptIdStr);//获取入库作业流程

                    if (receiptProcessMode != null)
                    {
                        var orpGUID = receiptProcessMode.ORPS_GUID;

                        // Only settings of this process flow that map custom status type
                        // "EquipmentStatus" to ID "20" qualify; the first match supplies the step
                        // code and the PART_STATUS and COMPLETE_STATUS values used below.
                        var ownerRpSettingModels = ownerRpSettingRepository.GetByQuery(s => s.ORPS_GUID == orpGUID && s.CUST_STATUS_TYPE == "EquipmentStatus" && s.CUST_STATUS_ID == "20");

                        if (ownerRpSettingModels != null && ownerRpSettingModels.Count > 0)
                        {
                            // EXECUTE_STEP_CODE is text that may hold decimals, so it goes through
                            // decimal before int; for example "40.0" becomes 40.
                            int ExecuteRpstepcode = Convert.ToInt32(decimal.Parse(ownerRpSettingModels[0].EXECUTE_STEP_CODE));

                            // The full step list, ordered by SEQ_NO, is kept because the step just
                            // before the matched one is found by position further down.
                            var receiptProcessListModelss = receiptProcessListRepository.GetByQuery(s => s.RECEIPT_ID == receiptIdStr).OrderBy(o => o.SEQ_NO).ToList();

                            var receiptProcessListModelsl = receiptProcessListModelss.Where(s => s.EXECUTE_RPSTEP_SC == ExecuteRpstepcode).ToList();

                            // If no step of the receipt carries the configured code, nothing is
                            // updated for this pair, but the success message below is still
                            // logged.
                            if (receiptProcessListModelsl != null && receiptProcessListModelsl.Count > 0)
                            {
                                var receiptEquipmentDetailModel = receiptEquipmentDetailRepository.GetByID(lineid1, lineid2);

                                //判断是否重复分派和取消分派
                                if (receiptEquipmentDetailModel != null && receiptEquipmentDetailModel.EQIPMENT_STATUS == "20" && toStype == "20")
                                {
                                    // Dispatching ("20") a line that is already at "20" is
                                    // rejected; the thrown text carries the receipt and line, and
                                    // the catch turns it into an error entry.
                                    throw new Exception(string.Format(C.R("InboundInfoService_000124"), receiptIdStr, lineid2));
                                }
                                else if (receiptEquipmentDetailModel != null && receiptEquipmentDetailModel.EQIPMENT_STATUS == "30" && toStype == "20")
                                {
                                    // A line already at "30" cannot be dispatched again.
                                    throw new Exception(string.Format(C.R("InboundInfoService_000125"), receiptIdStr, lineid2));
                                }
                                else if (receiptEquipmentDetailModel != null && receiptEquipmentDetailModel.EQIPMENT_STATUS == "10" && toStype == "10")
                                {
                                    // Cancelling ("10") a line that is already at "10" is
                                    // rejected.
                                    throw new Exception(string.Format(C.R("InboundInfoService_000126"), receiptIdStr, lineid2));
                                }
                                else if (receiptEquipmentDetailModel != null && receiptEquipmentDetailModel.EQIPMENT_STATUS == "30" && toStype == "10")
                                {
                                    // A line at "30" cannot be cancelled either.
                                    throw new Exception(string.Format(C.R("InboundInfoService_000127"), receiptIdStr, lineid2));
                                }

                                // The destination area and the new status are written together on
                                // the detail row.
                                receiptEquipmentDetailModel.DEST_AREA_ID = areaId;
                                receiptEquipmentDetailModel.EQIPMENT_STATUS = toStype;


                                // An arrival time is stamped only when none is set or it holds
                                // DateTime.MinValue, so an earlier real arrival survives a
                                // repeated dispatch.
                                if (!receiptEquipmentDetailModel.ACTUAL_ARRIVAL_DATE.HasValue || receiptEquipmentDetailModel.ACTUAL_ARRIVAL_DATE.Value == DateTime.MinValue)
                                {
                                    receiptEquipmentDetailModel.ACTUAL_ARRIVAL_DATE = System.DateTime.Now;//实际到达
                                }
                                // Cancelling clears the arrival time again, overriding the stamp
                                // just above.
                                if (toStype == "10")
                                {
                                    receiptEquipmentDetailModel.ACTUAL_ARRIVAL_DATE = null;
                                }
                                this.AutoFillModelData(receiptEquipmentDetailModel);
                                receiptEquipmentDetailRepository.Update(receiptEquipmentDetailModel);

                                // The lookup always targets the status row with STATUS "20",
                                // whatever toStype is, so dispatch and cancel both edit that same
                                // row; the cast to decimal? matches a nullable LINE_ID.
                                var receiptEquipmentStatusModels = receiptEquipmentStatusRepository.GetByQuery(s => s.RECEIPT_ID == receiptIdStr && s.LINE_ID == (lineid2 as decimal?) && s.STATUS == "20");
                                var receiptEquipmentStatusModel = new receipt_equipment_status();
                                // Without a "20" status row this pair fails with message 000128
                                // after the detail row was already updated; because the failure
                                // makes errorMessage non-empty, the final Commit is skipped.
                                if (receiptEquipmentStatusModels != null && receiptEquipmentStatusModels.Count > 0)
                                {
                                    receiptEquipmentStatusModel = receiptEquipmentStatusModels[0];
                                    // Dispatch stamps start and end with the current time at once;
                                    // cancel clears both below.
                                    receiptEquipmentStatusModel.EXECUTE_B_DATE = System.DateTime.Now;//执行开始时间
                                    receiptEquipmentStatusModel.EXECUTE_E_DATE = System.DateTime.Now;//执行结束时间
                                    if (toStype == "10")
                                    {
                                        receiptEquipmentStatusModel.EXECUTE_B_DATE = null;//执行开始时间
                                        receiptEquipmentStatusModel.EXECUTE_E_DATE = null;//执行结束时间
                                    }
                                }
                                else
                                {
                                    throw new Exception(string.Format(C.R("InboundInfoService_000128"), receiptIdStr, lineid2));
                                }

                                // The executor is recorded on cancel as well, so the row shows who
                                // last changed it.
                                receiptEquipmentStatusModel.EXECUTE_BY = user.UserID;

                                this.AutoFillModelData(receiptEquipmentStatusModel);
                                receiptEquipmentStatusRepository.Update(receiptEquipmentStatusModel);

                                var receiptMode = receiptRepository.GetByID(receiptIdStr);
                                //其他明细不是新建状态的时候，判断整单是否确认分派，更新入库单作业流程表

                                var receiptEquipmentDetailModels = receiptEquipmentDetailRepository.GetByQuery(s => s.RECEIPT_ID == receiptIdStr).ToList();

                                // The step and receipt status are recomputed only when the receipt
                                // has at least one detail row.
                                if (receiptEquipmentDetailModels != null && receiptEquipmentDetailModels.Count > 0)
                                {
                                    // The loop stops with i1 at the matched step's index, and
                                    // subtracting one gives the previous step; for steps [A,B,C]
                                    // matching C, i1 stops at 2 and ends at 1, pointing at B.
                                    int i1 = -1;

                                    foreach (var item in receiptProcessListModelss)
                                    {
                                        i1 = i1 + 1;
                                        if (item.EXECUTE_RPSTEP_SC == receiptProcessListModelsl[0].EXECUTE_RPSTEP_SC)
                                        {
                                            break;
                                        }
                                    }
                                    i1 = i1 - 1;

                                    // The previous step's code and status are used only in the
                                    // branch where no line remains dispatched.
                                    int laststepcode = receiptProcessListModelss[i1].EXECUTE_RPSTEP_SC;
                                    int laststatus = receiptProcessListModelss[i1].PROCESS_STATUS;


                                    // Lines in "20", "30" or "40" are the ones counted as
                                    // dispatched or further along.
                                    var receiptEquipmentDetailModels1 = receiptEquipmentDetailModels.Where(s => s.EQIPMENT_STATUS == "20" || s.EQIPMENT_STATUS == "30" || s.EQIPMENT_STATUS == "40").ToList();
                                    if (receiptEquipmentDetailModels1 != null && receiptEquipmentDetailModels1.Count > 0)
                                    {
                                        // When every line is counted, the step becomes Complete
                                        // and the receipt may be raised to COMPLETE_STATUS.
                                        if (receiptEquipmentDetailModels1.Count == receiptEquipmentDetailModels.Count)//相等全部
                                        {
                                            if (!string.IsNullOrEmpty(ownerRpSettingModels[0].COMPLETE_STATUS))
                                            {
                                                // The receipt status from before this change is
                                                // saved on the process record.
                                                receiptProcessMode.LAST_STATUS = receiptMode.RECEIPT_STATUS_SC;//流程上一个状态
                                                var code = int.Parse(ownerRpSettingModels[0].COMPLETE_STATUS);
                                                // The receipt status only moves up here: at 30 with
                                                // COMPLETE_STATUS "40" it becomes 40, while 50 stays
                                                // 50.
                                                if (receiptMode.RECEIPT_STATUS_SC < code)
                                                {
                                                    receiptMode.RECEIPT_STATUS_SC = code;//入库单状态
                                                }
                                                receiptRepository.Update(receiptMode);
                                            }
                                            var updateModel1 = receiptProcessListModelsl[0];
                                            updateModel1.PROCESS_STATUS = ProcessStatus.Complete;
                                            // An existing start time is kept; only a missing one
                                            // is filled with now.
                                            updateModel1.EXECUTE_B_DATE = updateModel1.EXECUTE_B_DATE == null ? System.DateTime.Now : updateModel1.EXECUTE_B_DATE;
                                            updateModel1.EXECUTE_E_DATE = System.DateTime.Now;
                                            this.AutoFillModelData(updateModel1);
                                            receiptProcessListRepository.Update(updateModel1);
                                        }
                                        else
                                        {
                                            // When only some lines are counted, the step is set to
                                            // Processing and the receipt may move to PART_STATUS.
                                            var updateModel1 = receiptProcessListModelsl[0];
                                            if (!string.IsNullOrEmpty(ownerRpSettingModels[0].PART_STATUS))
                                            {
                                                // LAST_STATUS is saved only while the step is still
                                                // New, so later partial dispatches keep the status
                                                // the receipt had before this step began.
                                                if (updateModel1.PROCESS_STATUS == ProcessStatus.New)
                                                {
                                                    receiptProcessMode.LAST_STATUS = receiptMode.RECEIPT_STATUS_SC;//流程上一个状态
                                                }
                                                var code = int.Parse(ownerRpSettingModels[0].PART_STATUS);
                                                // At status 20 with PART_STATUS "30", the receipt
                                                // becomes 30.
                                                if (receiptMode.RECEIPT_STATUS_SC < code)
                                                {
                                                    receiptMode.RECEIPT_STATUS_SC = code;//入库单状态
                                                }
                                                else
                                                {
                                                    // At or above PART_STATUS, the receipt is set to
                                                    // PART_STATUS when it is not above COMPLETE_STATUS;
                                                    // with status 40, PART_STATUS "30" and
                                                    // COMPLETE_STATUS "40" it drops to 30.
                                                    if (!string.IsNullOrEmpty(ownerRpSettingModels[0].COMPLETE_STATUS))
                                                    {
                                                        var ccode = int.Parse(ownerRpSettingModels[0].COMPLETE_STATUS);
                                                        if (receiptMode.RECEIPT_STATUS_SC <= ccode)
                                                        {
                                                            receiptMode.RECEIPT_STATUS_SC = code;//入库单状态
                                                        }
                                                    }
                                                }
                                                receiptRepository.Update(receiptMode);
                                            }

                                            updateModel1.PROCESS_STATUS = ProcessStatus.Processing;
                                            updateModel1.EXECUTE_B_DATE = updateModel1.EXECUTE_B_DATE == null ? System.DateTime.Now : updateModel1.EXECUTE_B_DATE;
                                            // The end date is cleared because the step is no
                                            // longer finished.
                                            updateModel1.EXECUTE_E_DATE =  null;
                                            this.AutoFillModelData(updateModel1);
                                            receiptProcessListRepository.Update(updateModel1);
                                        }
                                    }
                                    else//全部取消分派
                                    {
                                        // No line counted means the receipt status is rolled back
                                        // to what the previous step implies.
                                        var updateModel1 = receiptProcessListModelsl[0];
                                        // A previous step of New or Arrival maps directly to the
                                        // matching receipt status.
                                        if (laststepcode == ReceiptStep.New)
                                        {
                                            receiptMode.RECEIPT_STATUS_SC = ReceiptStatus.New;
                                        }
                                        else
                                        {
                                            if (laststepcode == ReceiptStep.Arrival)
                                            {
                                                receiptMode.RECEIPT_STATUS_SC = ReceiptStatus.Arrival;
                                            }
                                            else
                                            {
                                                // For any other previous step, the flow's setting
                                                // with that step code supplies the status:
                                                // COMPLETE_STATUS if that step was Complete,
                                                // PART_STATUS if it was Processing; otherwise the
                                                // receipt status is left unchanged.
                                                var ownerRpSettingModels1 = ownerRpSettingRepository.GetByQuery(s => s.ORPS_GUID == receiptProcessMode.ORPS_GUID);
                                                // The same text-to-int step code conversion as
                                                // above, applied in memory after loading every
                                                // setting of the flow.
                                                ownerRpSettingModels1 = ownerRpSettingModels1.Where(w => Convert.ToInt32(Convert.ToDecimal(w.EXECUTE_STEP_CODE)) == laststepcode).ToList();
                                                if (ownerRpSettingModels1.Any())
                                                {
                                                    if (laststatus == ProcessStatus.Complete && !string.IsNullOrEmpty(ownerRpSettingModels1[0].COMPLETE_STATUS))
                                                    {
                                                        receiptMode.RECEIPT_STATUS_SC = int.Parse(ownerRpSettingModels1[0].COMPLETE_STATUS);
                                                    }
                                                    else if (laststatus == ProcessStatus.Processing && !string.IsNullOrEmpty(ownerRpSettingModels1[0].PART_STATUS))
                                                    {
                                                        receiptMode.RECEIPT_STATUS_SC = int.Parse(ownerRpSettingModels1[0].PART_STATUS);
                                                    }
                                                }

                                            }
                                        }

                                        receiptRepository.Update(receiptMode);

                                        // The step is reset to New with both dates cleared, as if
                                        // never started.
                                        updateModel1.PROCESS_STATUS = ProcessStatus.New;
                                        updateModel1.EXECUTE_B_DATE = null;
                                        updateModel1.EXECUTE_E_DATE = null;
                                        this.AutoFillModelData(updateModel1);
                                        receiptProcessListRepository.Update(updateModel1);
                                    }
                                }

                                // Computed from the in-memory step list, whose entries are the
                                // same objects changed above, so the flow text reflects the new
                                // step status.
                                receiptProcessMode.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(receiptIdStr, receiptProcessMode.RECEIPT_OPERATION_FLOW, receiptProcessListModelss, "IN");

                                // Saves the flow text and any LAST_STATUS change on the process
                                // record.
                                receiptProcessRepository.Update(receiptProcessMode);
                            }

                            // A toStype other than "10" or "20" still updates rows but writes no
                            // log entry.
                            if (toStype == "20")
                            {
                                //提交消息  入库分派 - 入库单{0}：分派成功
                                ReceiptOperationNew(receiptIdStr, "InboundInfoService_000129", string.Empty, "InboundInfoService_000129", wh);
                            }
                            else if (toStype == "10")
                            {
                                //提交消息  入库分派 - 入库单{0}{1}：取消分派成功
                                ReceiptOperationNew(receiptIdStr, "InboundInfoService_000129", string.Empty, "InboundInfoService_000130", wh);
                            }


                        }
                        else
                        {

                            // No matching setting: an error entry is added, no rows change for
                            // this pair, and the final Commit is skipped.
                            errorMessage = errorMessage + receiptIds[i] + "," + C.R("InboundInfoService_000131") + ":" + C.R("InboundInfoService_000132");

                            if (toStype == "20")
                            {
                                //提交消息  入库分派 - 入库单{0}:分派异常,配置档中没有设置作业 请重新确认！
                                //提交消息  入库分派 - 入库单{0}{1}:取消分派异常,配置档中没有设置作业 请重新确认！
                                ReceiptOperationNew(receiptIdStr, "InboundInfoService_000129", string.Empty, "InboundInfoService_000131,InboundInfoService_000132", wh);
                            }
                            else if (toStype == "10")
                            {
                                ReceiptOperationNew(receiptIdStr, "InboundInfoService_000129", string.Empty, "BaseInfoService_000066,InboundInfoService_000131,InboundInfoService_000132", wh);
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    // The exception text is appended to the returned message; because errorMessage
                    // is now non-empty, Commit is skipped for the whole batch, including pairs
                    // that succeeded.
                    errorMessage = errorMessage + receiptIds[i] + "," + C.R("InboundInfoService_000131") + ":" + ex.Message;

                    if (toStype == "20")
                    {
                        ReceiptOperationNew(receiptIds[i], "InboundInfoService_000129", "{1}:" + ex.Message, "InboundInfoService_000131", wh);
                    }
                    else if (toStype == "10")
                    {
                        ReceiptOperationNew(receiptIds[i], "InboundInfoService_000129", "{1}{2}:" + ex.Message, "BaseInfoService_000066,InboundInfoService_000131", wh);
                    }
                    if (toStype == "20")
                    {
                        ReceiptOperationNew(receiptIds[i], "InboundInfoService_000129", "{1}:" + ex.Message, "InboundInfoService_000131", wh);
                    }
                    else if (toStype == "10")
                    {
                        ReceiptOperationNew(receiptIds[i], "InboundInfoService_000129", "{1}{2}:" + ex.Message, "BaseInfoService_000066,InboundInfoService_000131", wh);
                    }
                }
            }

            // Commit runs only when no pair added an error; otherwise the changes made in the loop
            // are not committed by this method.
            if (string.IsNullOrEmpty(errorMessage))
            {
                dc.Commit();
            }
            // Returns an empty string after Commit, or the concatenated error entries.
            return errorMessage;
        }
        #endregion
    }
}
