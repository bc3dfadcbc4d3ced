/*
 * Groups equipment detail rows under an area with the equipment type, status code and status text;
 * DETAIL_ALL_COUNT is set on its own and need not equal Details.Count.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class VEquipmentGrpAreaQueryDTO
    {
        public string AREA_ID { get; set; }
        public int DETAIL_ALL_COUNT { get; set; }
        public List<VEquipmentGrpAreaDetailQueryDTO> Details { get; set; }
        public string EQIPMENT_STATUS { get; set; }
        public string EQIPMENT_STATUS_DESC { get; set; }
        public string EQIPMENT_TYPE { get; set; }
    }
}
