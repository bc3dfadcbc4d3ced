/*
 * Holds one QC category's CATEGORY_ID, ID, IS_ACTIVE flag and WH_ID as strings, with no checks on
 * any of them.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuQcCategoryEditDTO
    {
        public string CATEGORY_ID { get; set; }
        public string ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string WH_ID { get; set; }
    }
}
