/*
 * Names the encoding used for signature bytes; Hex is its sole member.
 */
namespace SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encode
{
    public enum EncodeType
    {
        /// <summary>
        /// 转换成16进制格式的编码
        /// </summary>
        Hex
    }
}
