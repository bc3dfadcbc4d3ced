/*
 * Pairs one lot with its list of pack detail entries.
 */
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ApiLotPackDetail
    {
        public string LOT { get; set; }
        public List<PackDetailQueryDTO> PACKDETAIL { get; set; }
    }
}
