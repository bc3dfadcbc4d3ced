/*
 * Response body holding a code, a message, attributes text and an integer success field.
 */
namespace SCM.WMS7.DTO.Api.Output.MyWork.PackUpTong
{
    public class HttpResponseData
    {
        public string attributes { get; set; }
        public string code { get; set; }
        public string message { get; set; }
        public int success { get; set; }
    }
}
