using Quantum.Framework;

namespace SCM.WMS7.DTO.Other
{
    public static class WmsConvertValueExtensions
    {
        /// <summary>
        /// Turns the model's stored codes into their display texts (the [ConvertValue] code tables of the
        /// <paramref name="dataType"/> system, the Y/N flag tables among them for <paramref name="otherType"/>
        /// BoolType), in place. Returns the same object.
        /// </summary>
        public static T ToConvertValue<T>(this T model, WmsConvertValueDataType dataType, OtherConvertValueType otherType)
        {
            return ConvertValueExtensions.ToConvertValue(model, true);
        }
    }
}
