// Stand-in for another system of the suite (SCM.Contract.ConvertValue.WMS7), which can't be had: the converter of one kind of code to
// its display texts, resolved through the framework's ConvertValueRegister and named in ConvertValue attributes.
using Quantum.FrameWorkCore.WebUI.AttributeTool;

namespace SCM.Contract.ConvertValue.WMS7
{
    public interface IConvertAttrCode : IConvertValue
    {
    }
}
