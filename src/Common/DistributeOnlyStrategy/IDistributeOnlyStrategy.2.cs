/*
 * Pairs distribute detail rows with receipt history rows: BuildDistributeGroup returns a list of
 * pairs, each a distribute list keyed to its history list.
 */
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.DistributeOnlyStrategy
{
    public interface IDistributeOnlyStrategy
    {
        List<KeyValuePair<List<DistributeDetailQueryDTO>, List<receipt_detail_history>>> BuildDistributeGroup(List<DistributeDetailQueryDTO> distributes, List<receipt_detail_history> histories);
    }
}
