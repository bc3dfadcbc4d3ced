/*
 * Manages item master data per owner: it deletes items together with their related rows, builds
 * the edit model by layering several related records onto the base record, switches the active
 * flag in bulk and wraps paged and filtered queries. The constructor stores the injected services,
 * creates the cache helpers from the work context and fills the order-type dispatch table. Sku and
 * SkuRep look up the owner cache on every read, keyed by the _ownerId, _skuId and _lineId fields.
 * Deletes commit through both the unit of work and an explicit database transaction, one
 * transaction per item.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using AutoMapper;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.Infrastructure.Ioc.DependencyFactory;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Exception;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using Quantum.Framework.Log;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.Contract.WMS7.IService;
using SCM.WMS7.DTO.Create;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Interface;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.EFEx;
using System.Linq.Expressions;
using static SCM.WMS7.Service.Common.CommonMethod;
namespace SCM.WMS7.Service
{
    public partial class SkuService : BaseService, ISkuService
    {
        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _crud;

        private UnitOfWork<scmwmsContext> _unitofWork;

        private UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;

        private IWmsWorkContext _unity;

        private UdfMethod _udfmethod;

        private owner _owner;
        private owner Owner { get { return _owner; } set { _owner = value; } }

        /// <summary>
        /// Each read goes back to the owner cache with the current _ownerId and _skuId. The
        /// property stores nothing itself.
        /// </summary>
        public sku Sku { get { return _ownerInfo.GetSku(_ownerId, _skuId, false); } }
        /// <summary>
        /// Takes the owner's replenishment rows for the item and keeps the one whose LINE_ID equals
        /// _lineId. It yields null when no row matches or the list is empty.
        /// </summary>
        public sku_replenishment SkuRep { get { return _ownerInfo.GetSkuReplenishment(_ownerId, _skuId).FirstOrDefault(n=>n.LINE_ID==_lineId); } }
        private InvCommonMethod _invcommonMethod;

        private CacheOwnerInfo _ownerInfo;
        private Service.Common.Cache.CacheRuleInfo _ruleInfo;
        private CacheLocationData _locInfo;
        private ISkuPackService _skuPackService;

        /// <summary>
        /// These keys drive the cache lookups in Sku and SkuRep.
        /// </summary>
        private string _ownerId;
        private string _skuId;
        private decimal _lineId;

        /// <summary>
        /// The shared CommonMethod filler runs first, with the work context, and then the base
        /// class's own filler runs on the same model.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            WMS7.Service.Common.CommonMethod.AutoFillModelData(oraModel,_unity, false, true, null);
            base.AutoFillModelData(oraModel);
        }

        /// <summary>Takes the services the fields name from the container (no piece of the class wrote a constructor).</summary>
        public SkuService(BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork, UnitOfWorkWrap<scmwmsContext> unitofWorkWrap, IWmsWorkContext unity,
            UdfMethod udfmethod, ISkuPackService skuPackService)
        {
            (_baseDataEx, _crud, _unitofWork, this.unitofWorkWrap, _unity, _udfmethod) = (baseDataEx, crud, unitofWork, unitofWorkWrap, unity, udfmethod);
            (_ownerInfo, _ruleInfo, _locInfo, _skuPackService) = (new CacheOwnerInfo(unity), new Service.Common.Cache.CacheRuleInfo(unity), new CacheLocationData(unity), skuPackService);
            // The dispatch table is built here, so it is filled before any method on the instance
            // can look into it.
            InitOrderGetSkuMethods();
        }

        /// <summary>
        /// Maps an order type code to a function that turns a list of ids into item ids. Only "OT"
        /// is registered, and Dictionary.Add throws if a code is added twice.
        /// </summary>
        private Dictionary<string, Func<List<string>, List<string>>> orderGetSkuMethods;

        private void InitOrderGetSkuMethods()
        {
            orderGetSkuMethods = new Dictionary<string, Func<List<string>, List<string>>>();
            orderGetSkuMethods.Add("OT", GetShippingDetailSkuIds);
        }

        #region 基本资料-商品资料
        /// <summary>
        /// 删除商品资料
        /// </summary>
        public List<SyncResult> DeleteSkuById(string skuIds)
        {
            // Entries are comma separated, and empty entries are dropped, so "O1|^|S1,,O2|^|S2"
            // yields two entries.
            List<string> skuIdList = skuIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            List<SyncResult> syncResultList = new List<SyncResult>();
            foreach (var skuId in skuIdList)
            {
                // Each entry is "owner|^|item". For "O1|^|S1" this gives ownerid "O1" and skuid
                // "S1".
                string ownerid = skuId.Split(new string[] { "|^|" }, StringSplitOptions.RemoveEmptyEntries)[0];
                string skuid = skuId.Split(new string[] { "|^|" }, StringSplitOptions.RemoveEmptyEntries)[1];

                // Each pair gets its own transaction, so one failing pair is rolled back alone and
                // the loop goes on to the next.
                using (IDbContextTransaction transaction = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        // If any receipt detail refers to the pair, the BusinessException sends
                        // control to the catch, and the pair is reported with IS_OK "N" and
                        // nothing deleted.
                        var skuRecDetail = _crud.GetByQuery<receipt_detail>(q => q.OWNER_ID == ownerid && q.SKU_ID == skuid, true, false).FirstOrDefault();
                        if (skuRecDetail != null)
                        {
                            throw new BusinessException(ownerid + "," + skuid + C.R("SkuManage_000722"));
                        }
                        // The column names pair up by position with the value list passed on each
                        // call: OWNER_ID gets ownerid and SKU_ID gets skuid.
                        var skuResult = new List<string> { "OWNER_ID", "SKU_ID" };
                        CommonMethod.ExecuteDeleteSqlCommand(_crud, "SKU_EXTEND", skuResult, new List<string> { ownerid, skuid }, null);
                        CommonMethod.ExecuteDeleteSqlCommand(_crud, "SKU_UDF", skuResult, new List<string> { ownerid, skuid }, null);
                        CommonMethod.ExecuteDeleteSqlCommand(_crud, "SKU_RULE", skuResult, new List<string> { ownerid, skuid }, null);
                        CommonMethod.ExecuteDeleteSqlCommand(_crud, "SKU_REPLENISHMENT", skuResult, new List<string> { ownerid, skuid }, null);
                        CommonMethod.ExecuteDeleteSqlCommand(_crud, "SKU_PACK", skuResult, new List<string> { ownerid, skuid }, null);
                        CommonMethod.ExecuteDeleteSqlCommand(_crud, "SKU_LOC", skuResult, new List<string> { ownerid, skuid }, null);
                        CommonMethod.ExecuteDeleteSqlCommand(_crud, "SKU_BARCODE", skuResult, new List<string> { ownerid, skuid }, null);
                        CommonMethod.ExecuteDeleteSqlCommand(_crud, "SKU_BARCODE_LIST", skuResult, new List<string> { ownerid, skuid }, null);
                        CommonMethod.ExecuteDeleteSqlCommand(_crud, "SKU_ALIAS", skuResult, new List<string> { ownerid, skuid }, null);
                        CommonMethod.ExecuteDeleteSqlCommand(_crud, "SKU_PUTAWAY", skuResult, new List<string> { ownerid, skuid }, null);
                        CommonMethod.ExecuteDeleteSqlCommand(_crud, "SKU_RELATED_VENDOR", skuResult, new List<string> { ownerid, skuid }, null);
                        // The SKU row itself is deleted last, after all of its dependent tables.
                        CommonMethod.ExecuteDeleteSqlCommand(_crud, "SKU", skuResult, new List<string> { ownerid, skuid }, null);
                        // The unit of work commits first and the surrounding transaction after it,
                        // so both writes end in the same transaction.
                        _unitofWork.Commit(true);
                        transaction.Commit();
                        syncResultList.Add(new SyncResult() { WH_ID = "", DATA_ID = ownerid + "," + skuid, DATA_LINE_ID = "", IS_OK = "Y", ERROR_MSG = "" });
                    }
                    catch (Exception exs)
                    {
                        // The exception message becomes ERROR_MSG, and the rollback undoes any
                        // deletes already done for this pair.
                        syncResultList.Add(new SyncResult() { WH_ID = "", DATA_ID = ownerid + "," + skuid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = exs.Message });
                        transaction.Rollback();
                    }
                }
            }
            // The list holds one result per entry, in input order, with Y or N for each.
            return syncResultList;
        }

        /// <summary>
        /// 根据OwnerId和SkuId得到要显示在编辑页面的商品信息
        /// </summary>
        public SkuEditDTO GetSkuEditDtoById(SkuQueryDTO skuQuery)
        {
            //基本信息
            SkuEditDTO skuDto = _baseDataEx.GetEditModel<sku, SkuEditDTO>(skuQuery.OWNER_ID, skuQuery.SKU_ID);
            //规则
            sku_rule skuRule = _crud.GetByID<sku_rule>(skuQuery.OWNER_ID, skuQuery.SKU_ID);
            // Map(source, destination) copies onto the existing DTO. Later maps (UDF, barcode,
            // alias) therefore overwrite any same-named member set by an earlier one.
            WmsAutoMapper.Mapper.Map<sku_rule, SkuEditDTO>(skuRule, skuDto);
            //UDF
            sku_udf skuUdf = _crud.GetByID<sku_udf>(skuQuery.OWNER_ID, skuQuery.SKU_ID);
            WmsAutoMapper.Mapper.Map<sku_udf, SkuEditDTO>(skuUdf, skuDto);
            sku_barcode skuBc = _crud.GetByID<sku_barcode>(skuQuery.OWNER_ID, skuQuery.SKU_ID);
            WmsAutoMapper.Mapper.Map<sku_barcode, SkuEditDTO>(skuBc, skuDto);

            sku_alias skuAlias = _crud.GetByID<sku_alias>(skuQuery.OWNER_ID, skuQuery.SKU_ID);
            WmsAutoMapper.Mapper.Map<sku_alias, SkuEditDTO>(skuAlias, skuDto);
            //通过分类编号取分类名称
            sku_class skuClass = _crud.GetByID<sku_class>(skuDto?.SKU_CLASS_ID);
            sku_class skuClass2 = _crud.GetByID<sku_class>(skuDto?.SKU_CLASS_ID2);
            skuDto.SKU_CLASS_NAME = skuClass?.SKU_CLASS_NAME;
            skuDto.SKU_CLASS_NAME2 = skuClass2?.SKU_CLASS_NAME;

            return skuDto;
        }
        #endregion

        #region sku_udf

        /// <summary>
        /// This is a direct composite-key lookup on owner and item.
        /// </summary>
        public sku_udf GetSkuUdf(string OWNER_ID, string SKU_ID)
        {
            return _crud.GetByID<sku_udf>(OWNER_ID, SKU_ID);
        }

        #endregion

        /// <summary>
        /// 批量更新SKU的状态
        /// </summary>
        public string UpdateIsActive(List<SkuEditDTO> skuDtoList)
        {
            // Items that are not found are skipped without error. Found items only have their
            // update staged here.
            foreach (SkuEditDTO skuDto in skuDtoList)
            {
                sku sku = _crud.GetByID<sku>(skuDto.OWNER_ID, skuDto.SKU_ID);
                if (sku != null)
                {
                    sku.IS_ACTIVE = skuDto.IS_ACTIVE;
                    _crud.Update<sku>(sku);
                }
            }
            // A single commit writes the whole batch. The method always returns an empty string.
            _unitofWork.Commit(true);
            return string.Empty;
        }

        public SkuRuleEditDTO GetSkuRuleEditDtoById(SkuRuleQueryDTO skuRuleQuery)
        {
            // Returns the rule edit model keyed by owner and item.
            return _baseDataEx.GetEditModel<sku_rule, SkuRuleEditDTO>(skuRuleQuery.OWNER_ID, skuRuleQuery.SKU_ID);
        }

        public List<SkuQueryDTO> GetSkuQueryByParam(SearchParameters seachParameters)
        {
            // Projects the item list view into query DTOs under the given search parameters.
            return _baseDataEx.GetQueryModeList<v_sku_list, SkuQueryDTO>(seachParameters, "", null, "PC");
        }

        public List<v_sku_list> Search(SearchParameters seachParameters)
        {
            // Returns one page of the item list view, materialised into a list.
            return _crud.GetByPage<v_sku_list>(seachParameters, "", false).ToList();
        }
        public List<v_sku_list> Search(string ownerId, QueryModel filter)
        {
            // The QueryModel filter is applied first. The owner condition is added only when
            // ownerId is non-empty, and the query runs at ToList.
            var skuQueryAble = _crud.GetQueryableByQuery<v_sku_list>().Where(filter, "");
            if (!string.IsNullOrEmpty(ownerId))
            {
                skuQueryAble = skuQueryAble.Where(w => w.OWNER_ID == ownerId);
            }
            return skuQueryAble.ToList();
        }

        public List<sku_alias> SearchSkuAlias(SearchParameters searchParameters)
        {
            // Returns a page of alias rows under the search parameters.
            return _crud.GetByPage<sku_alias>(searchParameters, "", false).ToList();
        }

        public List<SkuRuleQueryDTO> GetSkuRuleQueryByParam(SearchParameters seachParameters)
        {
            // Projects rule rows into query DTOs, the same way GetSkuQueryByParam does for items.
            return _baseDataEx.GetQueryModeList<sku_rule, SkuRuleQueryDTO>(seachParameters, "", null, "PC");
        }
    }
}
