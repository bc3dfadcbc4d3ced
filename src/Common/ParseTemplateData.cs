namespace SCM.WMS7.Service.Common
{
    public class ParseTemplateData
    {
    }
}
