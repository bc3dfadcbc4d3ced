using System;
using Quantum.Framework;

namespace SCM.WMS7.DTO.Edit.CrossBorder
{
    public static class SystemDate
    {
        /// <summary>The warehouse system's current date and time, as the work context gives it.</summary>
        public static DateTime GetSystemDateNow(IWmsWorkContext workContext)
        {
            return workContext.SysDate;
        }
    }
}
