using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;

using SCM.WMS7.Service.Common.EventProcess;

using SCM.WMS7.Service.Common.BusinessFunctionData.Collect;

namespace SCM.WMS7.Service.Common.ApplicationService;

/// <summary>
/// Holds the work context and unit of work that AppServiceCommon.Commit reads through IAppService.
/// </summary>
public abstract class AppServiceBase : IAppService
{
    protected IWmsWorkContext unity;
    protected UnitOfWork<scmwmsContext> unitOfWork;
    protected UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
    /// <summary>
    /// Only set through SetNoLock; it can be read by derived classes through IsNolock.
    /// </summary>
    private bool isNolock;
    private IBusinessFunctionDataCollectFactory dataCollectFactory;
    protected ICommandProcessor preProcess;
    protected ICommandProcessor additionProcess;
    public void SetDataCollectFactory(IBusinessFunctionDataCollectFactory dataCollectFactory)
    {
        this.dataCollectFactory = dataCollectFactory;
    }

    public void SetNoLock()
    {
        this.isNolock = true;
    }

    public void SetPreProcess(ICommandProcessor preProcess)
    {
        this.preProcess = preProcess;
    }
    public void SetAdditionProcess(ICommandProcessor additionProcess)
    {
        this.additionProcess = additionProcess;
    }

    public AppServiceBase(IWmsWorkContext unity,
        UnitOfWork<scmwmsContext> unitOfWork,
        UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
    {
        this.unity = unity;
        this.unitOfWork = unitOfWork;
        this.unitOfWorkWrap = unitOfWorkWrap;
    }

    protected IWmsWorkContext Unity => this.unity;

    /// <summary>
    /// T resolved from the service's work context.
    /// </summary>
    protected T Resolve<T>()
    {
        return this.unity.Resolve<T>();
    }

    /// <summary>
    /// The collector set by SetDataCollectFactory, else the work context's.
    /// </summary>
    protected IBusinessFunctionDataCollectFactory DataCollectFactory => this.dataCollectFactory ?? (this.dataCollectFactory = this.unity.Resolve<IBusinessFunctionDataCollectFactory>());

    /// <summary>The warehouse (WH_GID) of the service's work context.</summary>
    protected string GetWhGid()
    {
        return CommonMethod.GetWhGid(this.unity);
    }

    public UnitOfWork<scmwmsContext> UnitOfWork => this.unitOfWork;

    public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => this.unitOfWorkWrap;

    protected bool IsNolock => this.isNolock;

    /// <summary>
    /// Commits the work of this service (see AppServiceCommon.Commit); completedFunc runs after
    /// the commit.
    /// </summary>
    protected void Commit(Action completedFunc = null)
    {
        AppServiceCommon.Commit(this, completedFunc);
    }

    /// <summary>
    /// Registers eventCode with the work context's MessageTool and logs the begin event of data
    /// under it (as InboundInfoService does).
    /// </summary>
    protected void SendPreStandardBeginEventLog(IWmsWorkContext unity, object data, SCM.WMS7.Service.Tools.StandardPreEventCode eventCode)
    {
        var mqTool = unity.Resolve<SCM.WMS7.Service.Tools.MessageTool>();
        mqTool.RegisterStandardPreEventCode(eventCode);
        mqTool.SendPreStandardBeginEventLog(data);
    }

    /// <summary>
    /// 统一发送消息
    /// </summary>
    protected void SendEventMessage()
    {
        // The message is sent on a background task; this method returns without waiting for it.
        TaskContextWithWh context = new TaskContextWithWh(this.Unity);
        context.RunAsync(o =>
        {
            // The background task uses a context cloned for its warehouse instead of the caller's
            // context.
            IWmsWorkContext unity = context.Unity.CloneForBackThread(context.__WHSEID);
            EventMessagePublisher service = new EventMessagePublisher(unity);
            service.SendMsg();
        });
    }
}
