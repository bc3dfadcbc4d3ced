namespace SCM.WMS7.DTO.ConvertValue
{
    public class PrefixAttribute
    {
    }
}
