/*
 * Creates shipping equipment detail records and updates their status, each run under a named lock
 * and committed together at the end. Callers first inject generator processes through the setters.
 * Those processes supply the records to write, and the injected detail service performs the
 * writes. The wrap's commit is prohibited before the service calls, and AppServiceCommon.Commit
 * calls ResetCommit before committing it.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Outbound;
namespace SCM.WMS7.Service.Common.ApplicationService;

using SCM.WMS7.Service.Common.BusinessFunctionData.Collect;
using SCM.WMS7.Service.Common.Processor.FunctionProcessor;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.Common.Processor.GenerateShippingEquipmentProcess;

public class ShippingEquipmentDetailAppService : AppServiceBase
{

    private IShippingEquipmentDetailService service;
    private IGenerateShippingEquipmentDetailEditDTOProcess generateShippingEquipment;
    private IGenerateShippingEquipmentDetailProcess generateEquipmentDetailService;
    private IShippingEquipmentDetailExtra shippingEquipmentDetailExtra;


    public ShippingEquipmentDetailAppService(IWmsWorkContext unity,
    UnitOfWork<scmwmsContext> unitOfWork,
    UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap,
    IShippingEquipmentDetailService service)
    : base(unity, unitOfWork, unitOfWorkWrap)
    {
        this.service = service;
    }

    /// <summary>
    /// The two SetGenerateDataProcess overloads are chosen by argument type. This one feeds
    /// CreateAsPossible and the other feeds UpdateShippingEquipmentStatus, so each must be set
    /// before its method runs.
    /// </summary>
    public void SetGenerateDataProcess(IGenerateShippingEquipmentDetailEditDTOProcess generateShippingEquipment)
    {
        this.generateShippingEquipment = generateShippingEquipment;
    }

    public void SetGenerateDataProcess(IGenerateShippingEquipmentDetailProcess generateEquipmentDetailService)
    {
        this.generateEquipmentDetailService = generateEquipmentDetailService;
    }

    public void SetGenerateStatusDataProcess(IShippingEquipmentDetailExtra shippingEquipmentDetailExtra)
    {
        this.shippingEquipmentDetailExtra = shippingEquipmentDetailExtra;
    }

    public void CreateAsPossible(string shippingOrderId, decimal lineId)
    {
        // The lock is keyed by the operation name, the order id and the line id. The using block
        // releases it even when creation or the commit throws.
        using (var qLockManager = QuantumLockManagerProxy.GetQuantumLockManager<ShippingEquipmentDetailOperationDesc>("ShippingEquipmentDetailCreate",
            shippingOrderId,
            lineId))
        {
            var whGid = CommonMethod.GetWhGid(unity);
            // The warehouse is set on the lock before Lock, so the lock is taken within the
            // current warehouse.
            qLockManager.SetWhId(whGid);
            qLockManager.Lock();
            unitOfWorkWrap.ProhibitCommit();
            service.Init(shippingOrderId);

            foreach (var equipmentDetail in generateShippingEquipment.GetProcessData())
            {
                service.Create(equipmentDetail);
            }

            // This resolves to the Commit(IAppService, Action) overload. If the DbContext already
            // has a transaction, only the wrap is committed here.
            AppServiceCommon.Commit(this);
        }
    }

    public void UpdateShippingEquipmentStatus(List<string> equipmentNos)
    {
        // AnyOfList builds one lock over a list of keys. Each equipment number below is added with
        // Init and locked in turn, so ["E1","E2"] makes two Init/Lock pairs. An empty list takes
        // no lock but still runs the update.
        var qLockManager = QuantumLockManagerProxy.GetQuantumLockManager<ShippingEquipmentDetailOperationDesc>("UpdateShippingEquipmentStatus", lockCondition: QuantumLockManagerProxy.LockCondition.AnyOfList);
        try
        {
            var whGid = CommonMethod.GetWhGid(unity);
            qLockManager.SetWhId(whGid);
            foreach (var no in equipmentNos)
            {
                qLockManager.Init(no);
                qLockManager.Lock();
            }
            unitOfWorkWrap.ProhibitCommit();

            // The equipment numbers only drive locking. The records themselves come from the
            // generator set by SetGenerateDataProcess.
            foreach (var equipmentDetail in generateEquipmentDetailService.GetProcessData())
            {
                // Status and UDF extras are read before InitDetail, so that InitDetail, SetUdf and
                // the status update each apply to the same record.
                var extraStatus = shippingEquipmentDetailExtra.GetExtraStatus(equipmentDetail);
                var extraUdf = shippingEquipmentDetailExtra.GetExtraUdf(equipmentDetail);

                service.InitDetail(equipmentDetail);
                service.SetUdf(extraUdf);
                service.UpdateShippingEquipmentStatus(extraStatus);
            }
            AppServiceCommon.Commit(this);
        }
        finally
        {
            // The finally block releases the lock whether the update or the commit succeeds or
            // throws.
            qLockManager?.Dispose();
        }

    }
}
