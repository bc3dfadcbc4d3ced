/*
 * Narrows the inherited rule-strategy locations by volume: the cache is loaded with the
 * candidates, gives back those that fit the request, and the result is logged.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.CustomsDeclaration.TELTETEC;
using SCM.WMS7.Service.Common.SuggestLoc.PutawayStrategy;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction
{
    public class TeltetecCustomizePutawayStrategyFunction : PutawayConfigureRuleStrategy
    {
        private LocationVolumeCacheData _locationVolumeCacheData;

        public override List<string> BuildLoc(SuggestLocRequestDTO request)
        {
            List<string> locZoneModels = base.BuildLoc(request);

            if (StringHelper.IsEmpty(locZoneModels))
            {
                // An empty or null base result becomes a new empty list, never null.
                return new List<string>();
            }
            // 计算料箱体积 - 匹配库位容积
            _locationVolumeCacheData.InitData(locZoneModels);
            // InitData is called with this request's candidates before GetSuggestLocs on every
            // call.
            locZoneModels = _locationVolumeCacheData.GetSuggestLocs(request);

            Quantum.FrameWorkCore.Log.LogEx.LogInfo($"通过货位容积过滤货位有{locZoneModels.Count}条,分别是：{string.Join(",", locZoneModels.ToArray())}");

            return locZoneModels;
        }
    }
}
