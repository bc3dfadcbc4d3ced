using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ReplenishmentTemplateEditDTO
    {
        public string AREA_EXCLUDES { get; set; }
        public string AREA_INCLUDES { get; set; }
        public string FROM_INV_AREA_ID_INCLUDES { get; set; }
        public int? FROM_INV_LPN_FULL_LOADRATIO { get; set; }
        public string FROM_INV_VENDOR_ID_INCLUDES { get; set; }
        public string FROM_INV_ZONE_ID_INCLUDES { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_DELETE_HISTORY_TASK { get; set; }
        public string IS_FORCE_REP { get; set; }
        public string IS_MIXLOT { get; set; }
        public string IS_MIXSKU { get; set; }
        public string IS_ORDER_REP_DEFAULT { get; set; }
        public string LOC { get; set; }
        public string LOC_ABC_SC { get; set; }
        public string LOC_GROUP { get; set; }
        public string LOC_HANDLING_SC { get; set; }
        public string LOC_USAGE_SC { get; set; }
        public string LPN_TYPE_SC { get; set; }
        public string REPLENISHMENT_EDIT_SETTING { get; set; }
        public string REPLENISHMENT_MODE { get; set; }
        public string REPLENISHMENT_TEMPLATE_ID { get; set; }
        public string REPLENISHMENT_TYPE { get; set; }
        public string TO_LOC_USAGE { get; set; }
        public string ZONE_EXCLUDES { get; set; }
        public string ZONE_INCLUDES { get; set; }
    }
}
