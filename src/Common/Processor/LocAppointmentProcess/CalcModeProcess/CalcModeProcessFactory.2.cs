/*
 * Builds the calculation strategy for a mode name by reflection. The class must be named CalcMode
 * followed by the mode, must sit in the base class's namespace, and must take the work context in
 * its constructor.
 */
using System;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;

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
            string typeName = $"{typeof(CalcModeProcessBase).Namespace}.CalcMode{calcMode}";
            // The lookup ignores case, so "ea" resolves to CalcModeEA; with throwOnError false, an
            // unknown name returns null, which the next check handles.
            var type = Type.GetType(typeName, false, true);
            if (type == null)
                throw new BusinessException($"类{typeName}不存在");
            // The as-cast returns null when the found type is not a CalcModeProcessBase subclass.
            return Activator.CreateInstance(type, unity) as CalcModeProcessBase;
        }
    }
}
