/*
 * Guards and small status updates for warehouse receipts and shipping orders. The two check
 * methods load every process-step row of one receipt or order from the repository resolved for the
 * warehouse id. They find the row whose step code equals execstep and compare it, and the steps
 * ordered before or after it by SEQ_NO, against the mode the flags choose. They throw a
 * BusinessException with a localized message on a mismatch and return normally when the check
 * passes. CheckFunction looks up a customized_function by code and dispatches on its CALL_NAME to
 * one of two methods that mark a shipping_order field "Pass" and commit through the unit of work
 * the caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.POCO.Configration;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WMSEx;
using Quantum.Framework;
using Quantum.Framework.Constant;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Tools;
using Panda.DynamicWebApi.Attributes;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.DTO.GenerateOrder;
using SCM.WMS7.DTO.Import;
using SCM.WMS7.DTO.Messageer;
using SCM.Contract.RoleManage;
using SCM.RoleManage.DTO;
using System.Collections.Concurrent;
using Quantum.FrameWorkCore.CacheEx;
using SCM.WMS7.DTO.Mobile.Receipt;
using SCM.WMS7.DTO.Mobile.Base;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Mobile.DecorationMass;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {

        /// <summary>
        /// Three modes, with IsForward taking precedence over IsCheckComplete. Forward requires the
        /// step to have left New and no later step to have left New. The default IsCheckComplete
        /// mode requires the step not to be Complete and every earlier step to be Complete. With
        /// both flags false, the step must not be Complete and earlier steps only need to have left
        /// New. For steps at SEQ_NO 1 and 2 where step 1 has left New but is not Complete, checking
        /// step 2 throws in the default mode but passes with both flags false.
        /// </summary>
        public static void CheckReceiptStatus(string receiptid, int execstep, bool IsForward = false, bool IsCheckComplete = true, string whid = "")
        {
            // whid picks which container resolves the repository. The rows are loaded once and
            // every later filter runs in memory. A receipt with no rows leaves the step lookup
            // null, so the first exception below is thrown in every mode.
            var statuslist = UnityTool.GetUnityContainer(whid).Resolve<CrudRepository<receipt_process_list>>().GetByQuery(q => q.RECEIPT_ID == receiptid).ToList();
            if (IsForward)
            {
                // If several rows share the same step code, the first one returned is used as the
                // current step.
                var nowstatusModel = statuslist.FirstOrDefault(f => f.EXECUTE_RPSTEP_SC == execstep);
                if (nowstatusModel == null)
                {
                    throw new BusinessException(C.R("Processor_BillingPayStatement_000008"));
                }
                else if (nowstatusModel.PROCESS_STATUS == ProcessStatus.New)
                {
                    throw new BusinessException(string.Format(C.R("Common_000025"), nowstatusModel.EXECUTE_RPSTEP_DESCR, nowstatusModel == null ? "" : nowstatusModel.EXECUTE_RPSTEP_DESCR));
                }
                else if (statuslist.Where(w => w.SEQ_NO > nowstatusModel.SEQ_NO && w.PROCESS_STATUS > ProcessStatus.New).FirstOrDefault() != null)
                {
                    // The same filter is run again to fetch the blocking step's description, with
                    // the current step's description as the second argument.
                    throw new BusinessException(string.Format(C.R("Common_000026"), statuslist.Where(w => w.SEQ_NO > nowstatusModel.SEQ_NO && w.PROCESS_STATUS > ProcessStatus.New).FirstOrDefault().EXECUTE_RPSTEP_DESCR, nowstatusModel == null ? "" : nowstatusModel.EXECUTE_RPSTEP_DESCR));
                }
            }
            else if (IsCheckComplete)
            {
                var nowstatusModel = statuslist.FirstOrDefault(f => f.EXECUTE_RPSTEP_SC == execstep);
                if (nowstatusModel == null)
                {
                    throw new BusinessException(C.R("Processor_BillingPayStatement_000008"));
                }
                else if (nowstatusModel.PROCESS_STATUS == ProcessStatus.Complete)
                {
                    throw new BusinessException(string.Format(C.R("Common_000027"), nowstatusModel.EXECUTE_RPSTEP_DESCR, nowstatusModel == null ? "" : nowstatusModel.EXECUTE_RPSTEP_DESCR));
                }
                else if (statuslist.Where(w => w.SEQ_NO < nowstatusModel.SEQ_NO && w.PROCESS_STATUS < ProcessStatus.Complete).FirstOrDefault() != null)
                {
                    throw new BusinessException(string.Format(C.R("Common_000028"), statuslist.Where(w => w.SEQ_NO < nowstatusModel.SEQ_NO && w.PROCESS_STATUS < ProcessStatus.Complete).FirstOrDefault().EXECUTE_RPSTEP_DESCR, nowstatusModel == null ? "" : nowstatusModel.EXECUTE_RPSTEP_DESCR));
                }
            }
            else
            {
                var nowstatusModel = statuslist.FirstOrDefault(f => f.EXECUTE_RPSTEP_SC == execstep);
                if (nowstatusModel == null)
                {
                    throw new BusinessException(C.R("Processor_BillingPayStatement_000008"));
                }
                else if (nowstatusModel.PROCESS_STATUS == ProcessStatus.Complete)
                {
                    throw new BusinessException(string.Format(C.R("Common_000027"), nowstatusModel.EXECUTE_RPSTEP_DESCR, nowstatusModel == null ? "" : nowstatusModel.EXECUTE_RPSTEP_DESCR));
                }
                else if (statuslist.Where(w => w.SEQ_NO < nowstatusModel.SEQ_NO && w.PROCESS_STATUS == ProcessStatus.New).FirstOrDefault() != null)
                {
                    throw new BusinessException(string.Format(C.R("Common_000028"), statuslist.Where(w => w.SEQ_NO < nowstatusModel.SEQ_NO && w.PROCESS_STATUS == ProcessStatus.New).FirstOrDefault().EXECUTE_RPSTEP_DESCR, nowstatusModel == null ? "" : nowstatusModel.EXECUTE_RPSTEP_DESCR));
                }
            }
        }

        /// <summary>
        /// Same three modes and order of checks as the receipt version, but over
        /// shipping_process_list rows keyed by ORDER_ID and the OPSTEP step fields. With both flags
        /// false and an earlier step still New, the message key used is Common_000030 rather than
        /// Common_000028.
        /// </summary>
        public static void CheckShippingOrderStatus(string orderid, int execstep, bool IsForward = false, bool IsCheckComplete = true, string whid = "")
        {
            // Rows for the order are materialized here, so the SEQ_NO comparisons below run on
            // this list.
            var statuslist = UnityTool.GetUnityContainer(whid).Resolve<CrudRepository<shipping_process_list>>().GetByQuery(q => q.ORDER_ID == orderid).ToList();
            if (IsForward)
            {
                var nowstatusModel = statuslist.FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == execstep);
                if (nowstatusModel == null)
                {
                    throw new BusinessException(C.R("Processor_BillingPayStatement_000008"));
                }
                else if (nowstatusModel.PROCESS_STATUS == ProcessStatus.New)
                {
                    throw new BusinessException(string.Format(C.R("Common_000025"), nowstatusModel.EXECUTE_OPSTEP_DESCR, nowstatusModel == null ? "" : nowstatusModel.EXECUTE_OPSTEP_DESCR));
                }
                else if (statuslist.Where(w => w.SEQ_NO > nowstatusModel.SEQ_NO && w.PROCESS_STATUS > ProcessStatus.New).FirstOrDefault() != null)
                {
                    throw new BusinessException(string.Format(C.R("Common_000026"), statuslist.Where(w => w.SEQ_NO > nowstatusModel.SEQ_NO && w.PROCESS_STATUS > ProcessStatus.New).FirstOrDefault().EXECUTE_OPSTEP_DESCR, nowstatusModel == null ? "" : nowstatusModel.EXECUTE_OPSTEP_DESCR));
                }
            }
            else if (IsCheckComplete)
            {
                var nowstatusModel = statuslist.FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == execstep);
                if (nowstatusModel == null)
                {
                    throw new BusinessException(C.R("Processor_BillingPayStatement_000008"));
                }
                else if (nowstatusModel.PROCESS_STATUS == ProcessStatus.Complete)
                {
                    throw new BusinessException(string.Format(C.R("Common_000027"), nowstatusModel.EXECUTE_OPSTEP_DESCR, nowstatusModel == null ? "" : nowstatusModel.EXECUTE_OPSTEP_DESCR));
                }
                else if (statuslist.Where(w => w.SEQ_NO < nowstatusModel.SEQ_NO && w.PROCESS_STATUS < ProcessStatus.Complete).FirstOrDefault() != null)
                {
                    throw new BusinessException(string.Format(C.R("Common_000028"), statuslist.Where(w => w.SEQ_NO < nowstatusModel.SEQ_NO && w.PROCESS_STATUS < ProcessStatus.Complete).FirstOrDefault().EXECUTE_OPSTEP_DESCR, nowstatusModel == null ? "" : nowstatusModel.EXECUTE_OPSTEP_DESCR));
                }
            }
            else
            {
                var nowstatusModel = statuslist.FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == execstep);
                if (nowstatusModel == null)
                {
                    throw new BusinessException(C.R("Processor_BillingPayStatement_000008"));
                }
                else if (nowstatusModel.PROCESS_STATUS == ProcessStatus.Complete)
                {
                    throw new BusinessException(string.Format(C.R("Common_000027"), nowstatusModel.EXECUTE_OPSTEP_DESCR, nowstatusModel == null ? "" : nowstatusModel.EXECUTE_OPSTEP_DESCR));
                }
                else if (statuslist.Where(w => w.SEQ_NO < nowstatusModel.SEQ_NO && w.PROCESS_STATUS == ProcessStatus.New).FirstOrDefault() != null)
                {
                    throw new BusinessException(string.Format(C.R("Common_000030"), statuslist.Where(w => w.SEQ_NO < nowstatusModel.SEQ_NO && w.PROCESS_STATUS == ProcessStatus.New).FirstOrDefault().EXECUTE_OPSTEP_DESCR, nowstatusModel == null ? "" : nowstatusModel.EXECUTE_OPSTEP_DESCR));
                }
            }
        }

        /// <summary>
        /// Does nothing when functioncode has no customized_function row or its CALL_NAME is null
        /// or empty. A CALL_NAME matching neither case is also ignored.
        /// </summary>
        public static void CheckFunction(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, DTO_LOGIN_USER_INFO user, string functioncode, string id)
        {

            var modle = unity.Resolve<CrudRepository<customized_function>>().GetByID(functioncode);
            if (modle != null && !string.IsNullOrEmpty(modle.CALL_NAME))
            {
                // Dispatch is by exact string match on CALL_NAME, so a new handler needs its own
                // case here and a matching stored name.
                switch (modle.CALL_NAME)
                {
                    case "CustomerStatusChcekWLC":
                        CustomerStatusChcekWLC(unity, _unitofWork, user, id);
                        break;

                    case "InspectStatusChcekWLC":
                        InspectStatusChcekWLC(unity, _unitofWork, user, id);
                        break;

                    default:
                        break;
                }

            }
        }
        /// <summary>
        /// Writes "Pass" into CUSTOMER_STATUS_SC of the shipping_order whose SHIPPING_ORDER_ID
        /// equals id, then commits through the passed unit of work. Any other changes pending in
        /// that unit of work are committed with it.
        /// </summary>
        public static void CustomerStatusChcekWLC(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, DTO_LOGIN_USER_INFO user, string id)
        {
            var shipping_orderRepository = unity.Resolve<CrudRepository<shipping_order>>();
            // All matching orders are materialized before the first is taken.
            var model = shipping_orderRepository.GetByQuery(s => s.SHIPPING_ORDER_ID == id).ToList().FirstOrDefault();
            model.CUSTOMER_STATUS_SC = "Pass";
            shipping_orderRepository.Update(model);
            _unitofWork.Commit(true);
        }
        /// <summary>
        /// Same flow as CustomerStatusChcekWLC, but it sets INSPECT_STATUS_SC to "Pass" and
        /// commits.
        /// </summary>
        public static void InspectStatusChcekWLC(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, DTO_LOGIN_USER_INFO user, string id)
        {
            var shipping_orderRepository = unity.Resolve<CrudRepository<shipping_order>>();
            var model = shipping_orderRepository.GetByQuery(s => s.SHIPPING_ORDER_ID == id).ToList().FirstOrDefault();
            model.INSPECT_STATUS_SC = "Pass";
            shipping_orderRepository.Update(model);
            _unitofWork.Commit(true);
        }



    }
}
