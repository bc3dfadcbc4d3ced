/*
 * Keeps preallocation details with SPDL_UDF4 empty and both SPDL_UDF2 and SPDL_UDF3 set.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Applications.Process.GenerateData;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.PreallocateDetailFilter
{
    /// <summary>
    /// 调拨单处理
    /// </summary>
    public class TransferPreallocateDetailFilterProcess : IDataProcess<List<shipping_preallocate_detail>>
    {
        public List<shipping_preallocate_detail> Process(List<shipping_preallocate_detail> data)
        {
            // A detail with SPDL_UDF4 and SPDL_UDF2 both empty passes none of the three filters.
            return data.Where(n => string.IsNullOrEmpty(n.SPDL_UDF4) && !string.IsNullOrEmpty(n.SPDL_UDF2) && !string.IsNullOrEmpty(n.SPDL_UDF3)).ToList();
        }
    }
}
