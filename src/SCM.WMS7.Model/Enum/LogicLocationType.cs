/*
 * Enumerates eight storage types numbered 0 to 7 by position, so reordering them changes their
 * values.
 */
namespace SCM.WMS7.Model.Enum
{
    public enum LogicLocationType
    {
        PalletRack,
        FlowRack,
        DriveIn,
        ASRS,
        Single,
        Double,
        PushBack,
        Flat,
    }
}
