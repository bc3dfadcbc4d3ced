/*
 * Maintains SKU substitution groups and works out replacement ratios during outbound allocation.
 * Each group is a sku_replace record for one owner, holding up to ten SKU slots with a ratio per
 * slot. Saving validates the record, clears the group code from the sku_rule rows of the SKUs it
 * held before, and stamps the code on the SKUs it holds now. It then inserts or updates the record
 * inside a ReadCommitted transaction; deleting clears those codes before removing the records.
 * Ratio lookups read the SKU, its sku_rule and the active sku_replace record through the owner
 * cache, and return the SKU itself at ratio 1 followed by each usable substitute scaled against
 * the SKU's own ratio. The pack service is shared state: it is initialised with a pack id just
 * before its details are read for each substitute.
 */
using AutoMapper;
using DBWarehouseCore;
using Microsoft.EntityFrameworkCore;
using Quantum.Applications;
using Quantum.FrameWork.Cache;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Model;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.WebApp;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Auxiliary;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using static SCM.WMS7.Service.Common.CacheOwnerInfoExtensions;

namespace SCM.WMS7.Service
{
    using AutoMapper = SCM.WMS7.DTO.AutoMapper;
    public partial class SkuReplaceService : BaseService, ISkuReplaceService
    {
        //数据层操作基类
        private BaseDataServiceEx _baseDataEx;
        /// <summary>
        /// Generic repository used for reads by key or expression, inserts, updates and batch
        /// deletes of sku_replace, owner, sku and pack_detail rows.
        /// </summary>
        private CrudRepositoryBase _crud;
        //上下文
        private UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// Work context that every dependency is resolved from; it is also passed to CommonMethod
        /// and to the system-setting check for the substitution switch.
        /// </summary>
        private IWmsWorkContext _unity;
        //自定义业务方法
        private UdfMethod _udfmethod;
        /// <summary>
        /// RDS封装
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;
        /// <summary>
        /// Resolved on first access and then reused; both SaveSkuRuleCode and DelOldRelpase issue
        /// their batch sku_rule updates and commits through it.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> UnitofWorkWrap => unitofWorkWrap ??= _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();

        /// <summary>
        /// Pack service that keeps state between Init(packId) and GetPackDetailsByID. It may be
        /// null, in which case pack details are queried directly, and SetSkuPackService can replace
        /// it.
        /// </summary>
        private ISkuPackService skuPackService;
        /// <summary>
        /// 共享类
        /// </summary>
        private CacheOwnerInfo ownerInfo;

        public SkuReplaceService(IWmsWorkContext unity)
        {
            // The dependencies come from the caller's work context, so they share its unit of work.
            _unity = unity;
            _baseDataEx = unity.Resolve<BaseDataServiceEx>();
            _crud = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _udfmethod = unity.Resolve<UdfMethod>();
            skuPackService = unity.Resolve<ISkuPackService>();
            // The owner cache resolved here supplies SKUs, sku_rule rows and sku_replace records
            // to the ratio lookups.
            ownerInfo = unity.Resolve<CacheOwnerInfo>();
        }
        /// <summary>
        /// Fills default fields on an entity before insert or update: the shared CommonMethod
        /// helper runs first with this service's context, then the base-class version.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// Returns the sku_replace rows matching the dynamic search parameters, projected into the
        /// query DTO.
        /// </summary>
        public List<SkuReplaceQueryDTO> GetSkuReplaceByParam(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<sku_replace, SkuReplaceQueryDTO>(searchParameters);
        }

        /// <summary>
        /// Runs the same search as GetSkuReplaceByParam but projects into the edit DTO, so records
        /// come back in the shape that SaveskuReplaceEdit accepts.
        /// </summary>
        public List<SkuReplaceEditDTO> GetSkuPackEditByParam(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<sku_replace, SkuReplaceEditDTO>(searchParameters);
        }

        /// <summary>
        /// Deletes every sku_replace whose SUBSTITUTE_CODE_GROUP is in the given list, first
        /// blanking that code on the sku_rule rows of the SKUs each record held. The returned list
        /// gets no entries added, so a failure shows up only as the rethrown exception.
        /// </summary>
        public List<SyncResult> DeleteById(List<string> guids)
        {
            List<SyncResult> syncResult = new List<SyncResult>();
            // ReadCommitted transaction on the unit of work's database context; it is rolled back
            // if any step below throws.
            using var trans = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                // 当前组要删除，则删除规则时，把组清楚
                var skuReplaceByGroupList = _crud.GetByQuery<sku_replace>(s=> guids.Contains(s.SUBSTITUTE_CODE_GROUP));
                // Each record is mapped to an edit DTO with its group code set to empty, so
                // SaveSkuRuleCode writes an empty code onto the owner's SKUs taken from the
                // record's slots. Example: deleting group G whose slots hold A and B for owner O
                // sets the sku_rule group of O/A and O/B to empty.
                if (skuReplaceByGroupList != null && skuReplaceByGroupList.Count>0) 
                {
                    foreach (var item in skuReplaceByGroupList)
                    {
                        var editModel = AutoMapper.WmsAutoMapper.Mapper.Map<sku_replace, SkuReplaceEditDTO>(item);
                        editModel.SUBSTITUTE_CODE_GROUP = "";
                        SaveSkuRuleCode(editModel);
                    }
                }
                // Removal runs after the sku_rule rows are cleared, so no SKU is left pointing at
                // a group that no longer exists.
                _crud.BatchDelete<sku_replace>(d => guids.Contains(d.SUBSTITUTE_CODE_GROUP));
                // Pending changes are saved through the unit of work before the database
                // transaction is committed.
                _unitofWork.Commit();
                trans.Commit();
                return syncResult;
            }
            catch (Exception)
            {
                // A failure during rollback is only logged at debug level, so the exception
                // rethrown is the original one from the try block.
                try
                {
                    trans.Rollback();
                }
                catch (Exception ex)
                {
                    LogEx.LogDebug(ex.Message);
                }
                throw;
            }
        }


        /// <summary>
        /// 获得货品list
        /// </summary>
        /// <param name="skuReplaceEditDTO"></param>
        /// <returns></returns>
        private List<string> skuList(SkuReplaceEditDTO skuReplaceEditDTO)
        {
            // Collects the non-empty SKU_ID1 to SKU_ID10 values of the DTO in slot order. Empty
            // slots are skipped and repeated ids are kept, which the duplicate check in
            // CheckSkuRelpase relies on. Example: slots A, empty, B, A give [A, B, A].
            var skuIdList = new List<string>();
            if (!string.IsNullOrEmpty(skuReplaceEditDTO.SKU_ID1))
            {
                skuIdList.Add(skuReplaceEditDTO.SKU_ID1);
            }
            if (!string.IsNullOrEmpty(skuReplaceEditDTO.SKU_ID2))
            {
                skuIdList.Add(skuReplaceEditDTO.SKU_ID2);
            }
            if (!string.IsNullOrEmpty(skuReplaceEditDTO.SKU_ID3))
            {
                skuIdList.Add(skuReplaceEditDTO.SKU_ID3);
            }
            if (!string.IsNullOrEmpty(skuReplaceEditDTO.SKU_ID4))
            {
                skuIdList.Add(skuReplaceEditDTO.SKU_ID4);
            }
            if (!string.IsNullOrEmpty(skuReplaceEditDTO.SKU_ID5))
            {
                skuIdList.Add(skuReplaceEditDTO.SKU_ID5);
            }
            if (!string.IsNullOrEmpty(skuReplaceEditDTO.SKU_ID6))
            {
                skuIdList.Add(skuReplaceEditDTO.SKU_ID6);
            }
            if (!string.IsNullOrEmpty(skuReplaceEditDTO.SKU_ID7))
            {
                skuIdList.Add(skuReplaceEditDTO.SKU_ID7);
            }
            if (!string.IsNullOrEmpty(skuReplaceEditDTO.SKU_ID8))
            {
                skuIdList.Add(skuReplaceEditDTO.SKU_ID8);
            }
            if (!string.IsNullOrEmpty(skuReplaceEditDTO.SKU_ID9))
            {
                skuIdList.Add(skuReplaceEditDTO.SKU_ID9);
            }
            if (!string.IsNullOrEmpty(skuReplaceEditDTO.SKU_ID10))
            {
                skuIdList.Add(skuReplaceEditDTO.SKU_ID10);
            }
            return skuIdList;
        }

        /// <summary>
        /// Imports edit DTOs one by one. Each item is saved in its own transaction by
        /// SaveskuReplaceEdit, so a failing item does not undo the ones saved before it. Null or
        /// empty input returns an empty list.
        /// </summary>
        public List<object> SaveImport(List<SkuReplaceEditDTO> skuRepalceList)
        {
            List<object> resultList = new List<object>();
            if (skuRepalceList == null || !skuRepalceList.Any())
            {
                return resultList;
            }
            // Items are gathered by group code and owner before saving, so rows with the same
            // group code and owner are saved one after another.
            Dictionary<ValueTuple<string, string>, List<SkuReplaceEditDTO>> skuReplaceDict = skuRepalceList.GroupBy(s => new ValueTuple<string, string>(s.SUBSTITUTE_CODE_GROUP, s.OWNER_ID))
                                                                                    .ToDictionary(s => s.Key, s => s.ToList());

            foreach (var kv in skuReplaceDict)
            {
                foreach (var item in kv.Value.ToList())
                {
                    try
                    {
                        // A second row for a group that was already saved takes the update path of
                        // SaveskuReplaceEdit, because the group code is the record key.
                        SaveskuReplaceEdit(item);
                    }
                    catch (Exception ex)
                    {
                        // Each failure is reported as a two-element list holding the input item
                        // and the exception message; successful items add nothing.
                        resultList.Add(new List<object>() { item, ex.Message });
                    }
                }
            }
            return resultList;
        }

        /// <summary>
        /// 获取明细记录信息
        /// </summary>
        /// <param name="id"> </param>
        /// <returns></returns>
		public sku_replace GetSkuReplaceEditById(string id)
        {
            // An empty id yields a new blank entity instead of a database lookup; any other id is
            // fetched by the record key.
            var entity = new sku_replace();
            if (string.IsNullOrEmpty(id))
            {
                return entity;
            }

            entity = _crud.GetByID<sku_replace>(new object[] { id });
            return entity;
        }

        /// <summary>
        /// Inserts or updates one substitution group keyed by SUBSTITUTE_CODE_GROUP and returns
        /// that code. The DTO is validated, stamped onto sku_rule, and completed with SKU names and
        /// zeroed ratios for empty slots. Only then is it mapped onto the entity, so the saved
        /// record carries those filled values.
        /// </summary>
        public string SaveskuReplaceEdit(SkuReplaceEditDTO skuReplaceEditDTO)
        {
            using var trans = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                // A missing record selects the insert path and validation in "new" mode, where any
                // existing group of the same owner that shares a SKU is rejected.
                var entitySkuReplace = _crud.GetByID<sku_replace>(skuReplaceEditDTO.SUBSTITUTE_CODE_GROUP);
                if (entitySkuReplace == null)
                {
                    CheckSkuRelpase(skuReplaceEditDTO, "new");
                    SaveSkuRuleCode(skuReplaceEditDTO);
                    // CheckOwnerSku fills blank names and zeroes the ratios of empty slots on the
                    // DTO, and the mapping below then copies those values into the new entity.
                    CheckOwnerSku(skuReplaceEditDTO);
                    entitySkuReplace = AutoMapper.WmsAutoMapper.Mapper.Map<SkuReplaceEditDTO, sku_replace>(skuReplaceEditDTO);
                    AutoFillModelData<sku_replace>((entitySkuReplace));
                    _crud.Insert<sku_replace>(entitySkuReplace);

                }
                else
                {
                    // Any operate value other than "new" takes the edit rules in CheckSkuRelpase.
                    // There, only a slot value shared by two or more overlapping records fails, so
                    // the stored record matching itself once does not.
                    CheckSkuRelpase(skuReplaceEditDTO, "eidt");
                    // Old SKUs lose the group code first, and SaveSkuRuleCode then writes it onto
                    // the SKUs now in the DTO. A SKU removed from the group ends with an empty
                    // code while a kept one keeps it; running the two calls the other way round
                    // would blank the kept SKUs.
                    DelOldRelpase(entitySkuReplace);
                    SaveSkuRuleCode(skuReplaceEditDTO);
                    CheckOwnerSku(skuReplaceEditDTO);
                    // Maps onto the loaded entity in place, so the update writes the edited values
                    // over the stored ones.
                    AutoMapper.WmsAutoMapper.Mapper.Map<SkuReplaceEditDTO, sku_replace>(skuReplaceEditDTO, entitySkuReplace);
                    AutoFillModelData<sku_replace>((entitySkuReplace));
                    _crud.Update<sku_replace>(entitySkuReplace);
                }
                // Changes are saved through the unit of work, then the transaction is committed,
                // and the group code is returned as the record key.
                _unitofWork.Commit();
                trans.Commit();
                return skuReplaceEditDTO.SUBSTITUTE_CODE_GROUP;
            }
            catch (Exception)
            {
                try
                {
                    trans.Rollback();
                }
                catch (Exception ex)
                {
                    LogEx.LogDebug(ex.Message);
                }
                throw;
            }
        }

        /// <summary>
        /// 当前规则下的货品更新替代组
        /// </summary>
        /// <param name="skuReplaceEditDTO"></param>
        private void SaveSkuRuleCode(SkuReplaceEditDTO skuReplaceEditDTO)
        {
            // Sets SUBSTITUTE_CODE_GROUP on the owner's sku_rule rows whose SKU_ID is among the
            // DTO's filled slots, using one batch update built from a dynamic query model. With an
            // empty code this clears those rows instead, which DeleteById relies on. If no slot is
            // filled, nothing is updated or committed.
            var skuIdList = skuList(skuReplaceEditDTO);

            var skuRulegroupCode = skuReplaceEditDTO.SUBSTITUTE_CODE_GROUP;
            var ownerId = skuReplaceEditDTO.OWNER_ID;

            if (skuIdList.Any())
            {
                QueryModel model = new QueryModel();
                model.Items.Add(new ConditionItem() { Field = "OWNER_ID", Value = ownerId });
                // The Include method makes the SKU_ID condition match any id in the array,
                // combined with the owner condition.
                model.Items.Add(new ConditionItem() { Field = "SKU_ID", Value = skuIdList.ToArray(), Method = QueryMethod.Include });
                UnitofWorkWrap.BatchUpdate<sku_rule>(model, s => new sku_rule() { SUBSTITUTE_CODE_GROUP = skuRulegroupCode });
                // The batch update is committed through the wrapper straight away, separately from
                // the caller's unit of work commit.
                UnitofWorkWrap.Commit();
            }
        }


        /// <summary>
        /// 检验货主和货品
        /// </summary>
        /// <param name="editDTO"></param>
        private void CheckOwnerSku(SkuReplaceEditDTO editDTO)
        {
            // Checks the owner and every filled SKU slot against the owner's SKUs, and completes
            // the DTO in place. A blank name is taken from the matching SKU, and an empty slot
            // gets an empty name and a ratio of 0.
            var entityOwner = _crud.GetByID<owner>(editDTO.OWNER_ID);
            if (entityOwner == null)
            {
                throw new Exception("货主" + editDTO.OWNER_ID + "不存在！");
            }

            // All of the owner's SKUs are loaded once and each slot is searched in memory; an
            // owner with no SKUs fails before any slot is checked.
            var skuList = _crud.GetByQuery<sku>(s => s.OWNER_ID == editDTO.OWNER_ID).ToList();
            if (skuList != null && !skuList.Any())
            {
                throw new Exception("当前货主" + editDTO.OWNER_ID + "下没有货品！");
            }
            if (!string.IsNullOrEmpty(editDTO.SKU_ID1))
            {
                // A slot id that matches none of the owner's SKUs throws with that id in the
                // message; a name that was already supplied is kept as given.
                var entitySku1 = skuList.Where(s => s.SKU_ID == editDTO.SKU_ID1).ToList();
                if (entitySku1 != null && !entitySku1.Any())
                {
                    throw new Exception("货品" + editDTO.SKU_ID1 + "不存在！");
                }
                if (string.IsNullOrEmpty(editDTO.SKU_NAME1))
                {
                    editDTO.SKU_NAME1 = entitySku1.First().SKU_NAME;
                }
            }
            else
            {
                // Empty slots are normalised so the stored record has no stray name or ratio;
                // GetAllSkuReplaceData later skips them because their SKU id is empty.
                editDTO.SKU_NAME1 = "";
                editDTO.REPLACE_MODULUS1 = 0;
            }
            if (!string.IsNullOrEmpty(editDTO.SKU_ID2))
            {
                var entitySku2 = skuList.Where(s => s.SKU_ID == editDTO.SKU_ID2).ToList();
                if (entitySku2 != null && !entitySku2.Any())
                {
                    throw new Exception("货品" + editDTO.SKU_ID2 + "不存在！");
                }
                // The second slot's name property is SKU_NAME_2; slots 2 to 10 repeat the same
                // check and fill as slot 1.
                if (string.IsNullOrEmpty(editDTO.SKU_NAME_2))
                {
                    editDTO.SKU_NAME_2 = entitySku2.First().SKU_NAME;
                }
            }
            else
            {
                editDTO.SKU_NAME_2 = "";
                editDTO.REPLACE_MODULUS2 = 0;
            }
            if (!string.IsNullOrEmpty(editDTO.SKU_ID3))
            {
                var entitySku3 = skuList.Where(s => s.SKU_ID == editDTO.SKU_ID3).ToList();
                if (entitySku3 != null && !entitySku3.Any())
                {
                    throw new Exception("货品" + editDTO.SKU_ID3 + "不存在！");
                }
                if (string.IsNullOrEmpty(editDTO.SKU_NAME3))
                {
                    editDTO.SKU_NAME3 = entitySku3.First().SKU_NAME;
                }
            }
            else
            {
                editDTO.SKU_NAME3 = "";
                editDTO.REPLACE_MODULUS3 = 0;
            }
            if (!string.IsNullOrEmpty(editDTO.SKU_ID4))
            {
                var entitySku4 = skuList.Where(s => s.SKU_ID == editDTO.SKU_ID4).ToList();
                if (entitySku4 != null && !entitySku4.Any())
                {
                    throw new Exception("货品" + editDTO.SKU_ID4 + "不存在！");
                }
                if (string.IsNullOrEmpty(editDTO.SKU_NAME4))
                {
                    editDTO.SKU_NAME4 = entitySku4.First().SKU_NAME;
                }
            }
            else
            {
                editDTO.SKU_NAME4 = "";
                editDTO.REPLACE_MODULUS4 = 0;
            }
            if (!string.IsNullOrEmpty(editDTO.SKU_ID5))
            {
                var entitySku5 = skuList.Where(s => s.SKU_ID == editDTO.SKU_ID5).ToList();
                if (entitySku5 != null && !entitySku5.Any())
                {
                    throw new Exception("货品" + editDTO.SKU_ID5 + "不存在！");
                }
                if (string.IsNullOrEmpty(editDTO.SKU_NAME5))
                {
                    editDTO.SKU_NAME5 = entitySku5.First().SKU_NAME;
                }
            }
            else
            {
                editDTO.SKU_NAME5 = "";
                editDTO.REPLACE_MODULUS5 = 0;
            }
            if (!string.IsNullOrEmpty(editDTO.SKU_ID6))
            {
                var entitySku6 = skuList.Where(s => s.SKU_ID == editDTO.SKU_ID6).ToList();
                if (entitySku6 != null && !entitySku6.Any())
                {
                    throw new Exception("货品" + editDTO.SKU_ID6 + "不存在！");
                }
                if (string.IsNullOrEmpty(editDTO.SKU_NAME6))
                {
                    editDTO.SKU_NAME6 = entitySku6.First().SKU_NAME;
                }
            }
            else
            {
                editDTO.SKU_NAME6 = "";
                editDTO.REPLACE_MODULUS6 = 0;
            }
            if (!string.IsNullOrEmpty(editDTO.SKU_ID7))
            {
                var entitySku7 = skuList.Where(s => s.SKU_ID == editDTO.SKU_ID7).ToList();
                if (entitySku7 != null && !entitySku7.Any())
                {
                    throw new Exception("货品" + editDTO.SKU_ID7 + "不存在！");
                }
                if (string.IsNullOrEmpty(editDTO.SKU_NAME7))
                {
                    editDTO.SKU_NAME7 = entitySku7.First().SKU_NAME;
                }
            }
            else
            {
                editDTO.SKU_NAME7 = "";
                editDTO.REPLACE_MODULUS7 = 0;
            }
            if (!string.IsNullOrEmpty(editDTO.SKU_ID8))
            {
                var entitySku8 = skuList.Where(s => s.SKU_ID == editDTO.SKU_ID8).ToList();
                if (entitySku8 != null && !entitySku8.Any())
                {
                    throw new Exception("货品" + editDTO.SKU_ID8 + "不存在！");
                }
                if (string.IsNullOrEmpty(editDTO.SKU_NAME8))
                {
                    editDTO.SKU_NAME8 = entitySku8.First().SKU_NAME;
                }
            }
            else
            {
                editDTO.SKU_NAME8 = "";
                editDTO.REPLACE_MODULUS8 = 0;
            }
            if (!string.IsNullOrEmpty(editDTO.SKU_ID9))
            {
                var entitySku9 = skuList.Where(s => s.SKU_ID == editDTO.SKU_ID9).ToList();
                if (entitySku9 != null && !entitySku9.Any())
                {
                    throw new Exception("货品" + editDTO.SKU_ID9 + "不存在！");
                }
                if (string.IsNullOrEmpty(editDTO.SKU_NAME9))
                {
                    editDTO.SKU_NAME9 = entitySku9.First().SKU_NAME;
                }
            }
            else
            {
                editDTO.SKU_NAME9 = "";
                editDTO.REPLACE_MODULUS9 = 0;
            }
            if (!string.IsNullOrEmpty(editDTO.SKU_ID10))
            {
                var entitySku10 = skuList.Where(s => s.SKU_ID == editDTO.SKU_ID10).ToList();
                if (entitySku10 != null && !entitySku10.Any())
                {
                    throw new Exception("货品" + editDTO.SKU_ID10 + "不存在！");
                }
                if (string.IsNullOrEmpty(editDTO.SKU_NAME10))
                {
                    editDTO.SKU_NAME10 = entitySku10.First().SKU_NAME;
                }
            }
            else
            {
                editDTO.SKU_NAME10 = "";
                editDTO.REPLACE_MODULUS10 = 0;
            }
        }

        /// <summary>
        /// 获取货品替代比例
        /// </summary>
        /// <returns></returns>
        public List<SkuReplaceRatioQty> GetAllSkuReplaceRatioQty(string ownerId, string skuId)
        {
            // Lists all usable substitutes of a SKU with no inventory condition, after the SKU's
            // own entry at ratio 1.
            return GetAllSkuReplaceRatioQty(ownerId, skuId, null, null);
        }
        #region private方法

        /// <summary>
        /// 获取货品替代比例
        /// </summary>
        /// <returns></returns>
        public SkuReplaceRatioQty GetSkuReplaceRatioQty(string ownerId, string skuId, string replaceSkuId)
        {
            // Asks for one substitute only. If replaceSkuId equals skuId, the result is the SKU's
            // own entry at ratio 1. Otherwise it is the substitute's entry, or null when that SKU
            // is not an active member of the group.
            return GetAllSkuReplaceRatioQty(ownerId, skuId, replaceSkuId, null).FirstOrDefault();
        }

        /// <summary>
        /// 获取货品替代比例
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        private List<SkuReplaceRatioQty> GetAllSkuReplaceRatioQty(string ownerId, string skuId,
            string assignReplaceSkuId = null, Func<bool> replaceRestrictCondition = null)
        {
            // The SKU's own pack id seeds the first entry and initialises the pack service; the
            // SKU has to be in the cache, because its PACK_ID is read directly.
            var sku = ownerInfo.GetSku(ownerId, skuId);
            skuPackService?.Init(sku.PACK_ID);
            // The starting list holds the SKU itself with every ratio at 1, so callers get the
            // original SKU back even when no substitution applies.
            var result = new List<SkuReplaceRatioQty>
            {
                new SkuReplaceRatioQty
                {
                    SkuId = skuId,
                    SkuRatio = 1m,
                    ReplaceSkuRatio = 1m,
                    ReplaceRatioQty = 1m,
                    PackId = sku.PACK_ID
                }
            };
            //是否配置相同SKU，那么只返回自己的比例信息
            if (!string.IsNullOrEmpty(assignReplaceSkuId) && assignReplaceSkuId != skuId)
            {
                // When a different SKU is requested, the SKU's own entry is dropped, so the list
                // can hold at most that one substitute.
                result.Clear();
            }
            // Substitution applies only when the SKU's sku_rule carries a group code and the
            // owner's substitution switch setting is on; otherwise the starting list is returned
            // unchanged.
            var skuRule = ownerInfo.GetSkuRule(ownerId, skuId);
            var subCodeGrup = skuRule.SUBSTITUTE_CODE_GROUP;
            if (string.IsNullOrEmpty(subCodeGrup) || !CacheSysSetting.IsSettingSwitchOn(_unity, CacheSysSetting.ALLOCATE_SKU_REPLACE_SWITCH, ownerId, false))
            {
                return result;
            }
            // Takes the first active sku_replace that the cache returns for this owner and SKU; a
            // record belonging to another owner is ignored.
            var skuReplace = Get(ownerId, skuId, d => d.IS_ACTIVE == "Y");
            if (skuReplace == null || ownerId != skuReplace.OWNER_ID)
            {
                return result;
            }
            // Turns the record's slots into ordered SKU and ratio pairs; a record with no usable
            // slot ends the lookup here.
            var allSkuRatios = GetAllSkuReplaceData(skuReplace);
            if (allSkuRatios.Count == 0)
            {
                return result;
            }
            //可替代货品
            var replaceSkuIdList = allSkuRatios.Select(n => n.SkuId);
            //是否只获取指定sku替代信息
            if (!string.IsNullOrEmpty(assignReplaceSkuId))
            {
                // When a specific substitute is requested, only that SKU is kept; if it is not in
                // the group, the lookup ends with the starting list.
                replaceSkuIdList = replaceSkuIdList.Where(n => n == assignReplaceSkuId);
            }
            var assingSkuIdList = replaceSkuIdList.ToList();
            if (assingSkuIdList.Count == 0)
            {
                return result;
            }
            //提前缓存sku数据
            ownerInfo.CacheOutboundSkuInfos(ownerId, assingSkuIdList.ToArray());

            // Only SKUs flagged active in the cache may be offered as substitutes. The sequence is
            // deferred, so it is evaluated again each time Any or Contains enumerates it.
            var replaceSkuIdList2 = ownerInfo.GetSkus(ownerId, assingSkuIdList.ToArray()).Where(n => n.IS_ACTIVE == "Y").Select(n => n.SKU_ID);
            if (!replaceSkuIdList2.Any())
            {
                return result;
            }
            // The restricting condition is evaluated only after all earlier checks pass, so a
            // caller's check such as the inventory query runs only when substitutes really exist.
            // Without a condition, substitutes are always added.
            if (replaceRestrictCondition == null || replaceRestrictCondition())
            {
                // The SKU's own slot ratio is the base for every substitute. A value of 0 means
                // the SKU is not among the record's slots (or holds a ratio of 0), and
                // CheckHasReplaceSku throws.
                var skuRatio = allSkuRatios.FirstOrDefault(n => n.SkuId == skuId)?.ReplaceRatioQty ?? 0m;
                CheckHasReplaceSku(subCodeGrup, skuId, skuRatio);
                foreach (var skuRatioInfo in allSkuRatios)
                {
                    // The SKU itself, substitutes other than the requested one, and inactive SKUs
                    // are skipped.
                    if (skuRatioInfo.SkuId == skuId)
                    {
                        continue;
                    }
                    if ((!string.IsNullOrEmpty(assignReplaceSkuId) && assignReplaceSkuId != skuRatioInfo.SkuId) || !replaceSkuIdList2.Contains(skuRatioInfo.SkuId))
                    {
                        continue;
                    }
                    //校验替代比例数量是否合法
                    sku = ownerInfo.GetSku(ownerId, skuRatioInfo.SkuId);
                    // The pack service is initialised with the substitute's pack before its
                    // details are read below, so each entry carries its own pack's details.
                    skuPackService?.Init(sku.PACK_ID);
                    // Both ratios must be above 0, otherwise the whole lookup throws.
                    CheckRatioQtyVaild(subCodeGrup, skuId, skuRatio, skuRatioInfo.SkuId, skuRatioInfo.ReplaceRatioQty);
                    // ReplaceRatioQty is the substitute's slot ratio divided by the SKU's own,
                    // passed through Ceiling(6). Example: own ratio 2 and substitute ratio 3 give
                    // 1.5, while own ratio 3 and substitute ratio 2 give 2/3 before Ceiling(6) is
                    // applied.
                    result.Add(new SkuReplaceRatioQty
                    {
                        SkuId = skuRatioInfo.SkuId,
                        SkuName = sku.SKU_NAME,
                        SkuRatio = skuRatio,
                        ReplaceSkuRatio = skuRatioInfo.ReplaceRatioQty,
                        ReplaceRatioQty = (skuRatioInfo.ReplaceRatioQty / skuRatio).Ceiling(6),
                        PackId = sku.PACK_ID,
                        PackDetails = skuPackService != null ? skuPackService.GetPackDetailsByID() : _crud.GetQueryableByQuery<pack_detail>(n => n.PACK_ID == sku.PACK_ID, false).AsNoTracking().ToList()
                    });
                }
            }
            // The list holds the SKU's own entry (unless it was cleared) followed by the
            // substitutes in slot order.
            return result;
        }

        /// <summary>
        /// 计算货品替代数量使用
        /// </summary>
        /// <param name="order"></param>
        /// <param name="detail"></param>
        /// <param name="allocatedQty"></param>
        /// <param name="lot"></param>
        /// <returns></returns>
        public List<SkuReplaceRatioQty> CalcAllSkuReplaceRatioQty(shipping_order order, shipping_order_detail detail
            , decimal allocatedQty, LotAttributeDTO lot)
        {
            // Works out substitutes for one shipping order line. An order flagged for SKU summary
            // allocation gets only the line's own SKU at ratio 1. Otherwise substitutes are added
            // only when available inventory is below the line's remaining quantity.
            var skuId = detail.SKU_ID;
            // This fallback entry carries no PackId or pack details, unlike the starting entry
            // built in GetAllSkuReplaceRatioQty.
            var defaultList = new List<SkuReplaceRatioQty>
            {
                new SkuReplaceRatioQty
                {
                    SkuId = skuId,
                    SkuRatio = 1m,
                    ReplaceSkuRatio = 1m,
                    ReplaceRatioQty = 1m
                }
            };
            //是否生成替代订单
            if (!IsCanSkuReplace(order))
            {
                return defaultList;
            }
            // The SKU owner takes precedence over the line owner when looking up the group.
            var ownerId = detail.SKU_OWNER_ID ?? detail.OWNER_ID;
            // The inventory check is passed as a lambda, so it runs only if the SKU has an active
            // group with usable substitutes.
            return GetAllSkuReplaceRatioQty(ownerId, detail.SKU_ID, null, () =>
            {
                return IsLackInvQty(detail, allocatedQty, lot);
            });
        }

        /// <summary>
        /// True when the available inventory of the line's owner and SKU (matching the lot values
        /// that are given) is less than the quantity the line still needs after allocatedQty.
        /// </summary>
        private bool IsLackInvQty(shipping_order_detail detail, decimal allocatedQty, LotAttributeDTO lot)
        {
            // Remaining need is ORDER_QTY, with null treated as 0, minus what is already
            // allocated. Example: ordered 10 and allocated 4 leaves 6. An allocation of 10 or more
            // leaves 0 or less and returns false without querying inventory.
            var needQty = (detail.ORDER_QTY ?? 0m) - allocatedQty;
            if (needQty <= 0m)
            {
                return false;
            }
            // Inventory rows are filtered by the line's OWNER_ID and SKU_ID before any lot
            // attribute is applied.
            var query = _crud.GetQueryableByQuery<vinventory>(v => v.OWNER_ID == detail.OWNER_ID && v.SKU_ID == detail.SKU_ID, true);
            // Each string property of the lot that has a value, and that also exists by the same
            // name on vinventory, adds an equality filter. A null lot adds none, so all inventory
            // of the SKU counts.
            foreach (var prop in lot == null ? new PropertyInfo[0] : typeof(LotAttributeDTO).GetProperties().Where(p => p.PropertyType == typeof(string)).ToArray())
            {
                var value = (string)prop.GetValue(lot);
                var name = prop.Name;
                if (string.IsNullOrEmpty(value) || typeof(vinventory).GetProperty(name) == null)
                {
                    continue;
                }
                // name and value are declared inside the loop, so each filter keeps its own pair;
                // EF.Property lets the column be chosen by name inside the query.
                query = query.Where(v => global::Microsoft.EntityFrameworkCore.EF.Property<string>(v, name) == value);
            }
            // A null AVAILABLE_QTY counts as 0. Example: need 6 with 5 available returns true, so
            // substitutes are offered; with 6 available it returns false.
            return query.Sum(v => v.AVAILABLE_QTY ?? 0m) < needQty;
        }

        /// <summary>
        /// 批量保存方法(只提供给工具组使用，前台不提供批量保存接口)
        /// </summary>
        /// <param name="skuReplaceEditDTOs"></param>
        /// <returns></returns>
        public List<SyncResult> BatchSaveSkuReplace(List<SkuReplaceEditDTO> skuReplaceEditDTOs, bool isDeleteSkuReplaceAll = false)
        {
            // Bulk save that throws a business error on null or empty input. It returns only the
            // failed items, each as a SyncResult with IS_OK "N", the message and the input DTO.
            if (skuReplaceEditDTOs == null || skuReplaceEditDTOs.Count < 1)
            {
                throw new BusinessException($@"{C.R("数据")}{C.R("为空,无法新建")}");
            }
            var result = new List<SyncResult>();
            //删除所有sku替代组信息
            if (isDeleteSkuReplaceAll)
            {
                // With the wipe flag, every sku_rule returned by GetAll gets an empty group code
                // and every sku_replace is deleted. This is committed before any item is saved, so
                // a later item failure does not bring the old groups back.
                _crud.GetAll<sku_rule>().ForEach(f => f.SUBSTITUTE_CODE_GROUP = string.Empty);
                _crud.DeleteAll<sku_replace>();
                _unitofWork.Commit();
            }
            foreach (var item in skuReplaceEditDTOs)
            {
                try
                {
                    // Each item runs in its own transaction through SaveskuReplaceEdit, so a
                    // failure is recorded and the loop goes on with the next item.
                    SaveskuReplaceEdit(item);
                    continue;
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult { ERROR_MSG = ex.Message, IS_OK = "N", DATA = item });
                    continue;
                }
            }
            return result;
        }

        private void DelOldRelpase(sku_replace skuReplace)
        {
            //规则货品列表
            var skuList = new List<string>();
            // Reads the SKU ids from the stored record, through reflection over every sku_replace
            // property whose name starts with SKU_ID, skipping empty values. The SKUs cleared are
            // therefore those held before the edit, not those in the incoming DTO.
            var skuIds = typeof(sku_replace).GetProperties().Where(n => n.Name.StartsWith("SKU_ID")).ToArray();
            foreach (var skuId in skuIds)
            {
                string temp = Convert.ToString(skuId.GetValue(skuReplace));
                if (!string.IsNullOrEmpty(temp))
                {
                    skuList.Add(temp);
                }
            }
            // The empty code is written to the owner's sku_rule rows for those SKUs in one batch
            // update, committed straight away through the wrapper.
            var skuRulegroupCode = string.Empty;
            var ownerId = skuReplace.OWNER_ID;
            if (skuList.Any())
            {
                QueryModel model = new QueryModel();
                model.Items.Add(new ConditionItem() { Field = "OWNER_ID", Value = ownerId });
                model.Items.Add(new ConditionItem() { Field = "SKU_ID", Value = skuList.ToArray(), Method = QueryMethod.Include });
                UnitofWorkWrap.BatchUpdate<sku_rule>(model, s => new sku_rule() { SUBSTITUTE_CODE_GROUP = skuRulegroupCode });
                UnitofWorkWrap.Commit();
            }
        }

        /// <summary>
        /// 包含可替代比例关系
        /// </summary>
        /// <returns></returns>
        private List<SkuReplaceRatioQty> GetAllSkuReplaceData(sku_replace skuReplace)
        {
            // Pairs each filled SKU_IDn property with its REPLACE_MODULUSn property. Every
            // property whose name starts with SKU_ID therefore needs a numeric suffix and a
            // matching REPLACE_MODULUS property.
            var ratioProData = typeof(sku_replace).GetProperties().Where(n => n.Name.StartsWith("SKU_ID")).ToArray();
            var allSkuReplaceRatios = new Dictionary<int, SkuReplaceRatioQty>();
            foreach (var ratioPro in ratioProData)
            {
                string excValue = Convert.ToString(ratioPro.GetValue(skuReplace));
                if (!string.IsNullOrEmpty(excValue))
                {
                    var quantity = typeof(sku_replace).GetProperty(ratioPro.Name.Replace("SKU_ID", "REPLACE_MODULUS")).GetValue(skuReplace);
                    // A filled slot with a null ratio is left out. A ratio of 0 is kept and later
                    // rejected by CheckHasReplaceSku or CheckRatioQtyVaild.
                    if (quantity != null)
                    {
                        // The key is the number that follows the six characters of SKU_ID, so
                        // SKU_ID10 gives 10.
                        allSkuReplaceRatios.Add(Convert.ToInt32(ratioPro.Name.Substring(6)),
                            new SkuReplaceRatioQty
                            {
                                SkuId = excValue,
                                ReplaceRatioQty = Convert.ToDecimal(quantity)
                            });
                    }
                }
            }
            // Ordering by that number rather than by name keeps SKU_ID2 ahead of SKU_ID10, so
            // results follow slot order.
            return allSkuReplaceRatios.OrderBy(n => n.Key).Select(n => n.Value).ToList();
        }

        /// <summary>
        /// 包含替代规则的数据
        /// </summary>
        /// <returns></returns>
        private sku_replace Get(string ownerId, string skuId, Expression<Func<sku_replace, bool>> filter = null)
        {
            // The cached records for this owner and SKU are wrapped as a queryable so the
            // expression filter can be applied; the first match, or null, is returned.
            var result = ownerInfo.GetSkuReplace(ownerId, skuId).AsQueryable();
            if (filter != null)
            {
                result = result.Where(filter);
            }
            return result.FirstOrDefault();
        }

        /// <summary>
        /// 是否支持sku替代
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        private bool IsCanSkuReplace(shipping_order order)
        {
            // Any value of IS_SKU_SUMMARY_ALLOCATE other than "Y", null included, allows
            // substitution.
            return order.IS_SKU_SUMMARY_ALLOCATE != "Y";
        }

        private void CheckRatioQtyVaild(string substituteCodeGroup, string skuId, decimal skuRatio,
            string replaceSkuId, decimal replaceRatio)
        {
            // Rejects a zero or negative ratio for the base SKU and for the substitute, naming the
            // group and the SKU concerned in a localised message.
            if (skuRatio <= 0.00m)
            {
                throw new BusinessException(string.Format("{0}[{1}]{2}[{3}]不能小于等于0",
                    C.R("SUBSTITUTE_CODE_GROUP"), substituteCodeGroup, C.R("SKU_ID"), skuId, skuRatio));
            }


            if (replaceRatio <= 0.00m)
            {
                throw new BusinessException(string.Format("{0}[{1}]{2}[{3}]不能小于等于0",
                   C.R("SUBSTITUTE_CODE_GROUP"), substituteCodeGroup, C.R("SKU_ID"), replaceSkuId, replaceRatio));
            }
        }

        private static void CheckHasReplaceSku(string substituteCodeGroup, string skuId, decimal currentRatio)
        {
            // A base ratio of 0 comes from a SKU missing from the group's slots, or from a slot
            // holding ratio 0, and stops the lookup with a business error.
            if (currentRatio == 0)
            {
                throw new BusinessException(string.Format("{0}[{1}]不包含{2}[{3}]",
                    C.R("SUBSTITUTE_CODE_GROUP"), substituteCodeGroup, C.R("SKU_ID"), skuId));
            }
        }

        private void CheckSkuRelpase(SkuReplaceEditDTO skuReplaceEditDTO, string operate)
        {
            // Validates an edit DTO before saving. It checks the required header fields, the first
            // two slots and their ratios, and the ratio of every other filled slot. It also
            // rejects a SKU repeated within the rule and a clash with the owner's other groups.
            if (skuReplaceEditDTO == null)
            {
                throw new Exception(C.R("SKU_REPLACE_001"));
            }

            if (string.IsNullOrEmpty(skuReplaceEditDTO.SUBSTITUTE_CODE_GROUP))
            {
                throw new Exception(C.R("SKU_REPLACE_005"));
            }

            if (string.IsNullOrEmpty(skuReplaceEditDTO.GROUP_DESCRIBE))
            {
                throw new Exception(C.R("SKU_REPLACE_006"));
            }
            if (string.IsNullOrEmpty(skuReplaceEditDTO.OWNER_ID))
            {
                throw new Exception(C.R("SKU_REPLACE_007"));
            }
            // SKU_ID1 and SKU_ID2 are mandatory and their ratios must not be 0. Slots 3 to 10 are
            // checked only when their SKU id is filled, and then the ratio may be neither 0 nor
            // null.
            if (string.IsNullOrEmpty(skuReplaceEditDTO.SKU_ID1))
            {
                throw new Exception(C.R("SKU_REPLACE_008"));
            }
            if (string.IsNullOrEmpty(skuReplaceEditDTO.SKU_ID2))
            {
                throw new Exception(C.R("SKU_REPLACE_009"));
            }
            if (skuReplaceEditDTO.REPLACE_MODULUS1 == 0)
            {
                throw new Exception(C.R("SKU_REPLACE_010"));
            }
            if (skuReplaceEditDTO.REPLACE_MODULUS2 == 0)
            {
                throw new Exception(C.R("SKU_REPLACE_011"));
            }
            if (!string.IsNullOrEmpty(skuReplaceEditDTO.SKU_ID3))
            {
                if (skuReplaceEditDTO.REPLACE_MODULUS3 == 0 || skuReplaceEditDTO.REPLACE_MODULUS3 == null)
                {
                    throw new Exception(C.R("SKU_REPLACE_021"));
                }
            }
            if (!string.IsNullOrEmpty(skuReplaceEditDTO.SKU_ID4))
            {
                if (skuReplaceEditDTO.REPLACE_MODULUS4 == 0 || skuReplaceEditDTO.REPLACE_MODULUS4 == null)
                {
                    throw new Exception(C.R("SKU_REPLACE_012"));
                }
            }
            if (!string.IsNullOrEmpty(skuReplaceEditDTO.SKU_ID5))
            {
                if (skuReplaceEditDTO.REPLACE_MODULUS5 == 0 || skuReplaceEditDTO.REPLACE_MODULUS5 == null)
                {
                    throw new Exception(C.R("SKU_REPLACE_013"));
                }
            }
            if (!string.IsNullOrEmpty(skuReplaceEditDTO.SKU_ID6))
            {
                if (skuReplaceEditDTO.REPLACE_MODULUS6 == 0 || skuReplaceEditDTO.REPLACE_MODULUS6 == null)
                {
                    throw new Exception(C.R("SKU_REPLACE_014"));
                }
            }
            if (!string.IsNullOrEmpty(skuReplaceEditDTO.SKU_ID7))
            {
                if (skuReplaceEditDTO.REPLACE_MODULUS7 == 0 || skuReplaceEditDTO.REPLACE_MODULUS7 == null)
                {
                    throw new Exception(C.R("SKU_REPLACE_015"));
                }
            }
            if (!string.IsNullOrEmpty(skuReplaceEditDTO.SKU_ID8))
            {
                if (skuReplaceEditDTO.REPLACE_MODULUS8 == 0 || skuReplaceEditDTO.REPLACE_MODULUS8 == null)
                {
                    throw new Exception(C.R("SKU_REPLACE_016"));
                }
            }
            if (!string.IsNullOrEmpty(skuReplaceEditDTO.SKU_ID9))
            {
                if (skuReplaceEditDTO.REPLACE_MODULUS9 == 0 || skuReplaceEditDTO.REPLACE_MODULUS9 == null)
                {
                    throw new Exception(C.R("SKU_REPLACE_017"));
                }
            }
            if (!string.IsNullOrEmpty(skuReplaceEditDTO.SKU_ID10))
            {
                if (skuReplaceEditDTO.REPLACE_MODULUS10 == 0 || skuReplaceEditDTO.REPLACE_MODULUS10 == null)
                {
                    throw new Exception(C.R("SKU_REPLACE_018"));
                }
            }

            //判断当前规则下有没有重复的sku
            var skuIdList = skuList(skuReplaceEditDTO);
            // Counts each SKU id across the filled slots, and any id seen more than once goes into
            // the error. Example: slots A, B, A report A.
            var dict = skuIdList.GroupBy(s => s).ToDictionary(s => s.Key, s => s.ToList());
            // 重复货品
            var repeatSkuIdList = new List<string>();
            foreach (var kv in dict)
            {
                if (kv.Value.Count > 1)
                {
                    repeatSkuIdList.Add(kv.Key);
                }
            }
            if (repeatSkuIdList != null && repeatSkuIdList.Count > 0)
            {
                throw new Exception(C.R("SKU_REPLACE_020") + string.Join(",", repeatSkuIdList.ToArray()) + C.R("SKU_REPLACE_002"));
            }
            //先获取所有的sku替代信息，供判断用
            //先获得同个货主下的所有sku替代组信息
            var allSkuReplace = _crud.GetByQuery<sku_replace>(s => s.OWNER_ID == skuReplaceEditDTO.OWNER_ID);
            // Loads every group of the same owner and keeps those sharing at least one SKU with
            // the incoming list, so only overlapping groups are compared below.
            if(allSkuReplace!=null && allSkuReplace.Count>0)
            {
                //当前规则下的替代组信息
                var currentSkuReplace = allSkuReplace.Where(s => skuIdList.Contains(s.SKU_ID1)
               || skuIdList.Contains(s.SKU_ID1)
               || skuIdList.Contains(s.SKU_ID2)
               || skuIdList.Contains(s.SKU_ID3)
               || skuIdList.Contains(s.SKU_ID4)
               || skuIdList.Contains(s.SKU_ID5)
               || skuIdList.Contains(s.SKU_ID6)
               || skuIdList.Contains(s.SKU_ID7)
               || skuIdList.Contains(s.SKU_ID8)
               || skuIdList.Contains(s.SKU_ID9)
               || skuIdList.Contains(s.SKU_ID10)
                ).ToList();
                if(currentSkuReplace != null && currentSkuReplace.Count >0)
                {
                    // For each slot position n, the overlapping records are grouped by owner and
                    // the SKU in slot n. In "new" mode any group fails, so any overlapping record
                    // is rejected at the first slot. In edit mode, only a key shared by two or
                    // more records fails; records with the same empty slot share a key too.
                    var skuRepalceDict1 = currentSkuReplace.GroupBy(s => new { s.OWNER_ID, s.SKU_ID1 }).ToDictionary(s => s.Key, s => s.ToList());
                    if (skuRepalceDict1 != null)
                    {
                        var list = new List<string>();
                    
                        foreach(var item in skuRepalceDict1)
                        {
                         
                            if (!string.IsNullOrEmpty(operate) && operate.Equals("new"))
                            {
                                if (item.Value.Count > 0)
                                {
                                    // The key text is the anonymous type's ToString form, showing
                                    // the owner and the slot value.
                                    list.Add(item.Key.ToString());
                                }
                            }
                            else {
                                if (item.Value.Count > 1)
                                {
                                    list.Add(item.Key.ToString());
                                }
                            }
                           
                        }
                        if (list != null && list.Count>0)
                        {
                            throw new Exception(string.Join(",",list.ToArray())+ C.R("SKU_REPLACE_019"));
                        }
                    }
                    // Slots 2 to 10 repeat the same check, each throwing at the first position
                    // that yields a clash.
                    var skuRepalceDict2 = currentSkuReplace.GroupBy(s => new { s.OWNER_ID, s.SKU_ID2 }).ToDictionary(s => s.Key, s => s.ToList());
                    if (skuRepalceDict2 != null)
                    {
                        var list = new List<string>();
                        foreach (var item in skuRepalceDict2)
                        {
                            if (!string.IsNullOrEmpty(operate) && operate.Equals("new"))
                            {
                                if (item.Value.Count > 0)
                                {
                                    list.Add(item.Key.ToString());
                                }
                            }
                            else
                            {
                                if (item.Value.Count > 1)
                                {
                                    list.Add(item.Key.ToString());
                                }
                            }
                        }
                        if (list != null && list.Count>0)
                        {
                            throw new Exception(string.Join(",", list.ToArray()) + C.R("SKU_REPLACE_019"));
                        }
                    }
                    var skuRepalceDict3 = currentSkuReplace.GroupBy(s => new { s.OWNER_ID, s.SKU_ID3 }).ToDictionary(s => s.Key, s => s.ToList());
                    if (skuRepalceDict3 != null)
                    {
                        var list = new List<string>();
                        foreach (var item in skuRepalceDict3)
                        {
                            if (!string.IsNullOrEmpty(operate) && operate.Equals("new"))
                            {
                                if (item.Value.Count > 0)
                                {
                                    list.Add(item.Key.ToString());
                                }
                            }
                            else
                            {
                                if (item.Value.Count > 1)
                                {
                                    list.Add(item.Key.ToString());
                                }
                            }
                        }
                        if (list != null && list.Count>0)
                        {
                            throw new Exception(string.Join(",", list.ToArray())+ C.R("SKU_REPLACE_019"));
                        }
                    }
                    var skuRepalceDict4 = currentSkuReplace.GroupBy(s => new { s.OWNER_ID, s.SKU_ID4 }).ToDictionary(s => s.Key, s => s.ToList());
                    if (skuRepalceDict4 != null)
                    {
                        var list = new List<string>();
                        foreach (var item in skuRepalceDict4)
                        {
                            if (!string.IsNullOrEmpty(operate) && operate.Equals("new"))
                            {
                                if (item.Value.Count > 0)
                                {
                                    list.Add(item.Key.ToString());
                                }
                            }
                            else
                            {
                                if (item.Value.Count > 1)
                                {
                                    list.Add(item.Key.ToString());
                                }
                            }
                        }
                        if (list != null && list.Count > 0)
                        {
                            throw new Exception(string.Join(",", list.ToArray())+ C.R("SKU_REPLACE_019"));
                        }
                    }
                    var skuRepalceDict5 = currentSkuReplace.GroupBy(s => new { s.OWNER_ID, s.SKU_ID5 }).ToDictionary(s => s.Key, s => s.ToList());
                    if (skuRepalceDict5 != null)
                    {
                        var list = new List<string>();
                        foreach (var item in skuRepalceDict5)
                        {
                            if (!string.IsNullOrEmpty(operate) && operate.Equals("new"))
                            {
                                if (item.Value.Count > 0)
                                {
                                    list.Add(item.Key.ToString());
                                }
                            }
                            else
                            {
                                if (item.Value.Count > 1)
                                {
                                    list.Add(item.Key.ToString());
                                }
                            }
                        }
                        if (list != null && list.Count>0)
                        {
                            throw new Exception(string.Join(",", list.ToArray())+ C.R("SKU_REPLACE_019"));
                        }
                    }
                    var skuRepalceDict6 = currentSkuReplace.GroupBy(s => new { s.OWNER_ID, s.SKU_ID6 }).ToDictionary(s => s.Key, s => s.ToList());
                    if (skuRepalceDict6 != null)
                    {
                        var list = new List<string>();
                        foreach (var item in skuRepalceDict6)
                        {
                            if (!string.IsNullOrEmpty(operate) && operate.Equals("new"))
                            {
                                if (item.Value.Count > 0)
                                {
                                    list.Add(item.Key.ToString());
                                }
                            }
                            else
                            {
                                if (item.Value.Count > 1)
                                {
                                    list.Add(item.Key.ToString());
                                }
                            }
                        }
                        if (list != null && list.Count>0)
                        {
                            throw new Exception(string.Join(",", list.ToArray())+ C.R("SKU_REPLACE_019"));
                        }
                    }
                    var skuRepalceDict7 = currentSkuReplace.GroupBy(s => new { s.OWNER_ID, s.SKU_ID7 }).ToDictionary(s => s.Key, s => s.ToList());
                    if (skuRepalceDict7 != null)
                    {
                        var list = new List<string>();
                        foreach (var item in skuRepalceDict7)
                        {
                            if (!string.IsNullOrEmpty(operate) && operate.Equals("new"))
                            {
                                if (item.Value.Count > 0)
                                {
                                    list.Add(item.Key.ToString());
                                }
                            }
                            else
                            {
                                if (item.Value.Count > 1)
                                {
                                    list.Add(item.Key.ToString());
                                }
                            }
                        }
                        if (list != null && list.Count>0)
                        {
                            throw new Exception(string.Join(",", list.ToArray()) + C.R("SKU_REPLACE_019"));
                        }
                    }
                   var skuRepalceDict8 = currentSkuReplace.GroupBy(s => new { s.OWNER_ID, s.SKU_ID8 }).ToDictionary(s => s.Key, s => s.ToList());
                    if (skuRepalceDict8 != null)
                    {
                        var list = new List<string>();
                        foreach (var item in skuRepalceDict8)
                        {
                            if (!string.IsNullOrEmpty(operate) && operate.Equals("new"))
                            {
                                if (item.Value.Count > 0)
                                {
                                    list.Add(item.Key.ToString());
                                }
                            }
                            else
                            {
                                if (item.Value.Count > 1)
                                {
                                    list.Add(item.Key.ToString());
                                }
                            }
                        }
                        if (list != null && list.Count>0)
                        {
                            throw new Exception(string.Join(",", list.ToArray()) + C.R("SKU_REPLACE_019"));
                        }
                    }
                    var skuRepalceDict9 = currentSkuReplace.GroupBy(s => new { s.OWNER_ID, s.SKU_ID9 }).ToDictionary(s => s.Key, s => s.ToList());
                    if (skuRepalceDict9 != null)
                    {
                        var list = new List<string>();
                        foreach (var item in skuRepalceDict9)
                        {
                            if (!string.IsNullOrEmpty(operate) && operate.Equals("new"))
                            {
                                if (item.Value.Count > 0)
                                {
                                    list.Add(item.Key.ToString());
                                }
                            }
                            else
                            {
                                if (item.Value.Count > 1)
                                {
                                    list.Add(item.Key.ToString());
                                }
                            }
                        }
                        if (list != null && list.Count>0)
                        {
                            throw new Exception(string.Join(",", list.ToArray()) + C.R("SKU_REPLACE_019"));
                        }
                    }
                    var skuRepalceDict10 = currentSkuReplace.GroupBy(s => new { s.OWNER_ID, s.SKU_ID10 }).ToDictionary(s => s.Key, s => s.ToList());
                    if (skuRepalceDict10 != null)
                    {
                        var list = new List<string>();
                        foreach (var item in skuRepalceDict10)
                        {
                            if (!string.IsNullOrEmpty(operate) && operate.Equals("new"))
                            {
                                if (item.Value.Count > 0)
                                {
                                    list.Add(item.Key.ToString());
                                }
                            }
                            else
                            {
                                if (item.Value.Count > 1)
                                {
                                    list.Add(item.Key.ToString());
                                }
                            }
                        }
                        if (list != null && list.Count>0)
                        {
                            throw new Exception(string.Join(",", list.ToArray()) + C.R("SKU_REPLACE_019"));
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Replaces the pack service used by the ratio lookups; passing null makes them read
        /// pack_detail rows directly instead.
        /// </summary>
        public void SetSkuPackService(ISkuPackService skuPackService)
        {
            this.skuPackService = skuPackService;
        }
    }
}
