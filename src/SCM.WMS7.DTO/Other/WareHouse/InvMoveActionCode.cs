/*
 * Integer action codes; Create is 0, the same as an int's default.
 */
namespace SCM.WMS7.DTO.Other.WareHouse
{
    public static class InvMoveActionCode
    {
        public const int Create = 0;
    }
}
