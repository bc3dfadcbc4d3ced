/*
 * Service for value-added-service (VAS) orders: it builds on the shared application-service base
 * and holds three stock-up collaborators that callers supply through setter methods rather than
 * the constructor. Those fields stay null until the matching setter runs, so any code using them
 * depends on that order. A private helper rejects an empty batch of ids by throwing a business
 * exception.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Model.Models;
using System.Linq.Expressions;
using Quantum.Framework;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Common;
using SCM.WMS7.DTO.VAS.Create;
using Mapper = AutoMapper.Mapper;
using SCM.WMS7.DTO.Common;
using SCM.Contract.Common.Config;
using Newtonsoft.Json;
using SCM.WMS7.Contract.BELBERIA;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.ApplicationService.VasOrder;
using SCM.WMS7.Service.VAS.VasOrder.Processor;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.DTO.VAS.Validate;
using SCM.WMS7.Service.Common.ExtConvert;
using SCM.WMS7.Service.SearchProvider.VAS.VasOrder;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Data;
using SCM.WMS7.Common.File;
using SCM.WMS7.Service.Common.ApplicationService.VAS;
namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class VasAppService : AppServiceBase
    {
        private IVasOrderStockupDataProvides stockupProvides;
        private IGenerateShippingAllocateDetailProcess generateShippingAllocateDetailProcess;
        private IShippingAllocateDetailGenerateStockupConfirmProcess generateStockupConfirmProcess;
        /// <summary>
        /// Passes the work context and both unit-of-work objects to the base class only; none of
        /// the three collaborator fields is set here.
        /// </summary>
        public VasAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
            : base(unity, unitOfWork, unitOfWorkWrap)
        {

        }

        public void SetStockupDataProvides(IVasOrderStockupDataProvides stockupProvides)
        {
            this.stockupProvides = stockupProvides;
        }

        public void SetGenerateShippingPickDetailProcess(IGenerateShippingAllocateDetailProcess generateShippingAllocateDetailProcess)
        {
            this.generateShippingAllocateDetailProcess = generateShippingAllocateDetailProcess;
        }

        /// <summary>
        /// The parameter shares its name with the allocate-detail setter's argument, but its value
        /// goes into the stock-up confirm field.
        /// </summary>
        public void SetGenerateStockupConfirmDataProcess(IShippingAllocateDetailGenerateStockupConfirmProcess generateShippingAllocateDetailProcess)
        {
            this.generateStockupConfirmProcess = generateShippingAllocateDetailProcess;
        }

        #region 助记函数
        /// <summary>
        /// Validates only that the list has entries; the assembly id is used solely to build the
        /// error message.
        /// </summary>
        private void CheckHasData(string assemblyId, System.Collections.IList processDataIds)
        {
            if (processDataIds.Count == 0)
            {
                // For example, an empty list with assemblyId "A1" gives a message that names the
                // assembly-id label and then "[A1]".
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有需要处理的数据"), C.R("ASSEMBLY_ID"), assemblyId));
            }
        }
        #endregion

    }
}
