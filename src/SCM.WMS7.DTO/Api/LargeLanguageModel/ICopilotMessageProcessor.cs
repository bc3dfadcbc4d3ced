namespace SCM.WMS7.DTO.Api.LargeLanguageModel
{
    public interface ICopilotMessageProcessor
    {
    }
}
