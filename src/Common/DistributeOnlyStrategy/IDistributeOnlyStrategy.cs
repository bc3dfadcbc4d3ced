/*
 * BuildDistributeGroup returns pairs; each pairs a list of distribute detail DTOs with a list of
 * receipt history rows.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DistributeOnlyStrategy
{
    public interface IDistributeOnlyStrategy
    {
        List<KeyValuePair<List<DistributeDetailQueryDTO>, List<receipt_detail_history>>> BuildDistributeGroup(List<DistributeDetailQueryDTO> distributes, List<receipt_detail_history> histories);
    }
}
