namespace SCM.WMS7.DTO.Common.AccessToken
{
    public static class CommonField
    {
    }
}
