/*
 * Stores shipping port locations in memory, grouped first by a dimension key and then by an id
 * within it. Adding keeps the first location given for a dimension and id pair, and later adds for
 * that pair are ignored. Lookups return null when the dimension or the id is absent.
 */
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Cache
{
    public class CacheAssignShippingPortLocData
    {
        Dictionary<string, Dictionary<string, string>> dimensionMap;

        public CacheAssignShippingPortLocData()
        {
            dimensionMap = new Dictionary<string, Dictionary<string, string>>();
        }

        public void AddAssignShippingPortLoc(string dimension, string id, string shippingPortLoc)
        {
            if (!dimensionMap.ContainsKey(dimension))
            {
                dimensionMap.Add(dimension, new Dictionary<string, string> { { id, shippingPortLoc } });
            }
            else
            {
                var dic = dimensionMap[dimension];
                if (!dic.ContainsKey(id))
                {
                    dic.Add(id, shippingPortLoc);
                }
            }
        }

        public string GetShippingPortLoc(string dimension, string id)
        {
            if (!dimensionMap.ContainsKey(dimension))
            {
                return null;
            }
            var dic = dimensionMap[dimension];
            if (!dic.ContainsKey(id))
            {
                return null;
            }

            return dic[id];
        }

        /// <summary>
        /// Reverse filter: returns the id-to-location pairs of one dimension whose location is in
        /// the given list, or null if the dimension was never added. Example: {a: L1, b: L2} with
        /// [L2] gives {b: L2}.
        /// </summary>
        public Dictionary<string, string> GetShippingPortLocMap(string dimension, List<string> shippingPortLocs)
        {
            if (!dimensionMap.ContainsKey(dimension))
            {
                return null;
            }

            return dimensionMap[dimension].Where(x => shippingPortLocs.Contains(x.Value)).ToDictionary(x => x.Key, x => x.Value);
        }
    }

}
