namespace SCM.WMS7.Service.Constants
{
    public static class Character
    {
    }
}
