using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.DTO.Query.Log
{
    /// <summary>
    /// The UDF log types (the modules a UdfOperationInfo is logged under, OperationLog.OperationModule):
    /// name → its Description label, for the pick list BaseInfoService.GetAllUdfTypeName gives.
    /// </summary>
    public static class UdfTypeName
    {
        /// <summary>Each OperationModule name with its Description (the name where it has none).</summary>
        public static Dictionary<string, string> TypeName =>
            typeof(global::SCM.WMS7.Service.OperationLog.OperationModule)
                .GetFields(BindingFlags.Public | BindingFlags.Static)
                .ToDictionary(f => f.Name, f => f.GetCustomAttribute<DescriptionAttribute>()?.Description ?? f.Name);
    }
}
