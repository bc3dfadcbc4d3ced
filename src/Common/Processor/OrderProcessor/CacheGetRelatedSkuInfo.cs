namespace SCM.WMS7.Service.Common.Processor.OrderProcessor
{
    public class CacheGetRelatedSkuInfo
    {
    }
}
