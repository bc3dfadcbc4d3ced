namespace SCM.WMS7.Service
{
    using Quantum.FrameWorkCore.BaseClass.Service;
    using SCM.WMS7.Service.Common.ApplicationService;

    /// <summary>
    /// 计费服务Service
    /// </summary>
    /// <remarks>
    /// 包括了计费模块中关于合同，费率数据的提交、查询及删除
    /// </remarks>
    public partial class BillingService : BaseService, IAppService
    {
    }
}
