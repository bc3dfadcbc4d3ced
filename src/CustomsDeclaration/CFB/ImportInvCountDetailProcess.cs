/*
 * Imports a list of inventory count detail rows and turns each row into first-count detail lines
 * for one count order. Init stores the rows and the count id, and Exceute then loads the order
 * through the related-data cache, checks the order and the rows, and takes a lock keyed by the
 * count id. Under that lock each row becomes a SQL filter, finds matching inventory through
 * InvInfoService, generates detail lines and is committed on its own. The result has one Y or N
 * entry per row that the loop reaches.
 */
using Newtonsoft.Json.Linq;
using SCM.WMS7.DTO.Data;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Import.CFB;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;

namespace SCM.WMS7.Service.CustomsDeclaration.CFB
{
    /// <summary>
    /// 导入盘点明细
    /// </summary>
    public class ImportInvCountDetailProcess
    {
        private CrudRepositoryBase repo;
        private IWmsWorkContext unity;
        /// <summary>
        /// Filled by SetInvCount from the related-data cache; null until Exceute runs.
        /// </summary>
        private inv_count order;
        private inv_count_rule invCountRule;
        private InvInfoService invInfoService;
        private UnitOfWork<Model.Models.scmwmsContext> unitofWork;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public ImportInvCountDetailProcess(CrudRepositoryBase repo, IWmsWorkContext unity, UnitOfWork<Model.Models.scmwmsContext> unitofWork)
        {
            this.repo = repo;
            this.unity = unity;
            this.unitofWork = unitofWork;
            // Resolved once here and reused for every imported row, so its per-row settings are
            // reset inside the loop in Exceute.
            this.invInfoService = unity.Resolve<InvInfoService>();
            this.releateData = unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheInvCountRelatedData>();
            this.unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<Model.Models.scmwmsContext>>();
        }
        private List<CFBImportInvCountDetailDTO> importData;


        private SCM.WMS7.Service.Common.Cache.CacheInvCountRelatedData releateData;
        private CacheRuleInfo ruleReleateData;
        protected UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap;

       
        /// <summary>
        /// Count order id, used as the cache key, the lock key and the inventory query key.
        /// </summary>
        private string id;
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="data"></param>
        /// <param name="id"></param>
        public void Init(List<CFBImportInvCountDetailDTO> data, string id)
        {
            this.importData = data;
            this.id = id;
        }

        

        /// <summary>
        /// 执行
        /// </summary>
        /// <returns></returns>
        /// <exception cref="BusinessException"></exception>
        public List<SyncResult> Exceute()
        {
            // Order-level and row-level checks throw before the lock is taken, so a bad order or
            // an inconsistent file fails as a whole and writes nothing.
            SetInvCount();
            CheckInvCount();
            CheckImportData();

            var result = new List<SyncResult>();

            var existKeys = new Dictionary<CFBImportInvCountDetailDTO, string>();
            // Locks the operation name plus the count id in the current warehouse, so two imports
            // or generations for the same count do not interleave.
            using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLockSingle = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<InvCountOprationDesc>("InvCountGenerateFSTDetail", id))
            {
                quantumLockSingle.SetWhId(CommonMethod.GetWhGid(this.unity));
                quantumLockSingle.SetExpireTime(10000);
                quantumLockSingle.Lock();

                foreach (var item in importData)
                {
                    try
                    {
                        // Each row is its own unit: inner commits are held back and the single
                        // commit below writes that row's work, so rows committed before a later
                        // failure stay in place.
                        unitOfWorkWrap.ProhibitCommit();

                        invInfoService.EnableNewUnitWork = true;
                        invInfoService.RestoreInvSql();

                        string strWhere = this.GenerateSqlWhere(item);
                        //判定数据是否和之前的重复
                        if (existKeys.Keys.Contains(item))
                        {
                            throw new BusinessException(C.R("数据重复，请检查!"));
                        }
                        existKeys.Add(item, strWhere);
                        List<InventoryDTO> invInfos = invInfoService.GetInventoryByInvcount(id, order.OWNER_ID, sqlWhere: strWhere);

                        if (invInfos == null || !invInfos.Any())
                        {
                            throw new BusinessException(C.R("未查询到符合条件的库存，请检查!"));
                        }

                        // Builds the first-count detail lines from the inventory that matched this
                        // row's filter.
                        invInfoService.GenFirstCountDetail(id, null, null, null, invInfos, false);

                        AppServiceCommon.Commit(this.unity, () => { });
                        result.Add(new SyncResult() { IS_OK = "Y", DATA = item });

                    }
                    catch (BusinessException e)
                    {

                        result.Add(new SyncResult() { IS_OK = "N", DATA = item, ERROR_MSG = e.Message });

                    }
                }


            }

            return result;
        }

        /// <summary>
        /// 准备关联数据
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void SetInvCount()
        {
            this.releateData.Register(this.id);
            this.order = releateData.GetOrder();
        }

        /// <summary>
        /// 转义SQL字符串值
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string SqlText(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// 生成筛选条件
        /// </summary>
        /// <returns></returns>
        /// <exception cref="BusinessException"></exception>
        private string GenerateSqlWhere(CFBImportInvCountDetailDTO importOrder)
        {
            var strWhere = string.Empty;

            if (importOrder.IMPOTT_TYPE ==  CFBInvCountImportType.SKU.Code())
            {
                strWhere = string.Format("INV_LOT_LOC_LPN_CASE.SKU_ID = '{0}'", SqlText(importOrder.SKU_ID));
            }
            if (importOrder.IMPOTT_TYPE == CFBInvCountImportType.Location.Code())
            {
                strWhere = string.Format("INV_LOT_LOC_LPN_CASE.SKU_ID = '{0}' AND INV_LOT_LOC_LPN_CASE.LOC = '{1}'", SqlText(importOrder.SKU_ID), SqlText(importOrder.LOC));
            }
            if (importOrder.IMPOTT_TYPE == CFBInvCountImportType.ExternalLot.Code())
            {
                strWhere = string.Format("INV_LOT_LOC_LPN_CASE.SKU_ID = '{0}' AND LOT_ATTRIBUTE.EXTERNAL_LOT = '{1}'", SqlText(importOrder.SKU_ID), SqlText(importOrder.EXTERNAL_LOT));
            }

            if (importOrder.IMPOTT_TYPE == CFBInvCountImportType.Batch.Code())
            {
                // Dates go in through string.Format's default formatting of the nullable value
                // without SqlText, and a null date becomes an empty literal ''.
                strWhere = string.Format("INV_LOT_LOC_LPN_CASE.SKU_ID = '{0}' AND LOT_ATTRIBUTE.PRODUCE_DATE = '{1}'", SqlText(importOrder.SKU_ID), importOrder.PRODUCE_DATE);
            }
            if (importOrder.IMPOTT_TYPE == CFBInvCountImportType.ExpireDate.Code())
            {
                strWhere = string.Format("INV_LOT_LOC_LPN_CASE.SKU_ID = '{0}' AND LOT_ATTRIBUTE.EXPIRE_DATE = '{1}'", SqlText(importOrder.SKU_ID), importOrder.EXPIRE_DATE);
            }
            if (importOrder.IMPOTT_TYPE == CFBInvCountImportType.ExternalLotAndEXPIRE_DATEPRODUCE_DATE.Code())
            {
                strWhere = string.Format("INV_LOT_LOC_LPN_CASE.SKU_ID = '{0}' AND LOT_ATTRIBUTE.EXTERNAL_LOT = '{1}' AND LOT_ATTRIBUTE.PRODUCE_DATE = '{2}'", SqlText(importOrder.SKU_ID), SqlText(importOrder.EXTERNAL_LOT), importOrder.PRODUCE_DATE);
            }
            if (importOrder.IMPOTT_TYPE == CFBInvCountImportType.ExternalLotAndEXPIRE_DATE.Code())
            {
                strWhere = string.Format("INV_LOT_LOC_LPN_CASE.SKU_ID = '{0}' AND LOT_ATTRIBUTE.EXTERNAL_LOT = '{1}' AND LOT_ATTRIBUTE.EXPIRE_DATE = '{2}'", SqlText(importOrder.SKU_ID), SqlText(importOrder.EXTERNAL_LOT), importOrder.EXPIRE_DATE);
            }
            if (importOrder.IMPOTT_TYPE == CFBInvCountImportType.EXPIRE_DATEAndPROCUDE_DATE.Code())
            {
                strWhere = string.Format("INV_LOT_LOC_LPN_CASE.SKU_ID = '{0}' AND LOT_ATTRIBUTE.PRODUCE_DATE = '{1}' AND LOT_ATTRIBUTE.EXPIRE_DATE = '{2}'", SqlText(importOrder.SKU_ID), importOrder.PRODUCE_DATE, importOrder.EXPIRE_DATE);
            }
            return strWhere;
        }

        /// <summary>
        /// 检查盘点单数据是否合格
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void CheckInvCount()
        {
            if (this.order == null)
            {
                throw new BusinessException(C.R("数据不存在或已被删除"));
            }
            if (this.order.INVCOUNT_STATUS_SC != InvCountStatus.New)
            {
                throw new BusinessException(C.R("非开放状态不允许导入"));
            }
            if (this.order.INVCOUNT_RULE_ID.IsNullOrEmpty())
            {
                throw new BusinessException(C.R("盘点规则不能为空"));
            }
        }

        /// <summary>
        /// 检查导入数据是否合格
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void CheckImportData()
        {
            if (StringHelper.IsEmpty(importData))
            {
                throw new BusinessException(C.R("导入数据不能为空"));
            }

            if (importData.Any(n => n.SKU_ID.IsNullOrEmpty()))
            {
                throw new BusinessException(C.R("SKU不能为空"));
            }

            //检查是否全都有值
            if (importData.Count(a => string.IsNullOrEmpty(a.LOC)) != 0)
            {
                if (importData.Count(a => string.IsNullOrEmpty(a.LOC)) != importData.Count())
                {
                    throw new BusinessException(C.R("导入字段必须一致LOC"));
                }
            }

            if (importData.Count(a => string.IsNullOrEmpty(a.EXTERNAL_LOT)) != 0)
            {
                if (importData.Count(a => string.IsNullOrEmpty(a.EXTERNAL_LOT)) != importData.Count())
                {
                    throw new BusinessException(C.R("导入字段必须一致EXTERNAL_LOT"));
                }
            }

            // The date columns are tested on HasValue rather than emptiness, but they follow the
            // same all-or-none rule.
            if (importData.Count(a => a.PRODUCE_DATE.HasValue) != 0)
            {
                
                if (importData.Count(a => a.PRODUCE_DATE.HasValue) != importData.Count())
                {
                    throw new BusinessException(C.R("导入字段必须一致PRODUCE_DATE"));
                }
            }

            if (importData.Count(a => a.EXPIRE_DATE.HasValue) != 0)
            {
               
                if (importData.Count(a => a.EXPIRE_DATE.HasValue) != importData.Count())
                {
                    throw new BusinessException(C.R("导入字段必须一致EXPIRE_DATE"));
                }
            }
        }
    }
}
