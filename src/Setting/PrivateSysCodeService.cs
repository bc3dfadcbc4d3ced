/*
 * Fetches one private system code for the logged-in user's TTID, code type and code id from the
 * remote configuration client, returning the first match or null when the query finds none.
 */
using SCM.Configration.DTO.Query;
using SCM.WMS7.Proxy.ThirdParty;
using System.Linq;

namespace SCM.WMS7.Service.Setting
{
    public class PrivateSysCodeService
    {
        public PrivateSysCodeQueryDTO Get(string codeType, string codeId)
        {
            var search = Common.CommonMethod.BuildSearchParameters(1,
                new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = "TTID", Value = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser().TTID },
                new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = "CodeType", Value = codeType },
                new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = "CodeID", Value = codeId }
                );

            // The search is passed by ref, so the client may change it in place.
            var queryResult = SCM.WMS7.Proxy.ThirdParty.SCMConfigrationClinet.GetInstance().GetQueryPrivateSysCodeList(ref search);

            return queryResult.FirstOrDefault();
        }
    }
}
