/*
 * Holds setting key names as constants whose values equal their own identifiers.
 */
namespace SCM.WMS7.DTO.Other
{
    public static class SysSettingKey
    {
        public const string InspectionPalletUpdate = "InspectionPalletUpdate";
        public const string TaskDetailToMergeShippingOrder = "TaskDetailToMergeShippingOrder";
    }
}
