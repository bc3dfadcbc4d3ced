/*
 * Starts receiving into an LPN container, first updating the bulk-goods flag on the owner's SKU
 * rule when needed. Calls are expected in the order Init (the LPN), SetSkuInfo (receipt, SKU,
 * flag), then Exceute. Exceute changes and reports the rule only when IsUpdateSkuInfo finds a SKU,
 * an order and a rule whose flag differs. BeginReceving is called afterwards in every case.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.BaseClass.Service;

namespace SCM.WMS7.Service.CustomsDeclaration.QUARETOR
{
    public partial class MulitPOReceivingPreReceivingProcess : ICommandProcessor
    {
        private CustomizedContainerService containerService;

        private CacheReceiptRelatedData relatedData;

        private CacheOwnerInfo ownerInfo;

        private IWmsWorkContext unity;

        private ISkuService skuService;

        private string skuId;
        private string isBulkGoods;

        receipt order;
        sku_rule skuRule;

        public MulitPOReceivingPreReceivingProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            containerService = unity.Resolve<CustomizedContainerService>();
            relatedData = unity.Resolve<CacheReceiptRelatedData>();
            ownerInfo = unity.Resolve<CacheOwnerInfo>();
            skuService = unity.Resolve<ISkuService>();
        }

        /// <summary>
        /// Queues the changed SKU rule as a post event in the warehouse's event_log (sent after the commit); the event name
        /// is not shown in this tree, so it is this process's name.
        /// </summary>
        void SendMessage()
        {
            unity.Resolve<SCM.WMS7.Service.Tools.MessageTool>().SaveUdfPostEventLog(nameof(MulitPOReceivingPreReceivingProcess), skuRule, skuRule.SKU_ID, isDbInsert: true);
        }

        public void Init(string lpnId)
        {
            containerService.Init(lpnId);
        }

        public void SetSkuInfo(string receiptId ,string skuId,bool isBulkGoods)
        {
            // Registers the receipt in the shared cache so IsUpdateSkuInfo can read the order; the
            // flag is stored as "Y" or "N" to match IS_BULK_GOODS.
            this.relatedData.Register(receiptId,null,null,null);
            this.skuId = skuId;
            this.isBulkGoods = isBulkGoods?"Y":"N";
        }

        public void Exceute()
        {
            if (IsUpdateSkuInfo())
            {
                UpdateSkuInfo();
                SendMessage();
            }
            // Receiving starts whether or not the SKU rule changed.
            containerService.BeginReceving();
        }


        void UpdateSkuInfo()
        {            
            this.skuRule.IS_BULK_GOODS = isBulkGoods;
            // Only the rule object held from IsUpdateSkuInfo is changed here, before SendMessage
            // queues it.
            new BaseService().AutoFillModelData(skuRule);            
        }

        bool IsUpdateSkuInfo()
        {
            if (string.IsNullOrEmpty(this.skuId))
            {
                return false;
            }
            order = relatedData.GetOrder();
            if(order==null)
            {
                return false;
            }

            // The rule is looked up under SKU_OWNER_ID, falling back to OWNER_ID when that is
            // null.
            skuRule = this.ownerInfo.GetSkuRule(order.SKU_OWNER_ID ?? order.OWNER_ID, this.skuId);
            // No rule, or a flag that already matches (for example rule "Y" with a request of
            // true), means no update and no message.
            if(skuRule ==null|| skuRule?.IS_BULK_GOODS == isBulkGoods)
            {
                return false;
            }
            return true;
        }

    }
}
