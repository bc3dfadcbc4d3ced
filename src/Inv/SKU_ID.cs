namespace SCM.WMS7.Service.Inv
{
    public class SKU_ID
    {
    }
}
