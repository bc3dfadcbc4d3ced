/*
 * Putaway task status strings ASSIGNED, PROCESS_START and WAIT_WORK, each equal to its own name.
 */
namespace SCM.WMS7.DTO.CreateContainer
{
    public static class PUTAWAY_TASK_STATUS
    {
        public const string ASSIGNED = "ASSIGNED";
        public const string PROCESS_START = "PROCESS_START";
        public const string WAIT_WORK = "WAIT_WORK";
    }
}
