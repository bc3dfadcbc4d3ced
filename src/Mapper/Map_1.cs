namespace SCM.WMS7.Service.Mapper
{
    public class Map<T>
    {
    }
}
