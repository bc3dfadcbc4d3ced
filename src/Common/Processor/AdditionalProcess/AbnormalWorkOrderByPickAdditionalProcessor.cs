/*
 * Turns pick quantities into abnormal work orders. Init stores the shipping order ids, and since
 * SetProcessData is protected only a derived class can supply the PICK_ID quantities. Exceute then
 * takes each order in turn, keeps only its picks that have a quantity, and creates one work order
 * whose lines group those picks by SKU. Orders with no matching pick are skipped, and nothing runs
 * unless both inputs are set and the quantity map is not empty.
 */
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.Processor.AdditionalProcess
{
    /// <summary>
    /// Raises exception (abnormal) work orders for the quantities of a pick; the wave pick task
    /// processor of Outbound/ShippingContainer/AdditionalProcessor derives from it. Built like
    /// InvMoveByCancelPickDetailAdditionalProcessor (orders by Init, PICK_ID -> quantity by SetProcessData)
    /// and saves the order and its lines as DiseaseUpService does: one outbound work order per shipping order,
    /// one line per SKU, against the order's owner.
    /// </summary>
    public class AbnormalWorkOrderByPickAdditionalProcessor : ICommandProcessor
    {
        private readonly IAbnormalWorkOrderService abnormalWorkOrderService;
        private readonly CacheOwnerInfo ownerInfo;
        private readonly CacheShippingOrderRelatedData relatedData;
        /// <summary>
        /// Set by Init; while it is null, Exceute returns at once.
        /// </summary>
        private List<string> orderIds;
        /// <summary>
        /// Keyed by PICK_ID; only picks found here become lines, and their quantities are summed
        /// per SKU.
        /// </summary>
        private Dictionary<string, decimal> pickQtys;

        public AbnormalWorkOrderByPickAdditionalProcessor(IAbnormalWorkOrderService abnormalWorkOrderService, CacheOwnerInfo ownerInfo, CacheShippingOrderRelatedData relatedData)
        {
            this.abnormalWorkOrderService = abnormalWorkOrderService;
            this.ownerInfo = ownerInfo;
            this.relatedData = relatedData;
        }

        public void Init(List<string> orderIds)
        {
            this.orderIds = orderIds;
        }

        /// <summary>PICK_ID -> quantity of the pick task lines.</summary>
        protected void SetProcessData(Dictionary<string, decimal> pickQtys)
        {
            this.pickQtys = pickQtys;
        }

        public virtual void Exceute()
        {
            // An empty order list passes this check but then simply runs no loop pass.
            if (orderIds == null || pickQtys == null || pickQtys.Count == 0)
            {
                return;
            }
            foreach (var orderId in orderIds)
            {
                // Register comes before GetPicks and GetOrder in each pass, and they then read the
                // data for this order.
                relatedData.Register(orderId);
                var picks = relatedData.GetPicks().Where(n => pickQtys.ContainsKey(n.PICK_ID)).ToList();
                if (picks.Count == 0)
                {
                    continue;
                }
                var order = relatedData.GetOrder();
                // The owner may be null; the name fields then stay null while OWNER_ID is still
                // filled.
                var owner = ownerInfo.GetOwner(order.OWNER_ID);
                var header = new AbnormalWorkOrderEditDTO
                {
                    BUSINESS_MODULE = BusinessModule.Exwarehouse,
                    SOURCE_ORDER_ID = orderId,
                    SOURCE_EXTERNAL_ID = order.EXTERNAL_ORDER_ID,
                    ABNORMAL_ESCALATION_DATE = DateTime.Now,
                    ABNORMAL_ESCALATION_BY = UserContext.GetLoginUser()?.UserID
                };
                // In the service, Create and each CreateDetail call end in their own Commit.
                var workOrderId = abnormalWorkOrderService.Create(header);
                // Line numbers are given explicitly from 1, so CreateDetail never derives them.
                int lineId = 1;
                foreach (var sku in picks.GroupBy(n => n.SKU_ID))
                {
                    abnormalWorkOrderService.CreateDetail(new AbnormalWorkOrderDetailEditDTO
                    {
                        ABNORMAL_WORK_ORDER_ID = workOrderId,
                        LINE_ID = lineId++,
                        SKU_ID = sku.Key,
                        SKU_NAME = sku.First().SKU_NAME,
                        ABNORMAL_QTY = sku.Sum(n => pickQtys[n.PICK_ID]),
                        OWNER_ID = order.OWNER_ID,
                        OWNER_NAME = owner?.OWNER_NAME,
                        ABNORMAL_OBJECT = AbnormalObject.Owner,
                        ABNORMAL_OBJECT_ID = order.OWNER_ID,
                        ABNORMAL_OBJECT_NAME = owner?.OWNER_NAME
                    });
                }
            }
        }
    }
}
