// Stand-in for another system of the suite (SCM.TMS7.DTO.OrderInfo, the TMS public system codes), which can't
// be had: the codes of one type, from those the host's settings list (SCM.StandIns.SuiteSettings.PublicCodes).
using System.Collections.Generic;
using SCM.StandIns;

namespace SCM.TMS7.DTO.OrderInfo
{
    public class PublicSysCodeSetting
    {
        public const string LENGTH_UNIT = "LENGTH_UNIT";
        public const string VOLUME_UNIT = "VOLUME_UNIT";
        public const string WEIGHT_UNIT = "WEIGHT_UNIT";

        private readonly Dictionary<string, string> codes;

        public PublicSysCodeSetting(string codeType)
        {
            if (codeType == null || !SuiteSettings.PublicCodes.TryGetValue(codeType, out codes))
                codes = new Dictionary<string, string>();
        }

        /// <summary>The code's display name; a code with no listed name is shown as itself.</summary>
        public string GetDetailName(string code)
        {
            return code != null && codes.TryGetValue(code, out var name) ? name : code;
        }
    }
}
