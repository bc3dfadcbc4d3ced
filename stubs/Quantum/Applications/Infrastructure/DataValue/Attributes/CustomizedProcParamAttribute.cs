// Stand-in for the maker's framework (Quantum.Applications.Infrastructure.DataValue.Attributes), which can't be had: declared from its uses in src/.
using System;

namespace Quantum.Applications.Infrastructure.DataValue.Attributes
{
    public class CustomizedProcParamAttribute : Attribute
    {
    }
}
