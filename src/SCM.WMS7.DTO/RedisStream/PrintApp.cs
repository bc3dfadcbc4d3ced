namespace SCM.WMS7.DTO.RedisStream
{
    public class PrintApp<T>
    {
    }
}
