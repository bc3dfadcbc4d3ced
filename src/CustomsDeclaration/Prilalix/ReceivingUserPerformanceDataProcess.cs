/*
 * Records user performance data for receiving work, splitting the received quantity evenly among
 * the given users. Init supplies the user ids and must come before Execute. Execute does nothing
 * when there are no users, no history rows, or no user records found. Otherwise it takes the
 * owner, SKU and receipt from the first history row, and the unit price from that SKU's rule. It
 * inserts one row per user through the shared unit of work. Valid performs no checks.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.RoleManage.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using System;

namespace SCM.WMS7.Service.CustomsDeclaration.Prilalix
{
    /// <summary>
    /// 收货生成用户绩效数据
    /// </summary>
    internal class ReceivingUserPerformanceDataProcess : ICustomizeReceivingProcess
    {
        private CacheOwnerInfo cacheOwnerInfo;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private CacheReceiptRelatedData relatedData;
        private BaseService autofillService;

        private List<string> userIds;
        public ReceivingUserPerformanceDataProcess(CacheOwnerInfo owerInfo, UnitOfWorkWrap<scmwmsContext> unitOfWork, CacheReceiptRelatedData relatedData)
        {
            cacheOwnerInfo = owerInfo;
            this.unitOfWork = unitOfWork;
            this.relatedData = relatedData;
            this.autofillService = new BaseService();
        }
        public void Init(List<string> userIds)
        {
            this.userIds = userIds;
        }

        public void Execute(List<receipt_detail_history> data)
        {
            // Without Init, or with an empty list, nothing is recorded.
            if (userIds == null || !userIds.Any())
            {
                return;
            }

            if (data == null || !data.Any())
            {
                return;
            }

            var userInfos = CommonMethod.GetUsers(userIds, 200);
            if (userInfos == null || !userInfos.Any())
            {
                return;
            }

            // Only the first row supplies owner, SKU, name and receipt, while quantities are
            // summed over all rows, so every row is expected to share one SKU.
            receipt_detail_history historyItem = data.First();
            // The SKU and its rules are loaded into the owner cache first, so GetSkuRule can find
            // them; a SKU with no rule is priced at 0.
            cacheOwnerInfo.AddSkus(historyItem.OWNER_ID, new[] { historyItem.SKU_ID });
            cacheOwnerInfo.AddSkuRules(historyItem.OWNER_ID, new[] { historyItem.SKU_ID });
            relatedData.Register(historyItem.RECEIPT_ID);
            var price = cacheOwnerInfo.GetSkuRule(historyItem.OWNER_ID, historyItem.SKU_ID) == null
                ? 0M
                : cacheOwnerInfo.GetSkuRule(historyItem.OWNER_ID, historyItem.SKU_ID).OPERATION_PRICE.GetValueOrDefault();
            var qty = data.Sum(n => n.RECEIVED_QTY).GetValueOrDefault();
            // Each user gets an equal share rounded to 3 decimals with Math.Round's default
            // to-even rule. For example, 10 split among 3 users gives 3.333 each, a total of
            // 9.999.
            var pqty = Math.Round(qty / userInfos.Count, 3);
            // One timestamp is shared by all rows, so they carry the same work date and month; the
            // month is written without padding, for example "3".
            var now = DateTime.Now;
            var month = now.Month.ToString();
            foreach (var user in userInfos)
            {
                var item = new user_performance_data
                {
                    SKU_ID = historyItem.SKU_ID,
                    SKU_NAME = historyItem.SKU_NAME,
                    GUID = CommonMethod.GenerateGUID(),
                    WORK_ORDER_ID = historyItem.RECEIPT_ID,
                    OPERATION_DEVICE_TYPE = "RF",
                    STATUS = "10",
                    CREATE_MODE = "20",
                    EXTERNAL_ORDER_ID = relatedData.GetOrder()?.EXTERNAL_RECEIPT_ID,
                    OPERATION_PRICE = price,
                    FROM_CODE = CommonMethod.GenerateGUID(),
                    ORIGINAL_QTY = qty,
                    WORK_QTY = pqty,
                    USER_ID = user.UserID,
                    USER_NAME = user.UserName,
                    WORK_TYPE_SC = "IN",
                    WORK_DATE = now,
                    WORK_MONTH = month
                };
                // The fields are filled by rule before insertion, so the inserted entity already
                // carries them.
                autofillService.AutoFillModelData(item);
                unitOfWork.Insert(item);
            }
        }

        public void Valid(List<receipt_detail_history> data)
        {

        }
    }
}
