/*
 * Holds pieces used for SKU extension edits. The login user and session id are read again from the
 * user context on every access. An extra request processor can be set from outside. A check
 * refuses a batch that mixes more than one owner and SKU pair.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.RefDTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class SkuExtendAppService : AppServiceBase
    {
        private Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO User => UserContext.GetLoginUser();
        private string UserSSID => UserContext.GetUserSessionID();
        private IRequestProcessor<SkuExtendEditDTO> addProcessor = null;
        public SkuExtendAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }
        private void CheckSkuUnique(List<SkuExtendEditDTO> datas)
        {
            // Rows are grouped by owner and SKU. More than one group means the batch names
            // different pairs and is refused. A batch where every row shares one pair passes, and
            // so does an empty one, which has zero groups.
            if (datas.GroupBy(d => new { OWNER_ID = d.OWNER_ID, SKU_ID = d.SKU_ID }).Count() > 1)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("保存数据,货品,货主存在多个"));
            }
        }

        /// <summary>
        /// Each call replaces the processor set before it.
        /// </summary>
        public void SetAdditionalProcess(IRequestProcessor<SkuExtendEditDTO>  processor)
        {
            addProcessor = processor;
        }
    }
}
