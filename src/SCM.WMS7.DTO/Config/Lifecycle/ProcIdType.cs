/*
 * An enum in which SqlStoreProcedure is 0 and AutomationProcedure is 1.
 */
namespace SCM.WMS7.DTO.Config.Lifecycle
{
    public enum ProcIdType
    {
        SqlStoreProcedure,
        AutomationProcedure,
    }
}
