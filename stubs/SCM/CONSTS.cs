// Stand-in for another system of the suite (SCM.CONSTS, the suite's shared constants), which can't be had:
// the display name of a code, from the names the host's settings list (SCM.StandIns.SuiteSettings.CodeNames).
using SCM.StandIns;

namespace SCM
{
    public static class CONSTS
    {
        /// <summary>The code's display name; a code with no listed name is shown as itself.</summary>
        public static string GetCnName(string code)
        {
            if (code != null && SuiteSettings.CodeNames.TryGetValue(code, out var name))
                return name;
            return code;
        }
    }
}
