/*
 * Adds a SetConstraintQty hook for constraints whose limit comes from a setting value instead of a
 * location field; the builder calls it for decimal settings.
 */
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.SuggestLoc.Constraint
{
    public abstract class SuggectLocQtyConstraintBase : SuggectLocConstraintBase
    {
        public abstract void SetConstraintQty(decimal qty);
        protected SuggectLocQtyConstraintBase(ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request) : base(locInvVaildition, request)
        {
            // Every subclass that does not overwrite this name reports the same ConstraintName.
            this._nowConstraintName = "SuggectLocQty";
        }
    }
}
