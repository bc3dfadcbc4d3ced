/*
 * PreReceiving is 0, so it is what an unset field of this type holds.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum ArrivalMode
    {
        PreReceiving,
        RegistArrival,
        EquipmentArrival,
    }
}
