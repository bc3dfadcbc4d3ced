/*
 * Computes a storage fee for each inventory snapshot row and writes it, rounded to two decimals,
 * into INV_UDF1. Exceute skips an empty batch and runs Init, which groups rows by owner, registers
 * locations, owners and SKUs with the caches, and loads level-1 pack details in chunks.
 * CalculateStorageFee then walks each owner's rows. All of an owner's rows are skipped when the
 * owner is missing or OWNER_UDF1 is not a positive price. A single row is skipped for a bad pack
 * unit, an unparseable INV_DAY or a missing FIRST_RECEIPT_DATE, and keeps its INV_UDF1. Rows on
 * system-created locations and rows still inside the free period get "0.00".
 */
using Quantum.Framework;
using Quantum.Framework.Extension;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.WMS7.IService.Inventory;
using SCM.Contract.WMS7.IService.Inventory.IModelService;
using SCM.WMS7.DTO.Query.Inventory;
using SCM.WMS7.DTO.Query.Inventory.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.CustomsDeclaration.TALDEVAN.Fee.CalculateFee;
using SCM.WMS7.Service.CustomsDeclaration.Processor;
using SCM.WMS7.Service.CustomsDeclaration.Unity;
using System;
using System.Collections.Generic;
using System.Linq;

using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration.TALDEVAN.Fee
{
    public class CalculateStorageFeeProcess : IDataProcessor<inventory_history>
    {
        CrudRepositoryBase repo;
        IWmsWorkContext unity;
        CacheLocationData cacheLocData;
        CacheOwnerInfo cacheOwnerInfo;


        public CalculateStorageFeeProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.cacheLocData = unity.Resolve<CacheLocationData>();
            this.cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            this.factory = unity.Resolve<CalculateFeeProcessFactory>();
            // packDetails starts empty here, and InitPackDetail only appends to it, so rows loaded
            // for earlier batches on the same instance stay in the list.
            this.packDetails = new List<pack_detail>();
        }
        /// <summary>
        /// The unit ids the factory supports; IsValidatePackageId compares each pack's lowercased
        /// UOM_ID against this list.
        /// </summary>
        List<string> AllUomIds => factory.AllUomIds;
        CalculateFeeProcessFactory factory;

        Dictionary<string, List<inventory_history>> historyDic;
        List<pack_detail> packDetails;

        public void Init(List<inventory_history> list)
        {
            // historyDic is keyed by OWNER_ID; CalculateStorageFee reads the price and free days
            // once per key.
            historyDic = list.GroupBy(c => c.OWNER_ID)
                    .Select(x => new
                    {
                        Key = x.Key,
                        Val = x.ToList()
                    })
                    .ToDictionary(x => x.Key, y => y.Val);

            cacheLocData.RegisterIds(list.Select(c => c.LOC).Distinct().ToList());
            cacheOwnerInfo.AddOwners(list.Select(c => c.OWNER_ID).Distinct().ToArray(), false);

            historyDic.ForEach(item =>
            {
                cacheOwnerInfo.AddSkus(item.Key, item.Value.Select(c => c.SKU_ID).Distinct().ToArray());
            });

            InitPackDetail(list);
        }

        private void InitPackDetail(List<inventory_history> list)
        {
            // The distinct pack ids go through BatchProcess with a size of 1000, and each chunk it
            // hands out is queried separately, keeping only PACK_LEVEL "1" rows.
            var process = new BatchProcess<string>(list.Select(c => c.PACK_ID).Distinct().ToArray(), 1000);

            while (!process.IsProcessEnd)
            {
                List<string> itemPackIds = process.GetProcessData();

                packDetails.AddRange(repo.GetByQuery<pack_detail>(c => c.PACK_LEVEL == "1" && itemPackIds.Contains(c.PACK_ID)));
            }
        }

        public void Exceute(List<inventory_history> list)
        {
            if (list.Count == 0)
                return;

            Init(list);
            CalculateStorageFee();
        }

        public void CalculateStorageFee()
        {
            foreach (var itemOwner in historyDic)
            {
                var owner = cacheOwnerInfo.GetOwner(itemOwner.Key);
                // A missing owner skips the whole group and leaves INV_UDF1 unchanged on all of
                // its rows.
                if (owner == null)
                {
                    LogEx.LogError($"未找到货主{itemOwner.Key}信息");
                    continue;
                }

                // A price of zero or less also skips all rows of that owner.
                decimal price = owner.OWNER_UDF1.ToDecimal();
                if (price <= 0)
                {
                    LogEx.LogError($"货主{owner.OWNER_ID}自定义1维护有误");
                    continue;
                }

                foreach (var _item in itemOwner.Value)
                {
                    // The system-location check comes first, so such rows get "0.00" even when
                    // their pack or dates are invalid.
                    if (IsSysLoc(_item.LOC))
                    {
                        //跳过系统生成的库位不计算
                        _item.INV_UDF1 = "0.00";
                        continue;
                    }

                    if (!IsValidatePackageId(_item))
                        continue;

                    if (!IsValidateInvDay(_item.INV_DAY))
                        continue;

                    if (!FirstReceiptDateHasValue(_item))
                        continue;

                    if (!IsCalculateStorage(_item))
                    {
                        _item.INV_UDF1 = "0.00";
                        continue;
                    }

                    // pack is not null here, because IsValidatePackageId has already found a
                    // matching row for this PACK_ID.
                    var pack = packDetails.FirstOrDefault(c => c.PACK_ID == _item.PACK_ID);

                    var processHandler = factory.CreateInstance(_item.OWNER_ID, _item.SKU_ID, pack.UOM_ID);


                    decimal fee = processHandler.CalculateFee(_item.AVAILABLE_QTY.Value, price);
                    _item.INV_UDF1 = Math.Round(fee, 2).ToString();
                }
            }
        }

        /// <summary>
        /// 判断是否计算仓储费
        /// </summary>
        /// <returns></returns>
        private bool IsCalculateStorage(inventory_history history)
        {
            // The days from the first receipt to the inventory day are counted inclusively, and
            // OWNER_UDF5 free days are then subtracted. For example, a receipt on the 1st and an
            // inventory day on the 10th give 10 days: with 7 free days the result is 3 and the row
            // is charged, but with 10 free days the result is 0 and it is not. The caller has
            // already checked the owner, INV_DAY and FIRST_RECEIPT_DATE.
            var owner = cacheOwnerInfo.GetOwner(history.OWNER_ID);

            DateTime invDate = history.INV_DAY.ToDateTime().Value;
            //超出免计费起经过的天数
            int num = invDate.Date.Subtract(history.FIRST_RECEIPT_DATE.Value.Date).Days + 1
                - owner.OWNER_UDF5.ToInt();

            return num > 0;
        }

        private bool IsSysLoc(string loc)
        {
            var location = cacheLocData.GetLocation(loc);
            // A location not found in the cache counts as not system-created.
            return location != null && location.IS_SYS_CREATED == "Y";
        }

        private bool IsValidatePackageId(inventory_history history)
        {
            var pack = packDetails.FirstOrDefault(c => c.PACK_ID == history.PACK_ID);
            // A pack that is missing, or whose unit the factory does not support, is logged and
            // the row is skipped.
            if (pack == null || !AllUomIds.Contains(pack.UOM_ID.ToLower()))
            {
                LogEx.LogError($"库存快照{history.GUID}对应货品{history.SKU_ID}包装代码{history.PACK_ID}错误");
                return false;
            }

            return true;
        }

        private bool FirstReceiptDateHasValue(inventory_history history)
        {
            // A row without a first receipt date cannot have its free period counted, so it is
            // logged and skipped.
            if (history.FIRST_RECEIPT_DATE == null)
            {
                LogEx.LogError($"库存快照{history.GUID}对应货品{history.SKU_ID}首次入库日期错误");
                return false;
            }

            return true;
        }
        
        private bool IsValidateInvDay(string invDay)
        {
            // An INV_DAY that does not convert to a date skips the row without writing a log
            // entry, unlike the other checks.
            var invday = invDay.ToDateTime();
            if (invday == null)
            {
                return false;
            }

            return true;
        }
    }
}
