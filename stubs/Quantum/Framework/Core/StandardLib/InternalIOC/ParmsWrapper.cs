// Stand-in for the maker's framework (Quantum.Framework.Core.StandardLib.InternalIOC), which can't be had: the
// parameters of a call carried on a URL's query string (new ParmsWrapper<T>(args)).
namespace Quantum.Framework.Core.StandardLib.InternalIOC
{
    public class ParmsWrapper<T>
    {
        public ParmsWrapper(T parms)
        {
            Parms = parms;
        }

        /// <summary>The wrapped parameters.</summary>
        public T Parms { get; }

        /// <summary>The parameters as a query string value: their JSON, URL-encoded ("" when none).</summary>
        public override string ToString()
        {
            return Parms == null ? string.Empty : global::System.Uri.EscapeDataString(global::Newtonsoft.Json.JsonConvert.SerializeObject(Parms));
        }
    }
}
