/*
 * Bulk-changes the load status of asset containers from one code to another. ValidateParameter
 * rejects a target code not defined under ContainerLoadStatus, BuildSearch builds the equality
 * filter, and Handle loads the matches and sets each one to the target status.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.JobService
{
    public class ContainerReleaseJobService : BaseJobService<ContainerReleaseDTO>
    {
        public ContainerReleaseJobService(IWmsWorkContext unityContainer) : base(unityContainer)
        {
        }

        protected override void ValidateParameter()
        {
            base.ValidateParameter();
            var codeSetting = new SysCodeSetting("ContainerLoadStatus", unityContainer);
            // Only the target code is checked; the source code is used as a filter as given.
            if (codeSetting.GetDetail(request.TO_CONTAINER_LOAD_STATUS_SC) == null)
            {
                throw new BusinessException("装载状态系统代码不存在代码" + request.TO_CONTAINER_LOAD_STATUS_SC);
            }
        }

        protected override Dictionary<string, object> BuildSearch()
        {
            var search = new Dictionary<string, object>();
            // The source status is always a filter, and UDF1 and UDF2 are added only when not
            // blank. Leaving both empty matches every container in that status.
            search.Add("CONTAINER_LOAD_STATUS_SC", request.FROM_CONTAINER_LOAD_STATUS_SC);
            if (!String.IsNullOrWhiteSpace(request.CONTAINER_UDF1))
            {
                search.Add("CONTAINER_UDF1", request.CONTAINER_UDF1);
            }

            if (!String.IsNullOrWhiteSpace(request.CONTAINER_UDF2))
            {
                search.Add("CONTAINER_UDF2", request.CONTAINER_UDF2);
            }

            return search;
        }

        /// <summary>
        /// 符合查询条件 (原装载状态、CONTAINER_UDF1/2) 的容器改为目标装载状态; saved by the commit in Execute
        /// </summary>
        protected override void Handle()
        {
            // Reads only page 1 with a page size of 9999, so matches beyond that page are not
            // changed in this run.
            var containers = repository.GetByPage<container>(BuildSearchParameters<container>(1, 9999)).ToList();
            if (!containers.Any())
            {
                // No matches is logged as an error, but the job returns normally instead of
                // throwing.
                Quantum.FrameWorkCore.Log.LogEx.LogError("未查询到符合条件的容器");
                return;
            }
            containers.ForEach(c =>
            {
                c.CONTAINER_LOAD_STATUS_SC = request.TO_CONTAINER_LOAD_STATUS_SC;
                repository.Update(c);
            });
        }
    }
}
