/*
 * Turns a calc-mode string into a processor. It appends the string to "CalcMode" in the base
 * class's namespace and resolves the type ignoring case, so "ea" yields CalcModeEA. A name with no
 * matching class throws a business error.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using System;

namespace SCM.WMS7.Service.Common.Processor.LocAppointmentProcess.CalcModeProcess
{
    public class CalcModeProcessFactory
    {
        private IWmsWorkContext unity;
        public CalcModeProcessFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        public CalcModeProcessBase Create(string calcMode)
        {
            var type_name = $"{typeof(CalcModeProcessBase).Namespace}.CalcMode" + calcMode;
            var type = Type.GetType(type_name, false, true);
            if (type == null)
            {
                throw new BusinessException($"类{type_name}不存在");
            }
            // The type must have a constructor that takes one IWmsWorkContext, as the shown
            // subclasses do.
            return Activator.CreateInstance(type, unity) as CalcModeProcessBase;
        }
    }
}
