/*
 * Declares no members, so an instance holds no data.
 */
namespace SCM.WMS7.DTO.Other.WareHouse
{
    public class InvSerialMoveDTO
    {
    }
}
