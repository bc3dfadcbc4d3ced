/*
 * GetWarehouseConfig looks in a private dictionary keyed by warehouse id and calls
 * CommonMethod.GetWHConfigByWHGID only when the key is absent, storing whatever comes back, null
 * included, before returning it.
 */
using System.Collections.Generic;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.DTO.CustomsDeclaration.Solviria
{
    /// <summary>Warehouse configurations, read once per warehouse for the life of the instance.</summary>
    public class ConfigRelatedData : IConfigRelatedData
    {
        private readonly Dictionary<string, WHConfigQueryDTO> configs = new Dictionary<string, WHConfigQueryDTO>();

        public WHConfigQueryDTO GetWarehouseConfig(string wH_GID)
        {
            // Dictionary keys cannot be null, so a null id is stored under the empty-string key
            // and shares that entry with an explicit empty id.
            var key = wH_GID ?? string.Empty;
            if (!configs.TryGetValue(key, out var config))
            {
                // The original id, not the substituted key, goes to the lookup; a null result is
                // still cached, so TryGetValue finds it next time and the lookup is not repeated.
                config = CommonMethod.GetWHConfigByWHGID(wH_GID);
                configs[key] = config;
            }
            return config;
        }
    }
}
