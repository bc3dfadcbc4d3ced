/*
 * Turns a string into a byte array, which IEncode can then render as text.
 */
namespace SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encrypt
{
    /// <summary>
    /// 加密接口
    /// </summary>
    public interface IEncrypt
    {
        byte[] Encrypt(string str);
    }
}
