/*
 * Holds the MOVE code, whose value equals its name.
 */
namespace SCM.WMS7.DTO.Inv.MoveSave
{
    public static class CODE
    {
        public const string MOVE = "MOVE";
    }
}
