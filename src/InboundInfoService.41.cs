/*
 * Reverts a batch of arrived or partly arrived receipts to new status, resetting detail arrival
 * quantities, the receipt's arrival process step, equipment arrival data, optionally actual
 * arrival dates, and linked appointments. Each key is handled in its own try block, so a wrong
 * status or an exception adds a message to the result string instead of stopping the loop. Changes
 * are committed through the shared unit of work only when no key produced a message. Only after
 * that commit is the external appointment service told which appointments were reverted.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Model.Repository;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Common;

using Quantum.FrameWorkCore.CommonDTO;
using SCM.WMS7.DTO.Enum;
using Quantum.Framework;
using Quantum.Framework.WorkContext;
using Quantum.FrameWorkCore.EFEx;

using Quantum.FrameWorkCore.Log;

using SCM.WMS7.Proxy;
using SCM.WMS7.Model;

using SCM.WMS7.DTO;
using SCM.WMS7.DTO.CSharp;
using SCM.WMS7.DatabaseTools;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
		#region 入库数据导入相关方法
		
        /// <summary>
        /// 取消到货
        /// </summary>
        /// <param name="keyValues"></param>
        /// <returns></returns>
        public string CancelArrival(List<object[]> keyValues)
        {
            // Per-key messages collect here, and any non-empty content later prevents the commit
            // for the whole batch.
            string resultStr = string.Empty;
            var _workContext = UnityTool.GetUnityContainer();

            var _receiptRepository = _workContext.Resolve<CrudRepository<receipt>>();
            var _receiptProcessRepository = _workContext.Resolve<CrudRepository<receipt_process>>();
            var _receiptProcessListRepository = _workContext.Resolve<CrudRepository<receipt_process_list>>();
            var _receiptAppointmentDetailRepository = _workContext.Resolve<CrudRepository<receipt_appointment_detail>>();
            var _receiptArrivalRepository = _workContext.Resolve<CrudRepository<receipt_arrival>>();
            var _unitOfWork = _workContext.Resolve<UnitOfWork<scmwmsContext>>();
            var _commonMethod = _workContext.Resolve<SCM.WMS7.Service.Inbound.InboundCommonMethod>();
            var _inboundFunction = _workContext.Resolve<SCM.WMS7.Service.Inbound.InboundFunction>();

            // Gathered across all keys so the appointment service receives a single notification
            // after the commit.
            List<string> _appointment_ids = new List<string>();

            foreach (var keyValue in keyValues)
            {
                try
                {
                    var receiptmodel = _receiptRepository.GetByID(keyValue);

                    if (receiptmodel.RECEIPT_STATUS_SC == ReceiptStatus.Arrival || receiptmodel.RECEIPT_STATUS_SC == ReceiptStatus.PartArrival)
                    {
                        // Runs before any field changes; if it throws, the catch below records a
                        // message for this key.
                        _inboundFunction.CheckReceiptStatus(_workContext, receiptmodel.RECEIPT_ID, ReceiptStep.Arrival, true);

                        receiptmodel.RECEIPT_STATUS_SC = ReceiptStatus.New;

                        foreach (var receiptdetailmodel in receiptmodel.receipt_detail)
                        {
                            // Closed or cancelled lines keep their status and arrived quantity;
                            // the status is cast to int to compare with CommonStatus values.
                            if (!((int)receiptdetailmodel.RECEIPT_STATUS_SC).IsIn(CommonStatus.Closed, CommonStatus.Cancelled))
                            {
                                receiptdetailmodel.RECEIPT_STATUS_SC = ReceiptStatus.New;
                                receiptdetailmodel.ARRIVED_QTY = 0;
                                this.AutoFillModelData<receipt_detail>(receiptdetailmodel);
                            }
                        }

                        this.AutoFillModelData<receipt>(receiptmodel);

                        // The receipt ID is taken from the first key element and reused for the
                        // process list lookup and the operation flow.
                        string receiptid = keyValue[0].ToString();
                        // Sorted by SEQ_NO so the list later passed to GetOperationFlowStatus is
                        // in step order.
                        List<receipt_process_list> receiptprocesslist = _receiptProcessListRepository.GetByQuery(i => i.RECEIPT_ID == receiptid).OrderBy<receipt_process_list, decimal?>(o => o.SEQ_NO).ToList();
                        // Only the first arrival step is reset; if the process list has none, this
                        // part is skipped.
                        var processmodel = receiptprocesslist.Where(d => d.EXECUTE_RPSTEP_SC == ReceiptStatus.Arrival).FirstOrDefault();
                        if (processmodel != null)
                        {
                            // This entry belongs to receiptprocesslist, so the flow computed below
                            // already sees the reset status.
                            processmodel.PROCESS_STATUS = ProcessStatus.New;
                            processmodel.EXECUTE_B_DATE = null;
                            processmodel.EXECUTE_E_DATE = null;
                        }

                        CancelEquipmentArrival(_workContext, receiptmodel);

                        //启用预约强制校验时，清空实际到货时间
                        if (CacheSysSetting.IsSettingSwitchOn(_workContext, "SYS-10229", receiptmodel.OWNER_ID))
                        {
                            // The arrival record is looked up with the same key as the receipt.
                            var arrivalmodel = _receiptArrivalRepository.GetByID(keyValue);
                            receiptmodel.ACTUAL_ARRIVAL_DATE = null;
                            arrivalmodel.ACTUAL_ARRIVAL_DATE = null;
                        }

                        //更新预约单状态
                        var list_appointment = _receiptAppointmentDetailRepository.GetByQuery(q => q.RECEIPT_ID == receiptmodel.RECEIPT_ID && q.APPOINTMENT_STATUS >= (int)AppointmentStatus.Arrived);
                        // Appointments at or beyond Arrived go back to Appointed, and their IDs
                        // are queued for the external notification.
                        if (list_appointment.Count > 0)
                        {
                            list_appointment.ForEach(f =>
                            {
                                f.APPOINTMENT_STATUS = (int)AppointmentStatus.Appointed;
                                this.AutoFillModelData(f);

                                _appointment_ids.Add(f.APPOINTMENT_ID);
                            });
                        }

                        // Recomputes the operation flow from the process list after the arrival
                        // step was reset.
                        receiptmodel.receipt_process.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(receiptid, receiptmodel.receipt_process.RECEIPT_OPERATION_FLOW, receiptprocesslist, "IN");
                        // Records an operation entry for the receipt using the resource keys
                        // passed here.
                        _commonMethod.ReceiptOperationNew(receiptid, string.Empty, "InboundInfoService_000333", "{1}", "InboundInfoService_000120", _workContext, _unitOfWork);
                    }
                    else if (receiptmodel.RECEIPT_STATUS_SC != ReceiptStatus.Arrival)
                    {
                        // Reached for any status other than Arrival or PartArrival; the key's ID
                        // and a localized message are appended and the receipt is left unchanged.
                        resultStr += keyValue[0]?.ToString() + "," + C.R("InboundInfoService_000121");
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from status checks or lookups are turned into an ID-plus-message
                    // entry, which also blocks the commit.
                    resultStr += keyValue[0]?.ToString() + "," + C.R("InboundInfoService_000122") + ":" + ex.Message;
                    continue;
                }
            }
            if (string.IsNullOrEmpty(resultStr))
            {
                // A single commit covers every key, so one failing receipt leaves all the others
                // uncommitted as well.
                _unitOfWork.Commit();
            }

            try
            {
                // The booking system is notified only when the commit above ran.
                if (_appointment_ids.Count > 0 && string.IsNullOrEmpty(resultStr))
                {
                    var para = new SCM.WMS7.Proxy.ApiDataDTO.ChangeAmsOrderDetailStatusArgs()
                    {
                        ChangedDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        Ids = _appointment_ids.ToArray()
                    };

                    // Both calls get the same arguments; if the first throws, the second is
                    // skipped.
                    SCM.WMS7.Proxy.ThirdParty.SCMAMSClinet.GetInstance().AodUnUnload(para);
                    SCM.WMS7.Proxy.ThirdParty.SCMAMSClinet.GetInstance().AodUnThrowOrder(para);
                }
            }
            catch (Exception ex)
            {
                // Notification failures are only logged and never reach the returned string.
                LogEx.LogError(ex.Message);
            }

            // An empty string means every key was reverted and committed.
            return resultStr;
        }

		#endregion
	}
}
