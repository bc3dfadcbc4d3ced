// Stand-in for the maker's framework (Quantum.FrameWorkCore.WebUI.AttributeTool), which can't be had: a
// converter between stored codes and display texts, per kind of code.
namespace Quantum.FrameWorkCore.WebUI.AttributeTool
{
    using global::System.Collections.Generic;

    public interface IConvertValue
    {
        /// <summary>The codes of the kind <paramref name="type"/> with their display texts.</summary>
        Dictionary<string, string> GetConvertDictionary(string type);
    }
}
