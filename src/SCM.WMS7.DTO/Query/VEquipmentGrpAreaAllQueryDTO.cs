/*
 * Wraps a list of equipment area groups with an overall equipment count set separately from the
 * list.
 */
using SCM.WMS7.DTO.Api;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class VEquipmentGrpAreaAllQueryDTO
    {
        public List<VEquipmentGrpAreaQueryDTO> Datas { get; set; }
        public int EQIPMENT_ALL_COUNT { get; set; }
    }
}
