using System;
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.Outbound.Compute
{
    public static class JALROTORSkuStoreQuery
    {
        /// <summary>The group key of an inventory row: the values of the named fields (CommonMethod.GenerateUniqueKey).</summary>
        public static Func<vinventory_std, string> GetDGroupByKey(List<string> fields)
        {
            var names = (fields ?? new List<string>()).ToArray();
            return inv => CommonMethod.GenerateUniqueKey(inv, names);
        }
    }
}
