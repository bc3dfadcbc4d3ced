/*
 * Exceute and Cancel both take no arguments and return nothing.
 */
namespace SCM.WMS7.Service.Common.Processor
{
    public interface IDetailProcessor 
    {
        void Exceute();
        void Cancel();
    }
}
