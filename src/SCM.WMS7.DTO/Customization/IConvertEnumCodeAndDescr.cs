using Quantum.FrameWorkCore.WebUI.AttributeTool;

namespace SCM.WMS7.DTO.Customization
{
    /// <summary>The converter of a code type's codes to their descriptions (GetConvertDictionary(type): code -> description).</summary>
    public interface IConvertEnumCodeAndDescr : IConvertValue
    {
    }
}
