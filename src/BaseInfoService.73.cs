/*
 * Builds SKU edit records for a warehouse, copies a warehouse's configuration row into each
 * warehouse's own database, and runs owner synchronization inside one warehouse's scope.
 * GetSkuData resolves its repositories from a work context for the given warehouse config. It
 * narrows the query to the owners the user may see, loads one page of SKUs, and then loads the
 * related rule, user-defined, barcode and alias rows in four batched queries. CopyWHINFOToWH and
 * SyncOwner both set the logical login user first. They then open a disposable child container per
 * warehouse, so their repositories and unit of work are bound to that warehouse.
 */
using AutoMapper;
using Dapper;
using MySqlConnector;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Infrastructure.DataRepository;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Callers;
using Quantum.FrameWorkCore.BaseClass.Entity;
using Quantum.FrameWorkCore.BaseClass.Exceptions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Fitter;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using SCM.Cloud;
using SCM.Cloud.Utility;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.ImportExt;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Dashboard;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.DTO.UserSetting;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.ExtModel;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Net.Http;

namespace SCM.WMS7.Service
{
	public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
	{

        #region 货主SKU文件导入和校验
		public List<SkuEditDTO> GetSkuData(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            List<SkuEditDTO> list = new List<SkuEditDTO>();
            // wh is passed by reference, so this call can replace the caller's configuration
            // object.
            IWmsWorkContext wmsWorkContext = UnityTool.GetUnityContainer(ref wh);

            var repo_sku = wmsWorkContext.Resolve<CrudRepository<sku>>();
            var repo_sku_rule = wmsWorkContext.Resolve<CrudRepository<sku_rule>>();
            var repo_sku_udf = wmsWorkContext.Resolve<CrudRepository<sku_udf>>();
            var repo_barcode = wmsWorkContext.Resolve<CrudRepository<sku_barcode>>();
            var repo_alias = wmsWorkContext.Resolve<CrudRepository<sku_alias>>();

            var loginUser = UserContext.GetLoginUser();

            // The owner authority conditions are appended to the caller's own queryparameters, so
            // the page only holds SKUs of permitted owners and the caller's object is changed.
            queryparameters.QueryModel.Items.AddRange(CommonMethod.ConvertSkuOwner(CommonMethod.GetUserAuthorityCondition(wmsWorkContext, "OWNER"), wmsWorkContext));

            this.AddLoggerUserSearchParameter(queryparameters, wmsWorkContext, false);
            // Only this page is read, and the related rows below are fetched only for the SKUs on
            // it.
            var template = repo_sku.GetByPage(queryparameters);

            List<sku> items = template.ToList();
            if (items.Count > 0)
            {
                // Filtering related tables by two separate id lists can also match cross pairs.
                // For a page holding (O1,S1) and (O2,S2), a row for (O1,S2) is returned too, so
                // the loop below matches on both keys together.
                var ownerids = items.Select(s => s.OWNER_ID).Distinct().ToList();
                var skuids = items.Select(s => s.SKU_ID).Distinct().ToList();

                List<sku_rule> skurules = repo_sku_rule.GetByQuery(q => ownerids.Contains(q.OWNER_ID) && skuids.Contains(q.SKU_ID), withNoTracking: true);
                List<sku_udf> skuudfs = repo_sku_udf.GetByQuery(q => ownerids.Contains(q.OWNER_ID) && skuids.Contains(q.SKU_ID), withNoTracking: true);
                List<sku_barcode> barcodes = repo_barcode.GetByQuery(q => ownerids.Contains(q.OWNER_ID) && skuids.Contains(q.SKU_ID), withNoTracking: true);
                List<sku_alias> alias = repo_alias.GetByQuery(q => ownerids.Contains(q.OWNER_ID) && skuids.Contains(q.SKU_ID), withNoTracking: true);

                foreach (var item in items)
                {
                    var dto = new SkuEditDTO();
                    WmsAutoMapper.Mapper.Map(item, dto);
                    // Only the first matching row of each related table is used, so a SKU with
                    // several barcodes or aliases gets just one. Mapping runs in order SKU, rule,
                    // user-defined, barcode, alias, and a later map can overwrite fields an
                    // earlier one set.
                    var skurule = skurules.FirstOrDefault(f => f.OWNER_ID == item.OWNER_ID && f.SKU_ID == item.SKU_ID);
                    if (skurule != null)
                        WmsAutoMapper.Mapper.Map(skurule, dto);
                    var skuudf = skuudfs.FirstOrDefault(f => f.OWNER_ID == item.OWNER_ID && f.SKU_ID == item.SKU_ID);
                    if (skuudf != null)
                        WmsAutoMapper.Mapper.Map(skuudf, dto);
                    var barcode = barcodes.FirstOrDefault(f => f.OWNER_ID == item.OWNER_ID && f.SKU_ID == item.SKU_ID);
                    if (barcode != null)
                        WmsAutoMapper.Mapper.Map(barcode, dto);
                    var aliasItem = alias.FirstOrDefault(f => f.OWNER_ID == item.OWNER_ID && f.SKU_ID == item.SKU_ID);
                    if (aliasItem != null)
                    {
                        WmsAutoMapper.Mapper.Map(aliasItem, dto);
                    }
                    // The converted value is reassigned, so the object returned by ToConvertValue
                    // is what goes into the list.
                    dto = dto.ToConvertValue();
                    list.Add(dto);
                }
            }

            // An empty page yields an empty list rather than null.
            return list;
        }
        /// <summary>
        /// 基础信息克隆到仓库子容器
        /// </summary>
        /// <param name="whList"></param>
        /// <param name="loginUser"></param>
        /// <param name="userssid"></param>
        private void CopyWHINFOToWH(List<WHConfigQueryDTO> whList, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // The passed user and session id are set as the logical login user before any scoped
            // work, so the autofilled data below can draw on them.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            foreach (var item in whList)
            {
                // Each warehouse gets its own child container, which is disposed at the end of its
                // iteration.
                using (var scope = UnityTool.GetCreateChildContainer(item))
                {
                    CrudRepositoryBase repoBase = scope.Resolve<CrudRepositoryBase>();//核心Repository对象
                    UnitOfWorkWrap<scmwmsContext> dbBase = scope.Resolve<UnitOfWorkWrap<scmwmsContext>>();//获得WMS数据库操作对象实例
                    #region 以当前仓库为准，删除其他仓库的配置信息
                    // This delete is only queued in the unit of work's SQL buffer and runs at
                    // Commit. It keeps only the row for this warehouse's WH_GID, with a null id
                    // treated as an empty string.
                    dbBase.ExecuteSql.Append("DELETE FROM WH_CONFIG WHERE WH_GID != '" + MySqlHelper.EscapeString(item.WH_GID ?? string.Empty) + "'");

                    #endregion
                    #region 仓库配置基本信息

                    var BASEinfowh = repoBase.GetByID<wh_config>(item.WH_GID);
                    if (BASEinfowh == null)
                    {
                        BASEinfowh = new wh_config();
                        SCM.WMS7.DTO.AutoMapper.Extend(BASEinfowh, item);

                        this.AutoFillModelData(BASEinfowh);

                        dbBase.Insert<wh_config>(BASEinfowh);
                    }
                    else
                    {
                        // An existing row is changed in place through Extend and
                        // AutoFillModelData, with no explicit update call, so its changes rely on
                        // the tracked entity being saved at Commit.
                        SCM.WMS7.DTO.AutoMapper.Extend(BASEinfowh, item);
                        this.AutoFillModelData(BASEinfowh);
                    }
                    dbBase.ResetCommit();
                    // Each warehouse commits separately, so a failure in a later warehouse does
                    // not undo warehouses already committed.
                    dbBase.Commit();
                    #endregion
                }
            }
        }

        /// <summary>
        /// 货主表同步数据
        /// </summary>
        /// <param name="objList">货主ERP数据</param>
        /// <param name="WhConfigDto">仓库配置</param>
        /// <param name="loginUser">登录用户</param>
        /// <param name="userssid"></param>
        /// <returns></returns>
		private List<SyncResult> SyncOwner(List<object> objList, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<SyncResult> result = new List<SyncResult>();
            using (var scope = UnityTool.GetCreateChildContainer(WhConfigDto))
            {
                // The as cast gives null if the scope's context is not an IWmsWorkContext.
                // SaveOwner fills the empty result list and returns before the scope is disposed.
                IWmsWorkContext wmsWorkContext = scope.WorkContext as IWmsWorkContext;
                return SaveOwner(objList, WhConfigDto, result, wmsWorkContext);
            }
        }

		#endregion
	}
}
