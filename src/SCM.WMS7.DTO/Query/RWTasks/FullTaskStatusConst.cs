/*
 * Holds one task status code under a nested ID class, and its value equals its name.
 */
namespace SCM.WMS7.DTO.Query.RWTasks
{
    public static class FullTaskStatusConst
    {
        public static class ID
        {
            public const string COMPLETED = "COMPLETED";
        }
    }
}
