namespace SCM.WMS7.DTO.DTO.Tally
{
    public static class RequestResult
    {
    }
}
