/*
 * Declares a factory that returns a preload processor instance and takes no arguments.
 */
namespace SCM.WMS7.Service.Outbound.AllocateNew.PreLoadProcessor
{
    public interface IPreLoadProcessorFactory
    {
        IPreLoadProcessor CreateInstance();
    }
}
