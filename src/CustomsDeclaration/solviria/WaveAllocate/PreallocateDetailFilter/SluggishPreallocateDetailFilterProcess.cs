/*
 * Keeps every preallocation detail whose SPDL_UDF4 is set, whatever SPDL_UDF2 and SPDL_UDF3 hold.
 */
using Microsoft.AspNetCore.Http;
using Quantum.Applications.Process.GenerateData;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.PreallocateDetailFilter
{
    /// <summary>
    /// 呆滞品
    /// </summary>
    public class SluggishPreallocateDetailFilterProcess : IDataProcess<List<shipping_preallocate_detail>>
    {
        public List<shipping_preallocate_detail> Process(List<shipping_preallocate_detail> data)
        {
            // Both other filters require SPDL_UDF4 empty, so no detail kept here is kept by them.
            return data.Where(n => !string.IsNullOrEmpty(n.SPDL_UDF4)).ToList();
        }
    }
}
