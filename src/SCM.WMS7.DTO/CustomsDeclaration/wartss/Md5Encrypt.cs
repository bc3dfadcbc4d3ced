namespace SCM.WMS7.DTO.CustomsDeclaration.wartss
{
    public static class Md5Encrypt
    {
        /// <summary>The MD5 hash of the UTF-8 text, as 32 upper-case hex digits (empty text for null).</summary>
        public static string Md5EncryptString(string text)
        {
            var hash = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty));
            return System.Convert.ToHexString(hash);
        }
    }
}
