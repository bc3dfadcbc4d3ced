// Stand-in for another system of the suite: the configuration service's converter SCM.Contract.ConvertValue.Configration.IPrivateSysCodeConvert, which can't
// be had. It answers with the "PrivateSysCode" code tables that the host's settings list (SCM.StandIns.SuiteSettings.Codes);
// the host registers this class for IPrivateSysCodeConvert.
using System.Collections.Generic;
using SCM.Contract.ConvertValue.Configration;

namespace SCM.StandIns
{
    public class SuitePrivateSysCodeConverter : IPrivateSysCodeConvert
    {
        public const string Kind = "PrivateSysCode";

        /// <summary>The codes of the type with their display texts; empty when none are listed.</summary>
        public Dictionary<string, string> GetConvertDictionary(string type)
        {
            return SuiteSettings.CodesOf(Kind, type);
        }
    }
}
