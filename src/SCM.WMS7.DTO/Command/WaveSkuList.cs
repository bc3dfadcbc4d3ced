namespace SCM.WMS7.DTO.Command
{
    public class WaveSkuList
    {
    }
}
