namespace SCM.WMS7.Service.Inv
{
    public class LOT
    {
    }
}
