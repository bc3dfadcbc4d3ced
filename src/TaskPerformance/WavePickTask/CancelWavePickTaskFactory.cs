/*
 * Chooses the class that undoes a wave pick task for the given operation mode. MakeInstance
 * creates it from the mode name and gets the work context and the task lines as constructor
 * arguments. For the "ShippingOrder" mode, the first line's ids decide which suffix is added.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;

namespace SCM.WMS7.Service.TaskPerformance.WavePickTask
{
    public class CancelWavePickTaskFactory
	{
        public static IWavePickTaskRelatedOrderProcess CreateInstance(IWmsWorkContext unity, string taskOperationMode, List<wave_pick_task_detail> details)
        {
            
            // Only the first detail line is inspected, so details must not be empty. First throws
            // on an empty list. A line with PICK_ID set turns "ShippingOrder" into
            // "ShippingOrderAllocate".
            if(taskOperationMode == "ShippingOrder")
            {
                //指定单据类型
                if (!string.IsNullOrEmpty(details.First().PICK_ID))    //出库单分配下降
                {
                    taskOperationMode += "Allocate";
                }
                else if (!string.IsNullOrEmpty(details.First().PREALLOCATE_ID))//出库预分配
                {
                    taskOperationMode += "PreAllocate";
                }
                else                                                        //出库备货
                {
                    taskOperationMode += "Stockup";
                }
            }

            // The mode and "Process" go to MakeInstance. The classes here follow the naming mode +
            // Process, such as ShippingOrderStockupProcess for "ShippingOrderStockup".
            var process = CommonMethod.MakeInstance<IWavePickTaskRelatedOrderProcess>(null, taskOperationMode, "Process", new object[] { unity, details });
            // An unknown mode yields null. That becomes a BusinessException that names the mode.
            if (process == null)
                throw new BusinessException($"{taskOperationMode}:类型不存在实现");
            return process;
        }
	}
}
