/*
 * Turns a byte array, such as signature bytes, into a string.
 */
namespace SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encode
{
    /// <summary>
    /// 编码工具
    /// </summary>
    public interface IEncode
    {
        string Encode(byte[] bytes);
    }
}
