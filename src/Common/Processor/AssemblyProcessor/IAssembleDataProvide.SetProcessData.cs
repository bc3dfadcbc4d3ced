/*
 * Receives assembly detail list rows as the data to process.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
    public interface IAssembleDataProvide
    {
        void SetProcessData(List<AssemblyDetailList> data);
    }

}
