using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.DTO.Other
{
    /// <summary>The rule fields that are checked against the SKU list (v_sku_list): its column names.</summary>
    public static class RuleFieldCheckEntity
    {
        public static readonly List<string> RuleFieldNeedCheck = typeof(v_sku_list).GetProperties().Select(p => p.Name).ToList();
    }
}
