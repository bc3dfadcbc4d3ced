/*
 * Holds the MoveProcessing classification code, whose value equals its name.
 */
namespace SCM.WMS7.DTO.Inv.MoveSave
{
    public static class LockClassificationCode
    {
        public const string MoveProcessing = "MoveProcessing";
    }
}
