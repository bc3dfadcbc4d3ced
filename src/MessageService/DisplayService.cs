namespace SCM.WMS7.Service.MessageService
{
    public static class DisplayService<T>
    {
    }
}
