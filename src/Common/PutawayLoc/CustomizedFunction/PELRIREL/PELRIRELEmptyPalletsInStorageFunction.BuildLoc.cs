/*
 * Reuses the inherited PELRIREL candidate-location search unchanged and only forces
 * IsEmptyPalletsInStorage to true. Whatever the base strategy does differently for that flag then
 * applies to every request this class handles.
 */
using Quantum.Framework;
using SCM.Contract.WMS7.DTO.RedisCache;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.SuggestLoc.PutawayStrategy;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.SyncFromOut;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction.PELRIREL
{
    /// <summary>
    /// Same as the PELRIREL strategy except that IsEmptyPalletsInStorage is switched on.
    /// </summary>
    public  class PELRIRELEmptyPalletsInStorageFunction: PELRIRELPutawayStrategyFunction
    {
        public PELRIRELEmptyPalletsInStorageFunction(IWmsWorkContext unity):base(unity) { }

        public override List<string> BuildLoc(SuggestLocRequestDTO request)
        {
            return base.BuildLoc(request);
        }

        /// <summary>
        /// Always true regardless of request; since BuildLoc only forwards to the base, this
        /// override is the sole behavioral difference.
        /// </summary>
        protected override bool IsEmptyPalletsInStorage
        {
            get
            {
                return true;
            }
        }
    }
}
