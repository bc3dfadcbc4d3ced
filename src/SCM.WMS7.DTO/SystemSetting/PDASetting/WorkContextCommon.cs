/*
 * Holds the Y and N flag strings and an OK result string as constants.
 */
namespace SCM.WMS7.DTO.SystemSetting.PDASetting
{
    public static class WorkContextCommon
    {
        public const string WMS_NO = "N";
        public const string WMS_YES = "Y";
        public const string WMS_OK = "OK";
    }
}
