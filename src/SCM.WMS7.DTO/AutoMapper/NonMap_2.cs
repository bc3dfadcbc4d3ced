namespace SCM.WMS7.DTO.AutoMapper
{
    public class NonMap<T1, T2>
    {
    }
}
