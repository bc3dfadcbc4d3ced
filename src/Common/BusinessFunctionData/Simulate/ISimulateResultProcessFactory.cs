/*
 * Factory that returns the result process for a given simulate operation.
 */
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate
{
    public interface ISimulateResultProcessFactory
    {
        ISimulateResultProcess Create(SimulateOperate operate);
    }
}
