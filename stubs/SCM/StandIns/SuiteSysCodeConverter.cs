// Stand-in for another system of the suite: the configuration service's converter SCM.Contract.ConvertValue.WMS7.IConvertSysCode, which can't
// be had. It answers with the "SysCode" code tables that the host's settings list (SCM.StandIns.SuiteSettings.Codes);
// the host registers this class for IConvertSysCode.
using System.Collections.Generic;
using SCM.Contract.ConvertValue.WMS7;

namespace SCM.StandIns
{
    public class SuiteSysCodeConverter : IConvertSysCode
    {
        public const string Kind = "SysCode";

        /// <summary>The codes of the type with their display texts; empty when none are listed.</summary>
        public virtual Dictionary<string, string> GetConvertDictionary(string type)
        {
            return SuiteSettings.CodesOf(Kind, type);
        }
    }
}
