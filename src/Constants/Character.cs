namespace SCM.WMS7.Service.Constants
{
    public static class Character
    {
        public const string Y = "Y";
        public const string N = "N";
    }
}
