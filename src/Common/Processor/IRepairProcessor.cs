/*
 * Single-method contract that repairs whatever the given id identifies.
 */
namespace SCM.WMS7.Service.Common.Processor
{
    public interface IRepairProcessor
    {
        void Repair(string id);
    }
}
