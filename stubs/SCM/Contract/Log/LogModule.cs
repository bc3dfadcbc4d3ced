// Stand-in for another system of the suite (SCM.Contract.Log), which can't be had: the module an event log entry belongs to.
namespace SCM.Contract.Log
{
    public enum LogModule
    {
        WMS
    }
}
