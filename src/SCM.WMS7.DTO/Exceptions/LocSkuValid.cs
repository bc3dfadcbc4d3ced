namespace SCM.WMS7.DTO.Exceptions
{
    public class LocSkuValid
    {
    }
}
