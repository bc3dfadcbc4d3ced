/*
 * A device_interactive_task repository with every IRepository member, plus GetPassageIds, which
 * takes a QueryModel condition and returns a list of decimals.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using ScmPublicDataService.ViewModel.Common;
using ScmPublicDataService.ViewModel.Common.InteractiveSettingWork;
using ScmPublicDataService.ViewModel.Common.InteractiveSettingWork.DTO;

namespace SCM.WMS7.Service.Common.Repository
{
    public interface IDeviceInteractiveTaskNewRepository : IRepository<device_interactive_task>
    {
        /// <summary>
        /// 传入呼叫工号 + 呼叫类型 获取可分配缓存位数 集合
        /// </summary>
        List<decimal> GetPassageIds(QueryModel search);
    }
}
