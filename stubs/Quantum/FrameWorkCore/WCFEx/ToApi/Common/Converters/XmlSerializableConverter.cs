// Stand-in for the maker's framework (Quantum.FrameWorkCore.WCFEx.ToApi.Common.Converters), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.WCFEx.ToApi.Common.Converters
{
    public class XmlSerializableConverter
    {
    }
}
