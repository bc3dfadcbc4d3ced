namespace SCM.WMS7.DTO.In.Receive
{
    public static class RoundUtil
    {
    }
}
