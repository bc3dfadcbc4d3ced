namespace SCM.WMS7.DTO.Constant
{
    /// <summary>Transaction types and actions written to the interface log.</summary>
    public static class LogInfo
    {
        public const string LOG_SCM_WMS_InboundInfoService_Appoint_info_message = "LOG_SCM_WMS_InboundInfoService_Appoint_info_message";
        public const string LOG_SCM_WMS_InboundInfoService_Appoint_info_message_Action = "LOG_SCM_WMS_InboundInfoService_Appoint_info_message_Action";
    }
}
