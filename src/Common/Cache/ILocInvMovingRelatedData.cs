/*
 * Register takes a location and a LocMovingType; IsInvMoving answers for that pair.
 */
namespace SCM.WMS7.Service.Common.Cache
{
    public interface ILocInvMovingRelatedData
    {
        void Register(string locId, LocMovingType type);

        bool IsInvMoving();
    }
}
