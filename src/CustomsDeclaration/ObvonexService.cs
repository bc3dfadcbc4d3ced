/*
 * Declares private state for a service: a work context, a CRUD repository and a unit of work over
 * scmwmsContext, plus a property that returns the current login user.
 */
using Quantum;
using Quantum.Applications;
using Quantum.DataCenter;
using Quantum.DataCenter.Services;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonMethod;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.LogEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.QueryVM;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Model;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.Inbound;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class ObvonexService
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private UnitOfWork<scmwmsContext> unitofWork;
        /// <summary>
        /// The user is fetched from Utility.GetLoginUser on every read rather than stored in a
        /// field.
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser { get { return SCM.WMS7.Service.Common.Utility.GetLoginUser(); } }
    }
}
