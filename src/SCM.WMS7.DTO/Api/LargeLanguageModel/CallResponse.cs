/*
 * Holds the text content returned by a call as one string.
 */
namespace SCM.WMS7.DTO.Api.LargeLanguageModel
{
    public class CallResponse
    {
        public string Content { get; set; }
    }
}
