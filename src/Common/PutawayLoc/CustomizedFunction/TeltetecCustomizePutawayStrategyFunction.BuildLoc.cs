/*
 * Takes the candidates from the inherited rule strategy and narrows them through a
 * LocationVolumeCacheData helper, which is loaded with the candidates and then asked for
 * suggestions for the request; the resulting count and list are logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.SuggestLoc.PutawayStrategy;
using SCM.WMS7.Service.CustomsDeclaration.TELTETEC;
using Quantum.Framework;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction
{
    // 定制化上架策略

    public class TeltetecCustomizePutawayStrategyFunction : PutawayConfigureRuleStrategy
    {
        /// <summary>
        /// Resolved once in the constructor and reused, so its data is replaced on each BuildLoc
        /// call.
        /// </summary>
        LocationVolumeCacheData _locationVolumeCacheData;

        public TeltetecCustomizePutawayStrategyFunction(IWmsWorkContext unity) : base(unity)
        {
            _locationVolumeCacheData = unity.Resolve<LocationVolumeCacheData>();
        }

        public override List<string> BuildLoc(SuggestLocRequestDTO request)
        {
            var locs = base.BuildLoc(request);

            if (locs.IsEmpty())
                return new List<string>();

            // Must be loaded with the current candidates before GetSuggestLocs is asked for this
            // request.
            _locationVolumeCacheData.InitData((locs));

            locs = _locationVolumeCacheData.GetSuggestLocs(request);

            LogEx.LogInfo(string.Format("通过货位容积过滤货位有{0}条,分别是：{1}",locs.Count,string.Join(",",locs.ToArray())));

            return locs;
        }

    }
}
