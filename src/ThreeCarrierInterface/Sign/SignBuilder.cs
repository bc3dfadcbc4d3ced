/*
 * Creates the encrypt and encode implementations from an enum value by passing its name and a
 * suffix to CommonMethod.MakeInstance, matching class names such as MD5Encrypt and HexEncode.
 */
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encode;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encrypt;

namespace SCM.WMS7.Service.ThreeCarrierInterface.Sign
{
    public class SignBuilder
    {
        public static IEncrypt CreateEncrypt(EncryptType encryptType)
        {
            return CommonMethod.MakeInstance<IEncrypt>(encryptType.ToString(), string.Empty, "Encrypt");
        }

        public static IEncode CreateEncode(EncodeType encodeType)
        {
            return CommonMethod.MakeInstance<IEncode>(encodeType.ToString(), string.Empty, "Encode");
        }
    }
}
