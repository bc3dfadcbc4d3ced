/*
 * Runs a load step forward: Exceute calls the shared flow, and the update hooks here stamp the
 * step's dates and set LOAD_STATUS to the step's code.
 */
using Quantum.Framework;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using System;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;

namespace SCM.WMS7.Service.Outbound.LoadOrder.Processor
{
    public abstract class LoadOrderExecuteFlowAbstratorProcessor : LoadOrderFlowAbstratorProcessor, ILoadOrderFlowProcessor
    {
        protected LoadOrderExecuteFlowAbstratorProcessor(
            IWmsWorkContext unity, ILoadOrderRelatedData relatedData, UnitOfWorkWrap<scmwmsContext> unitOfWork, NextNumGenService nextNumberGenService,
            BaseService fillService
            ) : base(unity, relatedData, unitOfWork, nextNumberGenService, fillService)
        {
        }


        /// <summary>
        /// 流程数据处理[执行]
        /// </summary>
        public void Exceute(string id)
        {
            Process(id);
        }

        protected override void UpdateOrderProcess()
        {
            var status = OrderProcess;

            // The begin date is set only on the first run, while the end date is overwritten on
            // every run, so repeating a step moves only its end.
            if (status.EXECUTE_B_DATE == null)
            {
                status.EXECUTE_B_DATE = DateTime.Now;
            }

            status.EXECUTE_E_DATE = DateTime.Now;
        }

        protected override void UpdateOrderStatus()
        {
            // The status is written after the dates and equals the step's code as text.
            Order.LOAD_STATUS = Step.ToString();
        }
    }
}
