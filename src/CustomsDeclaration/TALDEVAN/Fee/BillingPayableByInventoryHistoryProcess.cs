/*
 * Turns a batch of inventory history rows into storage-fee payable bills, one per owner and
 * inventory day. Exceute skips an empty batch; otherwise Init registers the batch's locations and
 * owners with the caches and groups the rows. CreateBillingPayable then filters each group and
 * saves it. The header totals the INV_UDF1 amounts of the kept rows, and the details break the
 * same amounts down by SKU. Init has to run before CreateBillingPayable, because historyDic and
 * the caches are filled only there.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.Framework.AppMediaEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.WebWork;
using System;
using System.Collections.Generic;
using System.Linq;
using static SCM.WMS7.Service.CustomsDeclaration.TALDEVAN.Fee.BillingPayableHelper;

namespace SCM.WMS7.Service.CustomsDeclaration.TALDEVAN.Fee
{
    public partial class BillingPayableByInventoryHistoryProcess : IDataProcessor<inventory_history>
    {
        private CrudRepositoryBase repo;
        private IWmsWorkContext unity;

        /// <summary>
        /// Rows keyed by owner and INV_DAY; set by Init and read by CreateBillingPayable.
        /// </summary>
        Dictionary<string, List<inventory_history>> historyDic;

        CacheLocationData cacheLocationData;
        CacheOwnerInfo cacheOwnerInfo;

        /// <summary>
        /// Resolves the repository and billing dependencies from the work context and builds fresh
        /// location and owner caches for this processor.
        /// </summary>
        public BillingPayableByInventoryHistoryProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            cacheLocationData = new CacheLocationData(unity);
            cacheOwnerInfo = new CacheOwnerInfo(unity);
        }

        /// <summary>
        /// Rows with the same OWNER_ID and INV_DAY share a key from GenerateUniqueKey; e.g. three
        /// rows of one owner spread over two days make two groups, so two bills.
        /// </summary>
        public void Init(List<inventory_history> list)
        {
            var locIds = list.Select(c => c.LOC).Distinct().ToList();
            cacheLocationData.RegisterIds(locIds);

            //加载货主
            var ownerIds = list.Select(c => c.OWNER_ID).Distinct().ToArray();
            cacheOwnerInfo.AddOwners(ownerIds,false);

            historyDic = list.GroupBy(c => CommonMethod.GenerateUniqueKey(c, "OWNER_ID", "INV_DAY")).ToDictionary(x => x.Key, y => y.ToList());
        }

        public void Exceute(List<inventory_history> list)
        {
            // An empty batch returns before Init, so no cache is touched and nothing is saved.
            if(list.Count == 0)
            {
                return;
            }

            Init(list);

            CreateBillingPayable();
        }

        /// <summary>
        /// One payable adjustment per owner and day, over the rows on locations that are not
        /// system-created, saved through the billing service.
        /// </summary>
        private void CreateBillingPayable()
        {
            var billingService = unity.Resolve<BillingService>();
            foreach (var historys in historyDic.Values)
            {
                var rows = FilterNotSysLoc(historys);
                if (!rows.Any())
                {
                    continue;
                }
                var dto = BuildBillingPayable(rows);
                dto.BillingPayableDetailList = BuildBillingPayableDetail(rows);
                billingService.SaveBillingPayable(dto);
            }
        }

        /// <summary>
        /// Keeps a row only when its LOC is among the locations the cache returns with
        /// IS_SYS_CREATED other than Y; a row whose location the cache does not return is dropped
        /// as well.
        /// </summary>
        private List<inventory_history> FilterNotSysLoc(List<inventory_history> historys)
        {
            var locIds = historys.Select(c => c.LOC).ToList();
            var notSysLoc = cacheLocationData.GetLocations(locIds).Where(x=>x.IS_SYS_CREATED!=FlagConst.Y).Select(n=>n.LOC);
            return historys.Where(x => notSysLoc.Contains(x.LOC)).ToList();
        }

        /// <summary>
        /// Owner and day come from the first row, which every row in a group shares. INV_DAY gets "
        /// 23:59:00" appended and must then be text DateTime.Parse accepts; otherwise the exception
        /// ends the loop in CreateBillingPayable after any groups already saved.
        /// </summary>
        public BillingPayableAdjustDTO BuildBillingPayable(List<inventory_history> list)
        {
            var history = list.First();
            return new BillingPayableAdjustDTO()
            {
                INVOICE_TYPE = "10",
                //账单业务类型
                BILLING_BUSINESS_TYPE_SC = "仓储",
                CONTRACT_TYPE_SC = "Owner",
                CHARGE_OBJECT_ID = history.OWNER_ID,
                CHARGE_OBJECT_NAME = cacheOwnerInfo.GetOwner(history.OWNER_ID)?.OWNER_NAME,
                STATUS = 10,//保存状态
                BILLING_EXTERN_ORDER_ID = string.Empty,
                PAYABLE_DATE = DateTime.Parse(history.INV_DAY+" 23:59:00"),
                PAYMENT_MODE = "10",//付款方式
                PAYABLE_REMARK = history.INV_DAY + "日仓储费用",
                TOTAL_RPAYABLE_CHARGE = list.Sum(x => Convert.ToDecimal(x.INV_UDF1))
            };
        }

        /// <summary>
        /// One system detail per SKU_ID, with the SKU id as remark; e.g. rows A 5, A 3 and B 2 give
        /// details A 8 and B 2, matching a header total of 10.
        /// </summary>
        public List<BillingPayableDetailEditDTO> BuildBillingPayableDetail(List<inventory_history> list)
        {
            List<BillingPayableDetailEditDTO> details = new List<BillingPayableDetailEditDTO>();
            foreach (var skuGroup in list.GroupBy(c => c.SKU_ID))
            {
                BillingPayableDetailEditDTO detail = new BillingPayableDetailEditDTO()
                {
                    CHARGE_TYPE_SC = "仓储费",
                    IS_SYS = FlagConst.Y,
                    PAYABLE_CHARGE = skuGroup.Sum(x => x.INV_UDF1.ToDecimal()),
                    PAYABLE_DREMARK = skuGroup.Key
                };
                details.Add(detail);
            }
           
            return details;
        }
    }
}
