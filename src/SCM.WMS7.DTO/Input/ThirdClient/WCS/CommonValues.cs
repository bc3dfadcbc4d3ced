namespace SCM.WMS7.DTO.Input.ThirdClient.WCS
{
    public static class CommonValues
    {
    }
}
