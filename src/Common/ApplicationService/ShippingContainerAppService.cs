/*
 * Holds container edit data for shipping container processing, on top of ShippingOrderAppService.
 * It keeps its own copies of the work context, unit of work and wrap, and exposes those through
 * its UnitOfWork and UnitOfWorkWrap properties.
 */
namespace SCM.WMS7.Service.Common.ApplicationService;

using SCM.WMS7.Service.Common.Processor;

/// <summary>
/// 处理容器服务
/// </summary>
public class ShippingContainerAppService : ShippingOrderAppService
{
    private IWmsWorkContext unity;
    private UnitOfWork<scmwmsContext> unitOfWork;
    private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

    private ShippingContainerEditDTO containerInfo;

    private IDataProcessor<shipping_detail_history> additionalProcess;

    private ICommandProcessor preProcess;

    public ShippingContainerAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        : base(unity, unitOfWork, unitOfWorkWrap)
    {
        this.unity = unity;
        this.unitOfWork = unitOfWork;
        this.unitOfWorkWrap = unitOfWorkWrap;
    }

    public void SetAdditionalProcess(IDataProcessor<shipping_detail_history> additionalProcess)
    {
        this.additionalProcess = additionalProcess;
    }

    public void SetPreProcess(ICommandProcessor preProcess)
    {
        this.preProcess = preProcess;
    }

    public UnitOfWork<scmwmsContext> UnitOfWork => this.unitOfWork;

    public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => this.unitOfWorkWrap;

    /// <summary>
    /// Returns this so the call can be chained while the service is being set up.
    /// </summary>
    public ShippingContainerAppService SetContainerInfo(ShippingContainerEditDTO containerInfo)
    {
        this.containerInfo = containerInfo;

        return this;
    }

    private void CheckHasData(List<string> shippingContainerIds)
    {
        // An empty id list raises a business error rather than letting processing go on with
        // nothing to handle.
        if (shippingContainerIds.Count == 0)
        {
            throw new BusinessException("没有可处理的容器");
        }
    }
}
