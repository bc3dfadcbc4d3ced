/*
 * Decides during an inventory move whether its target location must be held. Only moves with
 * MOVE_STATUS_SC 20 are checked, and the location is found through the location cache, seeded
 * first with the passed location when one is given.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.Framework.Infrastructure;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public class VerifyLocation
    {
        /// <summary>
        /// 当前业务上下文
        /// </summary>
        private IWmsWorkContext _unity;
        
        /// <summary>
        /// 缓存库位数据信息
        /// </summary>
        private CacheLocationData _cacheLocationData;

        public VerifyLocation(IWmsWorkContext unity)
        {
            _unity = unity;
            _cacheLocationData = unity.Resolve<CacheLocationData>();
        }
        private const string locationType = "虚拟货位";
        public void VerifyIsHoldToLoc(InvMoveEditDTO invMoveEditDTO,Service.Inv.InvMoveOptions options, string loc,location location = null)
        {
            if (invMoveEditDTO.MOVE_STATUS_SC == 20)
            {
                if (location != null)
                {
                    _cacheLocationData.Init(new List<location> { location });
                }
                _cacheLocationData.Register(loc);
                location = _cacheLocationData.GetLocation();
                // A found location not marked with the virtual-location label sets both the
                // options flag and IS_ALLOCATE_HOLD_TO_LOC; an unknown or virtual location changes
                // nothing.
                if (location != null && location.LOCATION_UDF10 != locationType)
                {
                    options.IsHoldToLoc = true;
                    invMoveEditDTO.IS_ALLOCATE_HOLD_TO_LOC ="Y";
                }
            }
        }
    }
}
