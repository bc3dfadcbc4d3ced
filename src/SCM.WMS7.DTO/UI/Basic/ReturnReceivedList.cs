namespace SCM.WMS7.DTO.UI.Basic
{
    public class ReturnReceivedList
    {
    }
}
