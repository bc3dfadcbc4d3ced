namespace SCM.WMS7.DTO.Other
{
    public class NamedMethodMapping<T1, T2>
    {
    }
}
