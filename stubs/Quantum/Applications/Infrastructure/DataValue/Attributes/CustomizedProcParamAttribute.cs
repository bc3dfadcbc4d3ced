// Stand-in for the maker's framework (Quantum.Applications.Infrastructure.DataValue.Attributes), which can't
// be had: marks a property of a procedure's parameter object with its position in the call (1 = first).
namespace Quantum.Applications.Infrastructure.DataValue.Attributes
{
    using global::System;

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class CustomizedProcParamAttribute : Attribute
    {
        public CustomizedProcParamAttribute(int order)
        {
            Order = order;
        }

        public int Order { get; }
    }
}
