using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Proxy;
using SCM.WMS7.Proxy.ApiClientEx;

namespace SCM.WMS7.DTO.CustomsDeclaration.RENLAVIA
{
    /// <summary>Calls a service method of the appointment system (AMS, PublicConst.SCMAMSApiUrl) for a user.</summary>
    public class Qt2Api
    {
        private readonly DTO_LOGIN_USER_INFO user;

        public Qt2Api(DTO_LOGIN_USER_INFO user)
        {
            this.user = user;
        }

        /// <summary>
        /// Posts args to the AMS method (e.g. "SCMAppointmentService/CancelAppointmentOrder") in the current
        /// session and returns the reply's data; throws BusinessException when the call fails or takes longer
        /// than timeout milliseconds.
        /// </summary>
        public TResult Call<TArgs, TResult>(string methodName, TArgs args, int timeout)
        {
            var ssid = global::Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
            var call = Task.Run(() => ApiClient.AmsPost<TResult, TArgs>(PublicConst.SCMAMSApiUrl, methodName, ssid, args));
            if (!call.Wait(timeout))
            {
                throw new BusinessException(methodName + ": timeout " + timeout + "ms (" + user?.USER_ID + ")");
            }
            var result = call.Result;
            if (!result.Success)
            {
                throw new BusinessException(methodName + ": " + result.msg);
            }
            return result.v;
        }
    }
}
