namespace SCM.WMS7.DTO.Interface
{
    public class ResultMsg
    {
    }
}
