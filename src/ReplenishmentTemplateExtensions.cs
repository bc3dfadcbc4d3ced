/*
 * Reads a replenishment template's REPLENISHMENT_EDIT_SETTING as text holding
 * ReplenishmentEditSetting ordinal codes, tested with substring Contains. An empty setting means
 * no limit, which allows the to-location and from-LPN edits but not the quantity edit. The
 * prohibit-edit code controls the allocated-inventory checks and blocks from-LPN editing. The
 * TRACKING field is split into field names.
 */
using System;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service
{
    public static class ReplenishmentTemplateExtensions
    {
        public static bool IsEditNoLimit(this replenishment_template template)
        {
            return string.IsNullOrEmpty(template.REPLENISHMENT_EDIT_SETTING);
        }

        public static bool IsAllowEditToLoc(this replenishment_template template)
        {
            // Editing the to-location is not blocked by the prohibit-edit code; only its own code
            // or an empty setting counts.
            return IsEditNoLimit(template) || template.REPLENISHMENT_EDIT_SETTING.Contains(ReplenishmentEditSetting.TO_LOC.OrdinalCode());
        }

        public static bool IsAllowEditFromLpn(this replenishment_template template)
        {
            // From-LPN editing needs its code and the absence of the prohibit-edit code, unless
            // the setting is empty.
            return IsEditNoLimit(template) || (!IsProhibitEdit(template) && template.REPLENISHMENT_EDIT_SETTING.Contains(ReplenishmentEditSetting.FROM_LPN.OrdinalCode()));
        }

        public static bool IsAllowEditReplenishmentQuantity(this replenishment_template template)
        {
            // An empty setting returns false here, so quantity editing needs its code to be set
            // explicitly.
            return !IsEditNoLimit(template) && template.REPLENISHMENT_EDIT_SETTING.Contains(ReplenishmentEditSetting.REPLENISHMENT_QUANTITY.OrdinalCode());
        }

        public static bool IsNeedAllocatedInv(this replenishment_template template)
        {
            return IsProhibitEdit(template);
        }

        public static bool IsOnlyIncludeAllocatedInv(this replenishment_template template)
        {
            // Example: prohibit-edit set without the to-location code gives true; adding the
            // to-location code gives false.
            return IsProhibitEdit(template) && !template.REPLENISHMENT_EDIT_SETTING.Contains(ReplenishmentEditSetting.TO_LOC.OrdinalCode());
        }

        public static bool IsProhibitEdit(this replenishment_template template)
        {
            return !string.IsNullOrEmpty(template.REPLENISHMENT_EDIT_SETTING) && template.REPLENISHMENT_EDIT_SETTING.Contains(ReplenishmentEditSetting.PROHIBIT_EDIT.OrdinalCode());
        }

        public static List<string> GetReplenishmentTemplateTrackingFields(this replenishment_template template)
        {
            List<string> trackingFields = new List<string>();
            if (!string.IsNullOrEmpty(template.TRACKING))
                trackingFields.AddRange(template.TRACKING.Split(","));
            return trackingFields;
        }


    }
}
