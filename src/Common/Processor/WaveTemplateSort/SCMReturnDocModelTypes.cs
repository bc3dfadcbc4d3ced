namespace SCM.WMS7.Service.Common.Processor.WaveTemplateSort
{
    public static class SCMReturnDocModelTypes
    {
    }
}
