// Stand-in for the maker's framework (Quantum.Applications.Infrastructure.DataValue), which can't be had: what
// picks the value out of a web API's answer (RestAPIDataValue.SetResponseParse).
namespace Quantum.Applications.Infrastructure.DataValue
{
    public interface IParse
    {
        /// <summary>The value taken from the answer (read into the response type set on the RestAPIDataValue).</summary>
        object Parse(object obj);
    }
}
