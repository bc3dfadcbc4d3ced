/*
 * Builds lots for a list of AssemblyDetailList entries through a single void call.
 */
using System.Collections.Generic;
using SCM.WMS7.Service.Common.Processor.AssemblyProcessor;

namespace SCM.WMS7.Service.Common.Processor.GenerateAssemblyOrderProcessor
{
    public interface IAssemblyDetailBuildLotProcess
    {
        void BuildLot(List<AssemblyDetailList> data);
    }
}
