namespace SCM.WMS7.DTO.Other.HangFire
{
    public static class ServiceHelper
    {
    }
}
