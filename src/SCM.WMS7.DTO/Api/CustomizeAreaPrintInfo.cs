/*
 * Pairs customised area content with a template URL string.
 */
namespace SCM.WMS7.DTO.Api
{
    public class CustomizeAreaPrintInfo
    {
        public string Content { get; set; }
        public string TemplateUrl { get; set; }
    }
}
