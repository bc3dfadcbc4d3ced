/*
 * Receives a list of stockup guids as the data to process.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
    public interface IAssemblyCancelStockupDataProvide
    {
        void SetProcessData(List<string> stockupGuids);
    }
}
