namespace SCM.WMS7.Service.Monitor
{
    public class Enter
    {
    }
}
