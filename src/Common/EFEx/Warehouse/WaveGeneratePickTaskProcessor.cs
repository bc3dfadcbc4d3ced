namespace SCM.WMS7.Service.Common.EFEx.Warehouse
{
    public class WaveGeneratePickTaskProcessor
    {
    }
}
