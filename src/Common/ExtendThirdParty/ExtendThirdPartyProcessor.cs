/*
 * Runs an external extension either as a stored procedure or as a REST call, choosing by which
 * field of the setting is filled. Callers first hand parameter generators to SetParams, and then
 * call Execute. The generator array is the state shared between these two calls, so SetParams must
 * come first. When both a procedure name and an API address are set, the procedure name wins. The
 * matching generator is picked by interface type, not by position, so one processor can be given a
 * procedure generator and an API generator together.
 */
using Quantum.Applications.Infrastructure.DataValue;
using Quantum.Applications.Infrastructure.DataValue.DTO;
using SCM.WMS7.Service.Common.ExtendThirdParty.DTO;
using SCM.WMS7.Service.Common.ExtendThirdParty.GenerateParams;
using SCM.WMS7.Service.Common.ExtendThirdParty.GenerateParams.Api;
using SCM.WMS7.Service.Common.ExtendThirdParty.GenerateParams.Proc;
using System.Linq;

namespace SCM.WMS7.Service.Common.ExtendThirdParty
{
    public class ExtendThirdPartyProcessor : IExtendThirdPartyProcessor
    {
        /// <summary>
        /// 存储过程的接口数据官方模块
        /// </summary>
        private CustomizedProcDataValue customized;

        /// <summary>
        /// api的接口数据官方模块
        /// </summary>
        private RestAPIDataValue restAPI;

        /// <summary>
        /// 请求参数
        /// </summary>
        private IGenerateParams[] generateParams;

        public ExtendThirdPartyProcessor(
           CustomizedProcDataValue customized,
           RestAPIDataValue restAPI)
        {
            this.customized = customized;
            this.restAPI = restAPI;
        }

        /// <summary>
        /// 赋值
        /// </summary>
        /// <param name="generateParams"></param>
        public void SetParams(params IGenerateParams[] generateParams)
        {
            this.generateParams = generateParams;
        }

        /// <summary>
        /// 执行
        /// </summary>
        public object Execute(ExtendThirdPartySettingDTO setting)
        {
            if (!string.IsNullOrEmpty(setting.PROC_NAME))
            {
                // Picks the first generator that implements IGenerateProcParams, so SetParams must
                // have received one for this branch to work.
                IGenerateProcParams generate = generateParams.FirstOrDefault(x => x is IGenerateProcParams) as IGenerateProcParams;
                customized.Init(setting.PROC_NAME, generate.GenerateParams());
                return customized.GetValue();
            }
            else if (!string.IsNullOrEmpty(setting.API_ADDRESS))
            {
                // Same lookup for IGenerateApiParams; extra generators of the other kind are
                // ignored.
                IGenerateApiParams generate = generateParams.FirstOrDefault(x => x is IGenerateApiParams) as IGenerateApiParams;
                restAPI.Init(setting.API_ADDRESS);
                restAPI.SetRequest<ICallApiRequest>(generate.GenerateParams());
                restAPI.SetResponse(generate.GetResponseType());
                // The API generator doubles as the response parser, so it must also implement
                // IParse or this cast throws InvalidCastException.
                restAPI.SetResponseParse((IParse)generate);
                return restAPI.GetValue();
            }
            else
            {
                // Neither a procedure nor an API address is configured, so there is nothing to run
                // and the result is null.
                return null;
            }
        }
    }
}
