/*
 * Defines the flags Y and N, each equal to its own letter.
 */
namespace SCM.WMS7.DTO.PETabletStation.PutawayDTO
{
    public static class CoreConst
    {
        public const string Y = "Y";
        public const string N = "N";
    }
}
