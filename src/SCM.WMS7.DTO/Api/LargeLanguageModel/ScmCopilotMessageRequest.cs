namespace SCM.WMS7.DTO.Api.LargeLanguageModel
{
    public class ScmCopilotMessageRequest
    {
    }
}
