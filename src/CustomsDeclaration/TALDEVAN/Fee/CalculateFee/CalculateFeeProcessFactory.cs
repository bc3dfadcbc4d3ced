/*
 * Chooses a fee calculator from a billing unit. The constructor flips the fixed unit table into an
 * alias-to-customs-unit lookup: kg maps to KG, and t and to map to T. CreateInstance lowercases
 * the unit, gets or creates the calculator for that alias, then sets the sku from the owner cache
 * and the unit as given. Calculators are cached per alias and reused, so a later CreateInstance
 * with the same alias resets the object an earlier call returned.
 */
using Quantum.Framework;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.TALDEVAN.Fee.CalculateFee
{
    /// <summary>
    /// 计算费用的工厂
    /// </summary>
    public partial class CalculateFeeProcessFactory
    {
        private IWmsWorkContext _unity;

        private CacheOwnerInfo _cacheOwnerInfo;

        /// <summary>
        /// 海关单位与特殊客户1201的单位映射
        /// </summary>
        private Dictionary<string, string> _uomMap;

        private Dictionary<string, ICalculateFeeProcess> _serviceMap;

        /// <summary>
        /// The lowercase aliases, not the customs units.
        /// </summary>
        public List<string> AllUomIds => _uomMap.Keys.ToList();

        /// <summary>
        /// 创建工厂
        /// </summary>
        /// <param name="cacheOwnerInfo">提高緩存效率</param>
        public CalculateFeeProcessFactory(IWmsWorkContext unity, CacheOwnerInfo cacheOwnerInfo)
        {
            _unity = unity;
            _cacheOwnerInfo = cacheOwnerInfo;

            _uomMap = ReverseMap(GetUomMap());
            _serviceMap = new Dictionary<string, ICalculateFeeProcess>();
        }

        private Dictionary<string, List<string>> GetUomMap()
        {
            return new Dictionary<string, List<string>>()
            {
                { "KG",new List<string>
                    {
                        "kg"
                    }
                },
                 { "T",new List<string>
                    {
                        "t"
                        ,"to"
                    }
                },
                
            };
        }

        /// <summary>
        /// 转换MAP
        /// </summary>
        private Dictionary<TValue, TKey> ReverseMap<TKey, TValue>(Dictionary<TKey, List<TValue>> map)
        {
            Dictionary<TValue, TKey> result = new Dictionary<TValue, TKey>();
            foreach (var item in map)
            {
                foreach (var subItem in item.Value)
                {
                    // If an alias appeared under two customs units, the first one met would keep
                    // it.
                    if (!result.ContainsKey(subItem))
                    {
                        result.TryAdd(subItem, item.Key);
                    }
                }
            }

            return result;
        }

        /// <param name="uomId">单位：对仓单位</param>
        public ICalculateFeeProcess CreateInstance(string ownerId, string skuId, string uomId)
        {
            // Lookup is case-insensitive through ToLower, but the unit stored on the calculator
            // keeps the caller's case: TO finds CalculateFeeByTProcess and stores TO.
            var service = GetService(uomId.ToLower());
            service.SetUomId(uomId);

            var sku = _cacheOwnerInfo.GetSku(ownerId, skuId);
            service.SetSku(sku);
            return service;
        }

        /// <summary>
        /// The fee process of the customs unit that the unit alias maps to, one per alias.
        /// </summary>
        private ICalculateFeeProcess GetService(string uomId)
        {
            if (_serviceMap.TryGetValue(uomId, out var service))
            {
                return service;
            }
            if (!_uomMap.TryGetValue(uomId, out var customsUom))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException($"不支持的计费单位:{uomId}");
            }
            // Any alias that maps to something other than KG gets the ton calculator; with the
            // current table that is T.
            service = customsUom == "KG" ? new CalculateFeeByKGProcess() : new CalculateFeeByTProcess();
            _serviceMap.Add(uomId, service);
            return service;
        }
    }
}
