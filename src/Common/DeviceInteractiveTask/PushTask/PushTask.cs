/*
 * Sends device tasks to the warehouse control system. A request builder resolved from the work
 * context is initialised with the task ids and builds the request, which the DEC client then
 * posts.
 */
using Quantum.Framework;
using Quantum.Framework.Infrastructure.Common.DataConvert;
using Quantum.Framework.Infrastructure.Common.DataConvert.Internal;
using Quantum.Framework.Infrastructure.Common.DataConvert.CustConvert;
using Quantum.Framework.Infrastructure.Extentions;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Contract.Message;
using SCM.Contract.Message.DTO;
using SCM.Contract.Message.IService;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.ServiceArg;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model;
using SCM.WMS7.Model.BaseModelCollection;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Service.Commondity.GenerateSeat;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository;
using SCM.WMS7.Service.WebApiProxy.DAO;
using SCM.WMS7.Service.WebApiProxy.DAO.MessageProcess;
using SCM.WMS7.Service.WebApiProxy.ThirdParty;
using SCM.WMS7.Service.WmsApi;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.PushTask
{
    public class PushTask : IPushTask
    {
        private DECClient client;
        private IWmsWorkContext unity;
        public PushTask(DECClient client, IWmsWorkContext unity)
        {
            this.client = client;
            this.unity = unity;
        }

        /// <summary>
        /// Builds the DEC request of the tasks (one group per equipment) and posts it to WCS.
        /// Tasks whose device type has no equipment are not sent.
        /// </summary>
        public void Push(System.Collections.Generic.List<string> taskIds)
        {
            // The builder is obtained from the work context on each push rather than held in a
            // field.
            var builder = unity.Resolve<SCM.WMS7.Service.WES.BuildDeviceTaskDECRequest>();
            // Init must run before Build, since Build works from the task ids given here.
            builder.Init(taskIds);
            var request = builder.Build();
            // When the built request has no entries, the client is not called at all.
            if (request.Count > 0)
            {
                client.PostTask(request);
            }
        }
    }
}
