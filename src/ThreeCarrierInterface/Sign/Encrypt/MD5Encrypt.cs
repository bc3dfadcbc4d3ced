/*
 * Returns the 16-byte MD5 digest of the string's UTF-8 bytes, for an encoder to turn into text.
 */
using System.Security.Cryptography;
using System.Text;

namespace SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encrypt
{
    public class MD5Encrypt : IEncrypt
    {
        public byte[] Encrypt(string str)
        {
            var md5 = MD5.Create();
            return md5.ComputeHash(Encoding.UTF8.GetBytes(str));
        }
    }
}
