/*
 * Declares StatusType, an enum whose only member EquipmentStatus has value zero.
 */
namespace SCM.WMS7.Service.BaseData
{
    public enum StatusType
    {
        EquipmentStatus,
    }
}
