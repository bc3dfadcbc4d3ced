namespace SCM.WMS7.Service.Common.Processor.OutBound
{
    public static class EnumOrder
    {
    }
}
