/*
 * A main SKU id and name with its list of multi-lot pick detail rows, null until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class MultiLotAssemblyDTO
    {
        public List<AssemblyMultiLotDetailDTO> MultiLotPickDetailList { get; set; }
        public string SKU_ID_MAIN { get; set; }
        public string SKU_NAME_MAIN { get; set; }
    }
}
