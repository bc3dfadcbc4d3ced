/*
 * Bundles a category id and warehouse id with a list of QC category detail rows; Details is null
 * until assigned.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class SkuQcCategorySyncDTO
    {
        public string CATEGORY_ID { get; set; }
        public List<global::SCM.WMS7.DTO.Edit.SkuQcCategoryDetailEditDTO> Details { get; set; }
        public string WH_ID { get; set; }
    }
}
