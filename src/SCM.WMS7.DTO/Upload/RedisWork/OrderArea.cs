namespace SCM.WMS7.DTO.Upload.RedisWork
{
    public static class OrderArea
    {
    }
}
