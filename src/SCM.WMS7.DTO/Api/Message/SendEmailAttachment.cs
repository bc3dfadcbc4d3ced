namespace SCM.WMS7.DTO.Api.Message
{
    /// <summary>How an event's mail carries its attachment (IS_SEND_ATTACHMENT).</summary>
    public static class SendEmailAttachment
    {
        public const string NotSend = "NotSend";
        public const string SendByFile = "SendByFile";
        public const string SendByLink = "SendByLink";
    }
}
