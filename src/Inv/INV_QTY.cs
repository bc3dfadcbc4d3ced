namespace SCM.WMS7.Service.Inv
{
    public interface INV_QTY
    {
    }
}
