namespace SCM.WMS7.DTO.QueryForSplit
{
    public interface IMessageService
    {
        void SendMessageToWms(string option);

        /// <summary>Sends a WMS message of the given type (e.g. "8": QC lines confirmed, with warehouse, QC id and line ids).</summary>
        void SendWMSMessage(string messageType, (string WhId, string OrderId, string LineIds) message);
    }
}
