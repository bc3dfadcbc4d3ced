namespace SCM.WMS7.DTO.QueryForSplit
{
    public interface IMessageService
    {
        void SendMessageToWms(string option);
    }
}
