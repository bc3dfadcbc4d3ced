namespace SCM.WMS7.Service.Mapper
{
    public class Map<T1, T2>
    {
    }
}
