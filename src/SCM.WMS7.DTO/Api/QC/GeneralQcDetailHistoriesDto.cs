/*
 * Pairs one QcDetailQueryDTO with a list of QcQtyType entries; both start as null.
 */
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.QC
{
    public class GeneralQcDetailHistoriesDto
    {
        public QcDetailQueryDTO Detail { get; set; }
        public List<QcQtyType> QcQtyTypes { get; set; }
    }
}
