/*
 * Loads a SKU's edit data by merging several records stored per owner, and writes warehouse
 * configuration and owner data into the store chosen for each warehouse. Each method resolves its
 * repositories or unit of work from a container built from a WHConfigQueryDTO, so that DTO decides
 * which database the work runs against. CopyWHINFOToWH and SyncOwner first set the logical login
 * user from the given user and session id, then open a child scope that they dispose when their
 * work ends.
 */
using Autofac;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Panda.Dapper;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Exceptions;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.Utility.Dapper.Queryable;
using Quantum.FrameWorkCore.Utility.Dapper.Queryable.SqlExpressions;
using Quantum.FrameWorkCore.Utility.Expressions;
using Quantum.FrameWorkCore.Utility.SqlEx;
using Quantum.FrameWorkCore.WebApi;
using SCM.CloudDataHelper.Utility;
using SCM.Contract.Configration.IService;
using SCM.Contract.WebApi.Dto;
using SCM.RoleManage.DTO;
using SCM.RoleManage.DTO.Query;
using SCM.RoleManage.Enum;
using SCM.RoleManage.Service;
using SCM.RoleManage.Service.Common;
using SCM.WMS7.Dao.Dao;
using SCM.WMS7.DTO;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Basic;
using SCM.WMS7.DTO.Cloud;
using SCM.WMS7.DTO.Config;
using SCM.WMS7.DTO.Download;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.RF;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Order;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Bridge;
using SCM.TMS7.Dto.Query;
using Quantum.Framework.Core.Tools;
using SCM.Contract.Configration;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Returns an empty SkuEditDTO when no sku row matches; otherwise it builds the DTO from
        /// the sku row and lays each related record that exists over it, then converts the values.
        /// </summary>
        public SkuEditDTO GetSkuDto(string ownerid, string skuid, WHConfigQueryDTO wh)
        {
            // The DTO is passed by reference, so this call may replace the caller's wh variable.
            IWmsWorkContext tempCont = UnityTool.GetUnityContainer(ref wh);
            CrudRepository<sku> skuRepository = tempCont.Resolve<CrudRepository<sku>>();
            CrudRepository<sku_rule> skurulerepository = tempCont.Resolve<CrudRepository<sku_rule>>();
            CrudRepository<sku_udf> skuudfrepository = tempCont.Resolve<CrudRepository<sku_udf>>();
            CrudRepository<sku_barcode> skubarcoderepository = tempCont.Resolve<CrudRepository<sku_barcode>>();
            CrudRepository<sku_alias> skualiasrepository = tempCont.Resolve<CrudRepository<sku_alias>>();
            SkuEditDTO skuDto = new SkuEditDTO();

            // Rows are keyed by owner and SKU together; the UDF, barcode and alias rows are read
            // only after the sku row is found.
            var skuModel = skuRepository.GetByID(ownerid, skuid);
            if (skuModel != null)
            {
                var skuUdfModel = skuudfrepository.GetByID(ownerid, skuid);
                var skuBarCodeModel = skubarcoderepository.GetByID(ownerid, skuid);
                var skuAliasModel = skualiasrepository.GetByID(ownerid, skuid);
                // This mapping creates a new DTO, so it must come before the in-place mappings
                // below, which write into that instance.
                skuDto = skuModel.Map<sku, SkuEditDTO>();
                var skurule = skurulerepository.GetByID(ownerid, skuid);
                if (skurule != null)
                {
                    // The rule, UDF, barcode and alias records are each optional; a missing one is
                    // skipped and leaves the DTO's fields as mapped so far.
                    skurule.Map<sku_rule, SkuEditDTO>(skuDto);
                }
                if (skuUdfModel != null)
                {
                    skuUdfModel.Map<sku_udf, SkuEditDTO>(skuDto);
                }
                if (skuBarCodeModel != null)
                {
                    skuBarCodeModel.Map<sku_barcode, SkuEditDTO>(skuDto);
                }
                if (skuAliasModel != null)
                {
                    skuAliasModel.Map<sku_alias, SkuEditDTO>(skuDto);
                }
                skuDto = skuDto.ToConvertValue(true);
            }
            return skuDto;
        }

        /// <summary>
        /// 转换额外操作仓库信息
        /// </summary>
        /// <param name="whList">仓库信息</param>
        private void CopyWHINFOToWH(List<WHConfigQueryDTO> whList, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Sets the user once, before the loop, for every warehouse handled below.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            foreach (WHConfigQueryDTO wh in whList)
            {
                // Each warehouse gets its own scope and unit of work, disposed at the end of its
                // pass, so one warehouse's commit is separate from the next.
                using (IWorkContextScope tempContainer = UnityTool.GetCreateChildContainer(wh))
                {
                    var baseRepository = tempContainer.Resolve<CrudRepositoryBase>();
                    UnitOfWorkWrap<scmwmsContext> unitWork = tempContainer.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                    // Queues removal of every WH_CONFIG row except this warehouse's own; single
                    // quotes are doubled, so an id O'A becomes 'O''A' in the SQL.
                    unitWork.ExecuteSql.Append("DELETE FROM WH_CONFIG WHERE WH_GID != '" + wh.WH_GID?.Replace("'", "''") + "'");
                    var whConfig = baseRepository.GetByID<wh_config>(wh.WH_GID);
                    // Inserts a new row when none exists; otherwise the loaded row is updated in
                    // place by the same Extend and fill steps.
                    if (whConfig == null)
                    {
                        whConfig = new wh_config();
                        whConfig.Extend(wh);
                        AutoFillModelData(whConfig);
                        unitWork.Insert(whConfig);
                    }
                    else
                    {
                        whConfig.Extend(wh);
                        AutoFillModelData(whConfig);
                    }
                    unitWork.ResetCommit();
                    unitWork.Commit();
                }
            }
        }

        /// <summary>
        /// Creates the result list, hands it to SaveOwner, and returns SaveOwner's result; the
        /// scope is disposed after that value is returned.
        /// </summary>
        private List<SyncResult> SyncOwner(List<object> objList, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<SyncResult> list = new List<SyncResult>();

            using (IWorkContextScope dbcontainer = UnityTool.GetCreateChildContainer(WhConfigDto))
            {
                // The as cast gives null when the scope's context is not an IWmsWorkContext, and
                // that value is passed on unchanged.
                IWmsWorkContext innercontext = dbcontainer.WorkContext as IWmsWorkContext;
                return SaveOwner(objList, WhConfigDto, list, innercontext);
            }
        }
    }
}
