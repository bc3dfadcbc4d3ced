/*
 * Holds the constant PROCESS_ID, a string equal to its name.
 */
namespace SCM.WMS7.DTO.Config.Lifecycle
{
    public class LifeCycleDTO
    {
        public const string PROCESS_ID = "PROCESS_ID";
    }
}
