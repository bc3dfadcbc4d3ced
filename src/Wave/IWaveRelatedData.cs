namespace SCM.WMS7.Service.Wave
{
    public interface IWaveRelatedData
    {
    }
}
