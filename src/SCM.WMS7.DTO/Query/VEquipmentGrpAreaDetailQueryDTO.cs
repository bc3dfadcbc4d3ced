/*
 * Carries one equipment number with a nullable line ID and lot attribute 07.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class VEquipmentGrpAreaDetailQueryDTO
    {
        public string EQUIPMENT_NO { get; set; }
        public decimal? LINE_ID { get; set; }
        public string LOT_ATTR07 { get; set; }
    }
}
