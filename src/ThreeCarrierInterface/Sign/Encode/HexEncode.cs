/*
 * Turns bytes into text by formatting each byte with the format named by Type, which is X2 by
 * default, so {0x0A, 0xFF} becomes "0AFF".
 */
using System.Text;

namespace SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encode
{
    public class HexEncode : IEncode
    {
        public HexEncode()
        {
            Type = HexType.X2;
        }

        public HexType Type { get; set; }

        public string Encode(byte[] bytes)
        {
            var sb = new StringBuilder();
            string type = Type.ToString();
            for (int i = 0; i < bytes.Length; i++)
            {
                sb.Append(bytes[i].ToString(type));
            }

            return sb.ToString();
        }
    }
}
