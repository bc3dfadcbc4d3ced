using System.Collections.Generic;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction.PELRIREL
{
    /// <summary>
    /// Uses the PELRIREL putaway strategy with IsEmptyPalletsInStorage switched on and nothing else
    /// changed.
    /// </summary>
    public class PELRIRELEmptyPalletsInStorageFunction: PELRIRELPutawayStrategyFunction
    {
        public PELRIRELEmptyPalletsInStorageFunction(Quantum.Framework.IWmsWorkContext unity)
            : base(unity) { }

        public override List<string> BuildLoc(SuggestLocRequestDTO request)
        {
            return base.BuildLoc(request);
        }

        /// <summary>
        /// Always true here, so the base strategy takes the empty pallet storage path.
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
