/*
 * Reports a location as available only when the related-data cache, registered with that location
 * and the moving type from Init, says no inventory is moving there; Init must run first so the
 * type is set.
 */
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.DataConstraint
{
    public class InvMoveLocConstraint : IDataConstraint
    {
        ILocInvMovingRelatedData relatedData;
        LocMovingType type;
        public InvMoveLocConstraint(ILocInvMovingRelatedData relatedData)
        {
            this.relatedData = relatedData;
        }

        public void Init(LocMovingType type)
        {
            this.type = type;
        }

        public bool IsAvailable(string locId)
        {
            relatedData.Register(locId, type);
            return !relatedData.IsInvMoving();
        }
    }
}
