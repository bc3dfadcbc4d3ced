/*
 * Stores a suggested putaway location for a putaway detail in the work context's
 * LocationVolumeCacheData. SetUnity must run before Exceute, because the cache is only resolved
 * there.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.CustomsDeclaration.TELTETEC;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.PutawayLoc;

namespace SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Putaway
{
    /// <summary>
    /// 缓存储位建议库位
    /// </summary>
    public class CachePutawayDetailSuggestLocProcess : IPutawayDetailSuggestLocProcess
	{
		/// <summary>
		/// The work context's location volume cache, set by SetUnity before Exceute.
		/// </summary>
		private LocationVolumeCacheData _locationVolumeCacheData;
		public CachePutawayDetailSuggestLocProcess()
		{

		}
		public void SetUnity(IWmsWorkContext unity)
		{
			_locationVolumeCacheData = unity.Resolve<LocationVolumeCacheData>();
		}

		public void Exceute(putaway_detail putawayDetail, string loc)
		{
			// Passes the detail and location to the cache unchanged.
			_locationVolumeCacheData.CacheLpnSuggestLoc(putawayDetail, loc);
		}
	}
}
