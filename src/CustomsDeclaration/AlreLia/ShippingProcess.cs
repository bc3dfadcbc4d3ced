using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.CustomsDeclaration.AlreLia;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound;
using System.Collections.Generic;
using System.Linq;

using Quantum.FrameWorkCore.WebUI;
namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    public partial class ShippingProcess
    {
        /// <summary>
        /// 工作池
        /// </summary>
        private IWmsWorkContext unity;
        /// <summary>
        /// repo
        /// </summary>
        private CrudRepositoryBase repo;

        private ShippingPackingServiceNew packingService;
        //发运数据
        private List<ShippingDTO> shippings;

        //入参
        private string orderId;
        /// <summary>
        /// Stored by Init; Shipping passes it to ShippingAdditionalProcess.
        /// </summary>
        private string trailerNumber;
        private List<string> cartonNos;

        private List<string> packingCartonNos;

        public ShippingProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            packingService = unity.Resolve<ShippingPackingServiceNew>();
        }
        /// <summary>
        /// Loaded once per order and cached; Execute resets the field to null for each order so the
        /// next order reloads its own cartons.
        /// </summary>
        public List<string> PackingCartonNos
        {
            get
            {
                if (packingCartonNos == null)
                {
                    packingCartonNos = packingService.GetCartonNosByShippingOrderId(orderId);
                }
                return packingCartonNos;
            }
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="shippings"></param>
        /// <param name="trailerNumber"></param>
        public void Init(List<ShippingDTO> shippings, string trailerNumber)
        {
            this.shippings = shippings;
            this.trailerNumber = trailerNumber;
        }

#if CANNOT_COMPILE // called only by the uncalled AlreLiaService.Shipping; it runs Shipping below
        /// <summary>
        /// 执行
        /// </summary>
        public void Execute()
        {
            // Every order is fully checked before any shipping happens, so one failing order stops
            // the whole batch.
            foreach (var shipping in shippings)
            {
                orderId = shipping.OrderId;
                cartonNos = shipping.CartonNos;
                // Cleared so the cached carton list from the previous order is not reused.
                packingCartonNos = null;
                CheckOrderIsConverged();
                CheckPackingExist();
                CheckCartonInPacking();
                CheckCartonAllScan();
            }

            Shipping();
        }
#endif

#if CANNOT_COMPILE // called only by Execute (left out); ShippingAdditionalProcess.SaveMessage (which event it saves) is written nowhere in the tree
        /// <summary>
        /// Ships the checked orders whole; ShippingAdditionalProcess writes the trailer number and
        /// driver onto their transport rows before the shipment is committed.
        /// </summary>
        private void Shipping()
        {
            List<string> orderIds = shippings.Select(x => x.OrderId).ToList();
            var additionalProcess = unity.Resolve<ShippingAdditionalProcess>();
            additionalProcess.Init(orderIds, trailerNumber);
            var shippingAppService = unity.Resolve<Common.ApplicationService.ShippingAppService>();
            shippingAppService.SetAdditionalProcess(additionalProcess);
            shippingAppService.Shipping(orderIds);
        }
#endif

        /// <summary>
        /// 检查订单是否完成集货
        /// </summary>
        private void CheckOrderIsConverged()
        {
            // An order counts as consolidated only when a shipping_udf row has SO_UDF23 set to
            // "已集货".
            bool converged = repo.GetQueryableByQuery<shipping_udf>(x => x.SHIPPING_ORDER_ID == orderId && x.SO_UDF23 == "已集货").Any();
            if (!converged)
            {
                throw new BusinessException(C.R($"订单{orderId}未完成集货"));
            }
        }

        /// <summary>
        /// 检查订单是否完成装箱
        /// </summary>
        private void CheckPackingExist()
        {
            if (!PackingCartonNos.Any())
            {
                throw new BusinessException(C.R($"订单{orderId}不存在装箱信息"));
            }
        }

        /// <summary>
        /// 检查箱码是否在装箱中
        /// </summary>
        private void CheckCartonInPacking()
        {
            // Scanned cartons that do not belong to the order's packing are rejected.
            var differenceCartons = cartonNos.Except(PackingCartonNos);
            if (differenceCartons.Any())
            {
                throw new BusinessException(C.R($"订单{orderId}不存在箱码{string.Join(",", differenceCartons)}"));
            }
        }

        /// <summary>
        /// 检察装箱箱码是否全部扫描了
        /// </summary>
        private void CheckCartonAllScan()
        {
            // Together with the previous check, the scanned cartons must match the packed cartons
            // as a set; duplicate scans are not caught, because Except compares distinct values.
            var differenceCartons = PackingCartonNos.Except(cartonNos);
            if (differenceCartons.Any())
            {
                throw new BusinessException(C.R($"订单{orderId}存在未扫描箱码{string.Join(",", differenceCartons)}"));
            }
        }
    }
}
