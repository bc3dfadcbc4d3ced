/*
 * There are five members, numbered 0 to 4, and WaveTask, at 0, is the default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum AssignGridPortType
    {
        WaveTask,
        Wave,
        UnWave,
        BySent,
        ByRecv,
    }
}
