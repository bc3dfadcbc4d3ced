namespace SCM.WMS7.DTO.Interface
{
    public interface IDbFactory
    {
    }
}
