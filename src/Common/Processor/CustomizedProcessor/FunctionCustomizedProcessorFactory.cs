/*
 * Resolves the customized inbound or outbound flow processor for a receipt, order or button. The
 * lookup finds the earliest unfinished process step, follows its owner setting, and instantiates
 * through reflection the class named by that setting's check function. Every miss along the way
 * returns null instead of throwing: no open step, a step not New or Processing, no setting, or no
 * matching class.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExpressionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.CustomizedProcessor
{
    public partial class FunctionCustomizedProcessorFactory : ICustomizedProcessorFactory
    {
        /// <summary>
        /// Passed to every created processor's constructor.
        /// </summary>
        private IWmsWorkContext unity;
        /// <summary>
        /// Used for every lookup in this factory.
        /// </summary>
        private CrudRepositoryBase repo;

        public FunctionCustomizedProcessorFactory(IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            this.unity = unity;
            this.repo = repo;
        }

        /// <summary>
        /// The customized processor of the setting's check function: the class of this namespace named by the function's CALL_NAME
        /// (customized_function of CHECK_FUNCTION; the CHECK_FUNCTION itself when it has none), built with the work context and
        /// given the setting as its Customized seed; null when the setting or the class is missing.
        /// </summary>
        private T CreateFlow<T>(string checkFunction, SCM.WMS7.DTO.Other.CustomizedOptional customized) where T : class
        {
            if (string.IsNullOrEmpty(checkFunction))
            {
                return null;
            }
            var name = repo.GetByID<customized_function>(checkFunction)?.CALL_NAME;
            // No assembly name is given, so the runtime only searches this assembly and the core
            // library; matching ignores case, and an unknown name yields null rather than an
            // exception.
            var type = Type.GetType(typeof(ICustomizedProcessor).Namespace + "." + (string.IsNullOrEmpty(name) ? checkFunction : name), false, true);
            // The class needs a public constructor taking the work context, or Activator throws; a
            // class that is not a T comes back null through the as cast.
            var processor = type == null ? null : Activator.CreateInstance(type, unity) as T;
            // Only ICustomizedProcessor implementations receive the seed, and its Id is what their
            // Customized getter later matches against.
            if (processor is ICustomizedProcessor customizedProcessor)
            {
                customizedProcessor.Customized = customized;
            }
            return processor;
        }

        private IInboundFlowProcessor CreateInboundFlow(owner_rp_setting_udf setting)
        {
            // Inbound seeds use CHECK_FUNCTION as Id, which is the field the inbound base class
            // matches on.
            return setting == null ? null : CreateFlow<IInboundFlowProcessor>(setting.CHECK_FUNCTION, new SCM.WMS7.DTO.Other.CustomizedOptional { Id = setting.CHECK_FUNCTION, StepDescr = setting.EXECUTE_STEP_DESCR });
        }

        private IOutboundFlowProcessor CreateOutboundFlow(owner_op_setting_udf setting)
        {
            // Outbound seeds use BUTTON_NAME as Id, which is the field the outbound base class
            // matches on.
            return setting == null ? null : CreateFlow<IOutboundFlowProcessor>(setting.CHECK_FUNCTION, new SCM.WMS7.DTO.Other.CustomizedOptional { Id = setting.BUTTON_NAME, StepDescr = setting.EXECUTE_STEP_DESCR });
        }

        public IInboundFlowProcessor CreateInboundFlow(string id)
        {
            // The first unfinished process line by SEQ_NO is the current step of the receipt.
            var inStatus = repo.GetQueryableByQuery<receipt_process_list>(n => n.RECEIPT_ID == id && n.PROCESS_STATUS != ProcessStatus.Complete)
                               .OrderBy(n => n.SEQ_NO)
                               .FirstOrDefault();
            // Only a step that is New or Processing may get a processor; any other status returns
            // null.
            if (inStatus == null || inStatus.PROCESS_STATUS.IsNotIn(ProcessStatus.New, ProcessStatus.Processing))
            {
                return null;
            }

            // Takes the first receipt_process GUID, which keys the owner setting.
            var rp_guid = repo.GetQueryableByQuery<receipt_process>(n => n.RECEIPT_ID == id)
                              .Select(n => n.ORPS_GUID)
                              .FirstOrDefault();

            var response = repo.Get<owner_rp_setting_udf>(n => n.ORPS_GUID == rp_guid);

            return CreateInboundFlow(response);
        }

        public IOutboundFlowProcessor CreateOutboundFlow(string id)
        {
            // A button counts only if its setting has a non-empty check function.
            var response = repo.Get<owner_op_setting_udf>(n => n.BUTTON_NAME == id && !string.IsNullOrEmpty(n.CHECK_FUNCTION));
            return CreateOutboundFlow(response);
        }

        public IOutboundFlowProcessor CreateOutboundFlow(string orderId, QueryModel setting)
        {
            var nextProcess = repo.GetQueryableByQuery<shipping_process_list>(n => n.ORDER_ID == orderId && n.PROCESS_STATUS != ProcessStatus.Complete)
                                  .OrderBy(n => n.SEQ_NO)
                                  .FirstOrDefault();

            if (nextProcess == null || nextProcess.PROCESS_STATUS.IsNotIn(ProcessStatus.New, ProcessStatus.Processing))
            {
                return null;
            }

            var op_guid = repo.GetQueryableByQuery<shipping_process>(n => n.ORDER_ID == orderId)
                              .Select(n => n.OOPS_GUID)
                              .FirstOrDefault();

            var ownerOPSettingUdfQuery = repo.GetQueryableByQuery<owner_op_setting_udf>(n => n.OOPS_GUID == op_guid);
            // The caller's optional query further narrows the candidate settings.
            if (setting != null)
            {
                ownerOPSettingUdfQuery = ownerOPSettingUdfQuery.Where(setting);
            }

            // The filter runs in memory because the string step code is converted to decimal; "30"
            // matches step 30, and a non-numeric code would make Convert throw.
            var unCompletedOperation = ownerOPSettingUdfQuery.ToList()
                                                             .Where(n => Convert.ToDecimal(n.EXECUTE_STEP_CODE) == nextProcess.EXECUTE_OPSTEP_SC)
                                                             .FirstOrDefault();
            return CreateOutboundFlow(unCompletedOperation);
        }
    }
}
