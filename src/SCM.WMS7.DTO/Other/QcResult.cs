namespace SCM.WMS7.DTO.Other
{
    public static class QcResult
    {
        public const string Damage = "Damage";
        public const string OK = "OK";
        public const string Ok = "Ok";
    }
}
