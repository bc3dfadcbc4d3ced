namespace SCM.WMS7.DTO.UIContract
{
    public class WaveDistributeInvQuery
    {
    }
}
