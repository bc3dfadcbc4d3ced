/*
 * Lets callers supply the filter for allocate_rule_detail records by storing it in the
 * ruleFilterProcess field shared across this partial class, so it only affects code that reads
 * that field after this call.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Applications;
using SCM.Contract.Configration.IService;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.Outbound;
using SCM.Contract.WMS7.IService.WebApi.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.AsnDto;
using SCM.WMS7.DTO.QueryParams;
using SCM.WMS7.DTO.Scanning;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundCommonMethod : BaseService
    {
        #region 对象接口（流程处理）

        /// <summary>
        /// 设置库存分配排序筛选器
        /// </summary>
        public void SetAllocateRuleFilter(IDataFilter<allocate_rule_detail> dataFilterProcess)
        {
            // The reference is stored as given, with no null check, so passing null clears an
            // earlier filter and each later call replaces the previous one.
            this.ruleFilterProcess = dataFilterProcess;
        }
        #endregion
    }
}
