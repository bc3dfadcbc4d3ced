/*
 * Checks whether a tray or container number is acceptable for an owner, and recalculates container
 * totals from their detail rows. VerifyTrayNumberForOwnId runs a fixed chain of checks and returns
 * an "N" result with a formatted message at the first one that fails, or "Y" if all pass. For
 * check type "3" it also rejects a number still referenced by pick, replenishment or stockup rows.
 * UpdateOrderTotalQty sums detail quantities, weights and volume per container, writes them onto
 * the container rows and commits once at the end.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// The check order matters: the check type is tested first, then the owner, then open work
        /// (type "3" only), then the owner's barcode rule. Only the first failing check is
        /// reported.
        /// </summary>
        public SCM.WMS7.DTO.Other.WebApiResult VerifyTrayNumberForOwnId(string ownerId, string lpnId, string checkTrayType)
        {
            /*
                接口名称：VerifyTrayNumberForOwnId
                功能描述：校验托盘号格式
                参数：
                {
                    "ownerId":"货主代码",
                    "lpnId":"托盘号",
                    "checkTrayType":"1(收货上架),2(出库加工),3(拆盘补货)"
                }
            */
            var db = unity.Resolve<CrudRepositoryBase>();
            // Any value outside "1", "2" and "3" is rejected before the database is read for the
            // owner, and so is null.
            if (!new string[3] { "1", "2", "3" }.Contains(checkTrayType))
            {
                return new SCM.WMS7.DTO.Other.WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000085"), ownerId, checkTrayType) };//Unsupported checkTrayType 
            }
            // The owner must exist and have IS_ACTIVE "Y". An inactive owner gets the same message
            // as a missing one.
            SCM.WMS7.Model.Models.owner ownResult = db.Get<SCM.WMS7.Model.Models.owner>(n => n.OWNER_ID == ownerId && n.IS_ACTIVE == "Y", false);
            if (ownResult == null)
            {
                return new SCM.WMS7.DTO.Other.WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000086"), ownerId) };//Nonexistent ownerId
            }

            // Type "3" rejects the number while it has pick rows in status 10 or 25,
            // replenishments from it in any status except "40" and "150", or stockup rows in
            // status 10 or 20.
            if (checkTrayType == "3")
            {
                var pickDetails = db.GetQueryableByQuery<SCM.WMS7.Model.Models.shipping_pick_detail>(n => n.LPN_ID == lpnId && (n.ORDER_STATUS_SC == 10 || n.ORDER_STATUS_SC == 25), false);
                if (pickDetails != null && pickDetails.Any())
                {
                    return new SCM.WMS7.DTO.Other.WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000087"), ownerId, lpnId) };//LPN has Pick result
                }

                var replenishments = db.GetQueryableByQuery<SCM.WMS7.Model.Models.replenishment>(n => n.FROM_LPN_ID == lpnId && (n.REPLENISHMENT_STATUS_SC != "40" && n.REPLENISHMENT_STATUS_SC != "150"), false);
                if (replenishments != null && replenishments.Any())
                {
                    return new SCM.WMS7.DTO.Other.WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000088"), ownerId, lpnId) }; //LPN has replenishment to store
                }

                var stockups = db.GetQueryableByQuery<SCM.WMS7.Model.Models.shipping_stockup_detail>(n => n.LPN_ID == lpnId && (n.STOCKUP_STATUS_SC == 10 || n.STOCKUP_STATUS_SC == 20), false);
                if (stockups != null && stockups.Any())
                {
                    return new SCM.WMS7.DTO.Other.WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000089"), ownerId, lpnId) }; //LPN has stockup
                }
            }

            List<SCM.WMS7.Model.Models.barcode_rule_detail> barcodeRuleDetails;
            // Without a rule id on the owner there is nothing to check the number against, so the
            // call fails here.
            if (string.IsNullOrEmpty(ownResult.BARCODE_RULE_ID))
            {
                return new SCM.WMS7.DTO.Other.WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000090"), ownerId) }; //货主{0}没有指定托盘号规则
            }

            // Only active rule details are loaded. An empty result fails the call, just like a
            // missing rule id.
            barcodeRuleDetails = db.GetByQuery<SCM.WMS7.Model.Models.barcode_rule_detail>(n => n.BARCODE_RULE_ID == ownResult.BARCODE_RULE_ID && n.IS_ACTIVE == "Y", true, false);
            if (barcodeRuleDetails == null || !barcodeRuleDetails.Any())
            {
                return new SCM.WMS7.DTO.Other.WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000091"), ownerId, ownResult.BARCODE_RULE_ID) }; //Noexist barcodeRuleDetails
            }

            // Types "1" and "3" check against the detail whose BARCODE_FIELD is "LPN", and type
            // "2" against "SHIPPING_CONTAINER_ID". The same choice picks the label used in later
            // messages.
            var trayRuleType = new string[2] { "1", "3" }.Contains(checkTrayType) ? "LPN" : "SHIPPING_CONTAINER_ID";
            var trayNumName = new string[2] { "1", "3" }.Contains(checkTrayType) ? C.R("CustomizationWebApiService_000092") : C.R("CustomizationWebApiService_000093"); //托盘号;周转箱号
            // If several active details share that field, only the first one returned is used.
            var barcodeRuleDetail = barcodeRuleDetails.Where(o => o.BARCODE_FIELD == trayRuleType).FirstOrDefault();
            if (barcodeRuleDetail == null)
            {
                return new SCM.WMS7.DTO.Other.WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000094"), ownerId, ownResult.BARCODE_RULE_ID, trayNumName) }; //"Not finder {2} in {1} from oanwer {0}";              
            }
            // A zero minimum or maximum, or a minimum above the maximum, means the rule is treated
            // as unusable. For example, min 12 and max 10 fails here before the number's length is
            // looked at.
            if (barcodeRuleDetail.MIN_LENGTH == 0 || barcodeRuleDetail.MAX_LENGTH == 0 || barcodeRuleDetail.MIN_LENGTH > barcodeRuleDetail.MAX_LENGTH)
            {
                return new SCM.WMS7.DTO.Other.WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000095"), ownerId, lpnId, trayNumName) }; //"Barcode:{1} {2} from oanwer {0} formating fail"
            }

            // Both bounds are inclusive. With min 8 and max 10, "ABC12345" (8 characters) passes,
            // while an 11-character number fails.
            if (lpnId.Length < barcodeRuleDetail.MIN_LENGTH || lpnId.Length > barcodeRuleDetail.MAX_LENGTH)
            {
                return new SCM.WMS7.DTO.Other.WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000096"), ownerId, lpnId, trayNumName) }; //"Barcode:{1} {2} from oanwer {0} not in Min-Max length"}
            }
            // FIXED_CHAR may appear anywhere in the number, not at a fixed position. An empty
            // FIXED_CHAR skips this check.
            if (!string.IsNullOrEmpty(barcodeRuleDetail.FIXED_CHAR) && !lpnId.Contains(barcodeRuleDetail.FIXED_CHAR))
            {
                return new SCM.WMS7.DTO.Other.WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000097"), ownerId, lpnId, trayNumName) }; ;// from oanwer {0} not contain FIXED_CHAR
            }
            return new SCM.WMS7.DTO.Other.WebApiResult { EXEC_RESULT = "Y" };
        }
        #region 私有方法

        private void UpdateOrderTotalQty(List<string> containerIds, CrudRepositoryBase _repo)
        {
            // Loads the detail rows of every requested container. The columns are projected and
            // the list is materialized before grouping, so the sums are computed in memory.
            var sources = _repo.GetQueryableByQuery<shipping_container_detail>(n => containerIds.Contains(n.SHIPPING_CONTAINER_ID), false);
            // Null values count as 0 in each sum. For example, two rows for one container with
            // quantities 3 and null give a total of 3.
            var groups = sources.Select(n => new
            {
                n.SHIPPING_CONTAINER_ID,
                n.SCONTAINER_QTY,
                n.TOTAL_GROSS_WGT,
                n.TOTAL_NET_WGT,
                n.TOTAL_VOLUME
            }).ToList().GroupBy(n => n.SHIPPING_CONTAINER_ID).ToDictionary(n => n.Key, n => new
            {
                SCONTAINER_QTY = n.Sum(m => m.SCONTAINER_QTY ?? 0),
                TOTAL_GROSS_WGT = n.Sum(m => m.TOTAL_GROSS_WGT ?? 0),
                TOTAL_NET_WGT = n.Sum(m => m.TOTAL_NET_WGT ?? 0),
                TOTAL_VOLUME = n.Sum(m => m.TOTAL_VOLUME ?? 0)
            });
            // Each container is matched by id against the grouped sums built above.
            var containers = _repo.GetByQuery<shipping_container>(n => containerIds.Contains(n.SHIPPING_CONTAINER_ID), true, false);
            foreach (var c in containers)
            {
                // A container with no detail rows gets all four totals set to 0, so stale totals
                // are not kept.
                if (!groups.ContainsKey(c.SHIPPING_CONTAINER_ID))
                {
                    c.TOTAL_QTY = 0;
                    c.TOTAL_NET_WGT = 0;
                    c.TOTAL_GROSS_WGT = 0;
                    c.TOTAL_VOLUME = 0;
                    continue;
                }
                // The container's TOTAL_QTY is filled from the summed SCONTAINER_QTY of its detail
                // rows.
                c.TOTAL_QTY = groups[c.SHIPPING_CONTAINER_ID].SCONTAINER_QTY;
                c.TOTAL_NET_WGT = groups[c.SHIPPING_CONTAINER_ID].TOTAL_NET_WGT;
                c.TOTAL_GROSS_WGT = groups[c.SHIPPING_CONTAINER_ID].TOTAL_GROSS_WGT;
                c.TOTAL_VOLUME = groups[c.SHIPPING_CONTAINER_ID].TOTAL_VOLUME;
            }
            // A single commit runs after all containers are updated, rather than one commit per
            // container.
            _unitofWork.Commit(true);
        }
        #endregion

    }
}
