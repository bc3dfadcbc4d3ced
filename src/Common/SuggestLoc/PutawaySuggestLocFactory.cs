/*
 * Chooses the suggest-location service by comparing the business type with the ordinal code of
 * PutawayBusinessType.Replenishment. Any other value, null included, gets the plain putaway
 * service.
 */
using Quantum.FrameWorkCore;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.Common.SuggestLoc
{
    /// <summary>
    ///  上架建议库位工厂
    /// </summary>
    public class PutawaySuggestLocFactory
    {
        /// <summary>
        /// The suggest-location service of a putaway strategy's business type: replenishment
        /// strategies get the replenishment service, the others the putaway service.
        /// </summary>
        public static PutawaySuggestLocService CreateInstace(Quantum.Framework.IWmsWorkContext unity, string businessType)
        {
            if (businessType == SCM.WMS7.Service.EnumExtensions.OrdinalCode(SCM.WMS7.DTO.Enum.PutawayBusinessType.Replenishment))
            {
                // ReplenishmentSuggestLocService is returned as a PutawaySuggestLocService, so it
                // derives from it.
                return new ReplenishmentSuggestLocService(unity);
            }
            return new PutawaySuggestLocService(unity);
        }
    }
}
