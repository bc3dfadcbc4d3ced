/*
 * Holds a nullable START_DATE and END_DATE along with the ORDRE_TYPE and PRODUCT_TYPE strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuMaterialCostCreateDTO
    {
        public DateTime? END_DATE { get; set; }
        public string ORDRE_TYPE { get; set; }
        public string PRODUCT_TYPE { get; set; }
        public DateTime? START_DATE { get; set; }
    }
}
