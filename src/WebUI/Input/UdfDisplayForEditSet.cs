/*
 * Caches each model's UDF edit-display settings by name. A hit returns the stored list; a miss
 * posts to the configuration API and stores the list it returns. An empty name or a failed call
 * gives a new empty list that is not stored, so the next call asks the API again.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI.UDF;
using SCM.WMS7.DTO.Api.DBill;
using SCM.WMS7.Proxy;
using SCM.WMS7.Proxy.ApiClientEx;

namespace SCM.WMS7.Service.WebUI.Input
{
    /// <summary>The UDF display-for-edit settings of the models, read from the configuration service once per model.</summary>
    public static class UdfDisplayForEditSet
    {
        /// <summary>
        /// Keyed by the short assembly-qualified name. Nothing here removes or replaces an entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<UdfDisplayForEdit>> cache = new ConcurrentDictionary<string, List<UdfDisplayForEdit>>();

        /// <summary>The settings of the model named by its short assembly-qualified name (cached; a failed read is not cached).</summary>
        public static List<UdfDisplayForEdit> GetUdfEditInCache(string shortAssemblyQualifiedName)
        {
            if (string.IsNullOrEmpty(shortAssemblyQualifiedName))
            {
                return new List<UdfDisplayForEdit>();
            }
            if (cache.TryGetValue(shortAssemblyQualifiedName, out var list))
            {
                return list;
            }
            var query = new UdfDisplayForEditEx
            {
                tn = shortAssemblyQualifiedName,
                UdfDisplayForEditList = new List<UdfDisplayForEdit>(),
                ListButton = new List<UdfButton>()
            };
            var result = ApiClient.Post<UdfDisplayForEditEx, UdfDisplayForEditEx>(PublicConst.ConfigrationApiUrl, "Udf/QueryUdfConfig", query, "");
            if (result == null || !result.Success || result.v == null)
            {
                return new List<UdfDisplayForEdit>();
            }
            // A null list in the reply is stored as an empty list, so that model is not asked for
            // again.
            list = (result.v.UdfDisplayForEditList ?? new List<UdfDisplayForEdit>()).ToList();
            // When two threads miss at once, GetOrAdd keeps the list stored first, and both
            // callers get that same list.
            return cache.GetOrAdd(shortAssemblyQualifiedName, list);
        }
    }
}
