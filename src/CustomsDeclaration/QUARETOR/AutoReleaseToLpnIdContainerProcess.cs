using Microsoft.EntityFrameworkCore.Infrastructure;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Inbound;


namespace SCM.WMS7.Service.CustomsDeclaration.QUARETOR
{
    /// <summary>
    /// 自动释放ToLpnId生成的容器 
    /// </summary>
    public class AutoReleaseToLpnIdContainerProcess : ICommandProcessor
    {
        #region field
        // 基础仓储
        private CrudRepositoryBase repo;

        //容器服务
        private CustomizedContainerService containerService;

        //处理的ToLpnId
        private List<string> toLpnIds;
        #endregion

        /// <summary>
        /// Holds a repository and container service for releasing the containers of the given
        /// target pallets.
        /// </summary>
        public AutoReleaseToLpnIdContainerProcess(CrudRepositoryBase repo,CustomizedContainerService containerService)
        {
            this.repo = repo;
            this.containerService = containerService;
        }

        public void Init(List<string> toLpnIds)
        {
            this.toLpnIds = toLpnIds;
        }


        /// <summary>
        /// Puts the containers of the target pallets back to empty in the warehouse; a pallet with
        /// no container, or one already empty, is skipped.
        /// </summary>
        public void Exceute()
        {
            foreach (var toLpnId in toLpnIds ?? new List<string>())
            {
                containerService.Init(toLpnId);
                if (containerService.Order == null || containerService.Order.CONTAINER_LOAD_STATUS_SC == "10")
                {
                    continue;
                }
                containerService.EmptyLoadInTheWarehouse();
            }
        }
    }
}
