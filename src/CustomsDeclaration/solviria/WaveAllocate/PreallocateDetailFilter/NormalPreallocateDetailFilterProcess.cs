/*
 * Keeps the preallocation details for ordinary orders: SPDL_UDF4 and SPDL_UDF3 empty, SPDL_UDF2
 * set.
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
    /// 正常预分配单处理
    /// </summary>
    public class NormalPreallocateDetailFilterProcess : IDataProcess<List<shipping_preallocate_detail>>
    {
        public List<shipping_preallocate_detail> Process(List<shipping_preallocate_detail> data)
        {
            // Differs from the transfer filter only on SPDL_UDF3, so the two never keep the same
            // detail.
            return data.Where(n => string.IsNullOrEmpty(n.SPDL_UDF4) && !string.IsNullOrEmpty(n.SPDL_UDF2) && string.IsNullOrEmpty(n.SPDL_UDF3)).ToList();
        }
    }
}
