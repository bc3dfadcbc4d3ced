/*
 * Base processor contract: execute against a single id string.
 */
namespace SCM.WMS7.Service.Common.Processor
{
    public interface IProcessor
    {
        void Exceute(string id);
    }
}
