namespace SCM.WMS7
{
    public static class Language
    {
    }
}
