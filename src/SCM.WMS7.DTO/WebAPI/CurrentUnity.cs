namespace SCM.WMS7.DTO.WebAPI
{
    public static class CurrentUnity
    {
    }
}
