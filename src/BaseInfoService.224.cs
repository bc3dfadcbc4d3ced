/*
 * Applies owner activation rules driven by rent records, and hands several warehouse operations on
 * to other services. DisableOrEnableOwnerByExpiredRent reads owner-type billing_rent rows and
 * switches owners inactive or active. It copies each result onto lot_attribute_code rows through
 * the two private helpers, commits once and then clears the lot template caches. The other methods
 * resolve their collaborators from unity on each call: a parameterized SQL query for waves, a wave
 * sync call, a distribute confirmation whose path depends on an owner setting, and a batch packing
 * save run under a named lock.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Configration;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.BarCode;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Converter;
using SCM.WMS7.Service.Common.OuterApi;
using SCM.WMS7.Service.Common.Processor.Batch;
using SCM.WMS7.Service.Common.Processor.CommonProcess;
using SCM.WMS7.Service.Common.Processor.Distribute;
using SCM.WMS7.Service.Common.Processor.Inbound.Confirm;
using SCM.WMS7.Service.Common.Processor.Inbound.Confirm.Sorting;
using SCM.WMS7.Service.Common.Processor.Inbound.Confirm.Sorting.Matching;
using SCM.WMS7.Service.Common.Processor.Inbound.Confirm.Sorting.Matching.Traditional;
using SCM.WMS7.Service.Common.Processor.Inbound.Putaway;
using SCM.WMS7.Service.Common.Processor.ReceiptTally.TallyQty;
using SCM.WMS7.Service.Common.Processor.ReceiptTally.TaskGenerate;
using SCM.WMS7.Service.Common.Processor.ReceiptTally.VerifyQty;
using SCM.WMS7.Service.Common.Processor.Receiving;
using SCM.WMS7.Service.Common.StoredProcedure;
using SCM.WMS7.Service.Common.WaveStockupProcess;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using EFCore = Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 更改到期业主状态
        /// </summary>
        public List<string> DisableOrEnableOwnerByExpiredRent()
        {
            var resultList = new List<string>();
            var dbContext = unity.Resolve<BaseDataServiceEx>();
            var crud = unity.Resolve<CrudRepositoryBase>();

            // Only rent rows with CONTRACT_TYPE_SC "Owner" count. Any such row, whatever its
            // STATUS, keeps an owner out of the "no rent" list below; only STATUS 30 rows decide
            // activation.
            var billRentList = dbContext.Query<Model.Models.billing_rent>(p => p.CONTRACT_TYPE_SC == "Owner");
            var activeBillRentList = billRentList.Where(p => p.STATUS == 30).ToList();
            //拥有租金记录的业主
            var hasRentOwnerIds = billRentList.Select(p => p.CHARGE_OBJECT_ID).Distinct().ToList();

            //无租金信息记录的业主
            var ownerWithoutRentList = crud.GetByQuery<Model.Models.owner>(p => !hasRentOwnerIds.Contains(p.OWNER_ID));

            // The login user is read once and stamped on every owner and attribute code updated
            // below.
            var loginUser = UserContext.GetLoginUser();
            if (ownerWithoutRentList != null && ownerWithoutRentList.Any())
            {
                //无任何租金信息，停用
                foreach (var o in ownerWithoutRentList)
                {
                    // Owners already at "N" are skipped, so resultList gets only the IDs whose
                    // flag actually changed.
                    if (!o.IS_ACTIVE.Equals("N"))
                    {
                        o.IS_ACTIVE = "N";
                        AutoFillModelData(o);
                        crud.Update(o);
                        resultList.Add(o.OWNER_ID);
                    }
                }

                // Runs after the loop, so every owner in this list already has IS_ACTIVE "N", and
                // that is the value copied onto their attribute codes.
                DisableLotAttributeCode(ownerWithoutRentList, crud, loginUser);
            }

            // With no STATUS 30 rows the deactivations above are still committed. This return
            // skips the lot template cache clearing at the end.
            if (activeBillRentList == null || activeBillRentList.Count <= 0)
            {
                _unitofWork.Commit(true);
                return resultList;
            }

            // Each group holds one owner's STATUS 30 rents, keyed by CHARGE_OBJECT_ID.
            var billRentGrpByOwner = activeBillRentList.GroupBy(p => p.CHARGE_OBJECT_ID);
            var ownerIds = billRentGrpByOwner.Select(r => r.Key).ToList();
            var ownerList = _ownerCrud.GetByQuery(o => ownerIds.Contains(o.OWNER_ID));
            foreach (var grpItem in billRentGrpByOwner)
            {
                var owner = ownerList.FirstOrDefault(o => o.OWNER_ID == grpItem.Key);
                if (owner == null)
                {
                    // When no owner row exists for a charge object, a formatted message is added
                    // instead of an ID, so resultList mixes owner IDs and message text.
                    resultList.Add(string.Format(C.R("WebApiService_000362"), grpItem.Key));
                    continue;
                }
                else
                {
                    // One covering contract is enough. With rents ending yesterday and ending next
                    // month, the second still covers today, so the owner gets "Y". If no rent
                    // covers the current time, the owner gets "N".
                    var ownerActive = grpItem.Any(p => p.EFFECTIVE_DATE <= DateTime.Now && p.EXPIRATION_DATE >= DateTime.Now) ? "Y" : "N";
                    // The owner is written only when the computed flag differs, which keeps
                    // unchanged owners out of resultList.
                    if (!ownerActive.Equals(owner.IS_ACTIVE))
                    {
                        owner.IS_ACTIVE = ownerActive;
                        owner.UPDATED_BY = loginUser.UserID;
                        owner.UPDATED_DATE = DateTime.Now;
                        _ownerCrud.Update(owner);

                        resultList.Add(grpItem.Key);
                    }
                    continue;
                }
            }

            // Receives only STATUS 30 rows, so in the helper the active flag depends only on the
            // date range.
            UpdateLotAttributeCode(activeBillRentList, crud, loginUser);

            // Commits the owner updates and the attribute code updates from both helpers together.
            _unitofWork.Commit(true);

            //清除缓存
            CacheMethod.ClearCache<lot_template>(true);
            CacheMethod.ClearCache<lot_template_detail>(true);

            return resultList;
        }

        private void DisableLotAttributeCode(List<Model.Models.owner> ownerList, CrudRepositoryBase crud, DTO_LOGIN_USER_INFO user)
        {
            // Attribute codes are tied to owners through GROUP_ID equal to OWNER_ID.
            var ownerIdList = ownerList.Select(o => o.OWNER_ID);
            var codeList = crud.GetByQuery<Model.Models.lot_attribute_code>(n => ownerIdList.Contains(n.GROUP_ID));
            // With no matching codes the per-owner loop is skipped.
            if (codeList.Count == 0)
            {
                return;
            }

            foreach (var ownerItem in ownerList)
            {
                var isActive = ownerItem.IS_ACTIVE;
                var relMatchList = codeList.Where(n => n.GROUP_ID == ownerItem.OWNER_ID);

                foreach (var codeItem in relMatchList)
                {
                    // Copies the owner's current flag, not a fixed "N".
                    codeItem.IS_ACTIVE = ownerItem.IS_ACTIVE;
                    codeItem.UPDATED_BY = user.UserID;
                    codeItem.UPDATED_DATE = DateTime.Now;
                    crud.Update(codeItem);
                }
            }
        }

        private void UpdateLotAttributeCode(List<Model.Models.billing_rent> billRentList, CrudRepositoryBase crud, DTO_LOGIN_USER_INFO user)
        {
            var ownerIdList = billRentList.Select(o => o.CHARGE_OBJECT_ID);
            // GROUP_ID is matched against the charge object IDs. When nothing matches, the method
            // returns before the rent details are queried.
            var attrCodeList = crud.GetByQuery<Model.Models.lot_attribute_code>(n => ownerIdList.Contains(n.GROUP_ID));
            if (attrCodeList.Count == 0)
            {
                return;
            }

            var rentidList = billRentList.Select(o => o.RENT_ID);
            // Detail rows are loaded for every passed rent, and their CODE values are filtered per
            // owner below.
            var rentDetailList = crud.GetByQuery<Model.Models.billing_rent_detail>(n => rentidList.Contains(n.RENT_ID));

            // Grouping on a bool and ordering by key puts the false group first and the true group
            // last, so a code matched by both ends up "Y". Every row passed in from the caller has
            // STATUS 30, so the group there depends on whether the contract covers the current time.
            var rentGroupGroupByActive = billRentList.GroupBy(o => o.STATUS == 30 && o.EFFECTIVE_DATE <= DateTime.Now && o.EXPIRATION_DATE >= DateTime.Now).OrderBy(o => o.Key);
            foreach (var rentItem in rentGroupGroupByActive)
            {
                var isActive = rentItem.Key ? "Y" : "N";

                // Within one active or inactive group, rents are split again per owner.
                var ownerRentGroupByActive = rentItem.GroupBy(o => o.CHARGE_OBJECT_ID);
                foreach (var ownerRent in ownerRentGroupByActive)
                {
                    var ownerRentIDs = ownerRent.Select(o => o.RENT_ID);
                    // Collects the CODE values of the detail rows that belong to this owner's
                    // rents in the current group.
                    var codeList = rentDetailList.Where(n => ownerRentIDs.Contains(n.RENT_ID)).Select(o => o.CODE);

                    // Keeps only the CODE values equal to this owner's CHARGE_OBJECT_ID, then
                    // updates the attribute codes whose GROUP_ID is one of them.
                    foreach (var codeItem in attrCodeList.Where(n => codeList.Where(c => ownerRent.Select(o => o.CHARGE_OBJECT_ID).Contains(c)).Contains(n.GROUP_ID)))
                    {
                        codeItem.IS_ACTIVE = isActive;
                        codeItem.UPDATED_BY = user.UserID;
                        codeItem.UPDATED_DATE = DateTime.Now;
                        crud.Update(codeItem);
                    }
                }
            }
        }


        /// <summary>
        /// 下达波次
        /// </summary>
        /// <returns></returns>
        public List<WavesDTO> GetWavesToDps(string pickstatus, string ownerids)
        {
            var crud = unity.Resolve<CrudRepositoryBase>();
            var dbHelper = unity.Resolve<DbProviderFactory>();
            // Both values go in as single parameters. ownerids stays one string, however many IDs
            // it lists.
            var paramItemList = new System.Data.Common.DbParameter[] {
                dbHelper.CreateDbParameter("@ownerids",ownerids),
                dbHelper.CreateDbParameter("@pickstatus",pickstatus)
            };
            // Runs the SQL text held in DBSql.getWavesToDpsSql and maps each row to WavesDTO.
            var dataMap = crud.SqlQuery<WavesDTO>(DBSql.getWavesToDpsSql, paramItemList);
            return dataMap;
        }

        public SyncResult SyncDps(string waveIds)
        {
            var waveHandleService = unity.Resolve<IWaveStockupService>();
            // Empty entries are dropped, so "W1,,W2" becomes ["W1","W2"].
            var waveIdArray = waveIds.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            // Only the first sync result is returned, or null when the service returns none.
            return waveHandleService.WaveSyncDps(waveIdArray).FirstOrDefault();
        }

        public bool DistributeConfirmToCustomerNew(string receiptId, string skuId, string customerId, decimal distributeQty, bool isPLU, string shippingContainerId)
        {
            // The scanned value is turned into a SKU ID before the receipt detail lookup, so the
            // lookup matches on the resolved ID.
            skuId = CommonMethod.GetSkuIDBySkuBarcode("IN", receiptId, null, skuId, unity, null);
            var crud = unity.Resolve<CrudRepositoryBase>();
            var receiptDetail = crud.Get<Model.Models.receipt_detail>(n => n.RECEIPT_ID == receiptId && n.SKU_ID == skuId);
            var isEnableGenerateWavesForOutboundDistribute = false;
            CacheSysSetting cacheSysSetting = null;
            if (receiptDetail != null)
            {
                cacheSysSetting = unity.Resolve<CacheSysSetting>();
                // The distribute setting is cached for the receipt's owner before it is read.
                // Without a receipt detail the flag stays false.
                cacheSysSetting.CacheDistributeConfirmSetting(receiptDetail.OWNER_ID, "SYS-Metro-10002");
                var sysSet = cacheSysSetting.GetSetting("SYS-Metro-10002");
                // Only an exact "Y" turns on the processor path.
                isEnableGenerateWavesForOutboundDistribute = sysSet != null && "Y".Equals(sysSet.VALUE);
            }

            if (isEnableGenerateWavesForOutboundDistribute)
            {
                var distributeProcessor = unity.Resolve<IDistributeProcess>();
                LotAttributeInfo lotAtrr = null;
                var distributeDetail = new List<DistributeDetailQueryDTO>();
                // distributeDetail starts empty. It is passed to GenerateDistributes before
                // Confirm reads it.
                GenerateDistributes(receiptDetail.RECEIPT_ID, receiptDetail, customerId, distributeQty, crud, distributeDetail);
                distributeProcessor.InitReceivingInfo(receiptDetail, lotAtrr);
                distributeProcessor.ShippingContainerId = shippingContainerId;
                // The processor gets the same settings cache that was filled for this owner above.
                distributeProcessor.SetSysSetting(cacheSysSetting);
                distributeProcessor.Confirm(distributeDetail);
                return distributeProcessor.IsDistributeComplete;
            }

            // When the setting is off or no receipt detail was found, the older
            // DistributeConfirmToCustomer path handles the request.
            return DistributeConfirmToCustomer(receiptDetail, customerId, distributeQty, isPLU, shippingContainerId);
        }

        /// <summary>
        /// 保存发运打包检查件（暂存箱批处理）
        /// </summary>
        /// <returns></returns>
        public WebApiResult SaveShippingPackageBatch(List<ShippingPackingEditDTO> packingDtoList, WHConfigQueryDTO wh, int IsUpdate)
        {
            try
            {
                CheckExistData(unity, packingDtoList, IsUpdate);
            }
            catch (Exception ex)
            {
                // CheckExistData reports duplicates by throwing with the message "REPEAT". This
                // becomes a REPEAT result, and every other exception becomes FAIL with its
                // message.
                if (ex.Message.Equals("REPEAT"))
                {
                    return new WebApiResult { EXEC_RESULT = "REPEAT", ERROR_MSG = C.R("WebApiService_000363") };
                }
                else
                {
                    return new WebApiResult { EXEC_RESULT = "FAIL", ERROR_MSG = ex.Message };
                }
            }
            // The lock key uses the first waybill of the reorganized list, so an empty list throws
            // here.
            List<ShippingPackingEditDTO> Packing_EDT = OrgDataToSingle(packingDtoList);
            var iReviewServ = unity.Resolve<ReviewService>();
            WebApiResult result = null;
            // NoWait is passed as the lock condition. The using block releases the lock after the
            // save.
            using (var _lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("SaveShippingPackageBatch", Packing_EDT.First().WAYBILL_NO, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null, null, null))
            {
                _lockManager.SetWhId(wh.WH_GID);
                // 20 * 60 * 1000 = 1,200,000 ms, an expiry of twenty minutes.
                _lockManager.SetExpireTime(20 * 60 * 1000);
                _lockManager.Lock();
                // The save runs only after Lock has been called on the warehouse-scoped lock.
                result = iReviewServ.SaveShippingPackageBatch(Packing_EDT, wh);
            }
            return result;
        }
    }
}
