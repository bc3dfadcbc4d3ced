/*
 * Get is 0 and the default; the second member, value 1, has a non-ASCII name.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum AssignWaveLocConvergeStep
    {
        Get,
        波次单指派集货位,
    }
}
