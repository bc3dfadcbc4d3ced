namespace SCM.WMS7.DTO.Query.IXROLIX
{
    public class BizParameter
    {
    }
}
