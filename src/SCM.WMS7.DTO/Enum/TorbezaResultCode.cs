namespace SCM.WMS7.DTO.Enum
{
    public static class TorbezaResultCode
    {
        public const string Success = "Success";
    }
}
