namespace SCM.WMS7.DTO.Base.Output
{
    public class CustomerParameter
    {
    }
}
