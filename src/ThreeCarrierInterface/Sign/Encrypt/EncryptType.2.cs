/*
 * Enumerates encryption types; MD5 is the only member.
 */
namespace SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encrypt
{
    /// <summary>
    /// 加密类型
    /// </summary>
    public enum EncryptType
    {
        MD5
    }
}
