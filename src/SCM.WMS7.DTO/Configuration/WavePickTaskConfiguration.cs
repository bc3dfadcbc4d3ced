namespace SCM.WMS7.DTO.Configuration
{
    public class WavePickTaskConfiguration
    {
    }
}
