/*
 * Declares turning a string into encrypted bytes for signing.
 */
namespace SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encrypt
{
    /// <summary>
    /// 加密器
    /// </summary>
    public interface IEncrypt
    {
        byte[] Encrypt(string str);
    }
}
