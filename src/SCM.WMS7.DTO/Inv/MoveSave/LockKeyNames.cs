/*
 * Holds the MoveProcessingDescr key name, whose value equals its name.
 */
namespace SCM.WMS7.DTO.Inv.MoveSave
{
    public static class LockKeyNames
    {
        public const string MoveProcessingDescr = "MoveProcessingDescr";
    }
}
