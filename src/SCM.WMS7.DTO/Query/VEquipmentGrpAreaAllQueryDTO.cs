using SCM.WMS7.DTO.Api;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class VEquipmentGrpAreaAllQueryDTO
    {
        public List<UdfPrintData> Datas { get; set; }
        public string EQIPMENT_ALL_COUNT { get; set; }
    }
}
