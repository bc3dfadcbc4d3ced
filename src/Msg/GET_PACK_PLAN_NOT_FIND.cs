namespace SCM.WMS7.Service.Msg
{
    public class GET_PACK_PLAN_NOT_FIND
    {
    }
}
