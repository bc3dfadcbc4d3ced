/*
 * Chooses the detail handler for a task rule by reflection: the class name is built from the
 * rule's bill type and execute mode, and that class is created with the work context.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using System;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess
{
    public class DetailProcessFactory
    {
        private IWmsWorkContext unity;

        public DetailProcessFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        public DetailProcessBase Create(generate_task_rule rule)
        {
            // E.g. a BILL_TYPE and EXCUTE_MODE that concatenate to AssemblyOrderAllocated give
            // AssemblyOrderAllocatedDetailProcess; the lookup ignores case and returns null
            // instead of throwing when no such type exists.
            var className = typeof(DetailProcessBase).Namespace + "." + rule.BILL_TYPE + rule.EXCUTE_MODE + "DetailProcess";
            var type = Type.GetType(className, false, true);
            if (type == null)
            {
                throw new BusinessException("类" + className + "不存在");
            }
            return Activator.CreateInstance(type,unity) as DetailProcessBase;
        }
    }
}
