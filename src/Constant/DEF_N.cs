namespace SCM.WMS7.Service.Constant
{
    public class DEF_N
    {
    }
}
