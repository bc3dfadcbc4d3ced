/*
 * Confirms an inventory transfer by composing InvTransferAppService with two custom processes. A
 * pick-generation process and a confirm pre-process are each initialised with the same transfer id
 * and confirmation lines, attached to the service, and only then is TransferConfirm called, which
 * is where both processes can take effect.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.Service.CommonContract;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.TransactionConfig;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.InvTransfer;
using SCM.WMS7.Service.Common.EFEx;
using System.Linq.Expressions;
using FunctionStatusProxyService;
using static FunctionStatusProxyService.QuantumLockManagerProxy;
using SCM.WMS7.Service.Common.Processor.SkuChange.AfterSkuChangeDomains;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Rule;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Other.Constant;
using System.Reactive.Disposables;
using SCM.WMS7.Service.Common.Utilis;
using SCM.WMS7.DTO.CommonContract.Enum;
using JetBrains.Annotations;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.DTO.CustomsDeclaration.ZALMEVO;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class ZALMEVOService : AppServiceBase
    {
        public ZALMEVOService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }
        public void InvTransferConfirm(string transferId,List<InvTransferConfirmDTO> datas)
        {
            // All three objects are resolved per call, so the processes set here apply only to
            // this confirmation.
            var service = Unity.Resolve<InvTransferAppService>();
            var pickProcess = Unity.Resolve<DefaultGenerateTransferPickProcess>();
            var confirmProcess = Unity.Resolve<DefaultConfirmPreProcess>();

            // Each process must be initialised before it is attached; both receive identical
            // inputs so picks and pre-confirmation work on the same lines.
            pickProcess.Init(transferId, datas);
            service.SetGenerateProcess(pickProcess);
            confirmProcess.Init(transferId, datas);
            service.SetConfirmPreProcess(confirmProcess);
            // Runs last, after both processes have been set on the service.
            service.TransferConfirm(transferId);
        }
    }
}
