namespace SCM.WMS7.DTO.AutoMapper
{
    public class Map<T1, T2>
    {
    }
}
