namespace SCM.WMS7.Service.Constant
{
    public class YORN_Y
    {
    }
}
