namespace SCM.WMS7.Service.Common.Cache
{
    public class ParseTemplateData
    {
    }
}
