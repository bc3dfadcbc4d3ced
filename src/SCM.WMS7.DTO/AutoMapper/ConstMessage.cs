namespace SCM.WMS7.DTO.AutoMapper
{
    public static class ConstMessage
    {
        public const string Y = "Y";
    }
}
