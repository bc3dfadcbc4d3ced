/*
 * Read queries over warehouse master data (SKU packs, areas and their details, zones, locations,
 * lot attributes, inventory lots, SKU extension fields, the inventory view and user-visible
 * locations), plus one batch update of location status. Most methods resolve a per-warehouse
 * container through UnityTool.GetUnityContainer(ref wh), take a repository from it, fetch one page
 * with GetByPage(queryparameters) and map the entities to DTOs with WmsAutoMapper. The area,
 * area-detail, zone and location queries first pass queryparameters to
 * CommonMethod.SearchAddAuthAreaOrLoc. GetAreaList skips that call when ischeckrole is "N", and
 * the zone and location queries skip it when the instance flag IsIngnoreUserArea is true, so that
 * flag must be set before those calls. Transport modes come from an external proxy instead of the
 * local container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using System.Transactions;

//内部使用三方类库
using Quantum.FrameWorkCore;//Quantum.Framework.Core.NetCore项目
using Quantum.Framework;//Quantum.Framework.Core.StandardLib项目
using Quantum.Framework.WebApp;//Quantum.Framework.WebApp
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.BaseClass.Service;
using Panda.DynamicWebApi.Attributes;

//App项目
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;

using SCM.RoleManage.DTO;

using SCM.WMS7.DTO.Sys;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Model;
using SCM.WMS7.Service.Tools.ServiceBusHelper;
using SCM.WMS7.Contract.IService.Proxy;
using SCM.Common.Util;
using SCM.SPS.RFID.Utility;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.DTO.Threshold;
using SCM.WMS7.Contract.Command;
using SCM.WMS7.Contract.Command.OutboundPlanner;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.CM;
using SCM.WMS7.Service.Bus;
using SCM.WMS7.Service.RF;
using SCM.WMS7.Contract.IService;
using Quantum.Applications.Integration.HyUtility;
using Microsoft.Extensions.Configuration;
using Quantum.Applications.Integration.HyUtility.CloudStorageUtility;
using StackExchange.Redis;
using SCM.WMS7.Contract.EventArgs;
using SCM.WMS7.Service.Print;
using Quantum.Framework.Core.Http;
using SCM.SPS.RFID.Service;
using SCM.SPS.RFID.DTO;
using SCM.WMS7.DTO.Query.CommModel;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.Service.Mobile;
using SCM.WMS7.DTO.CommModel;
using SCM.WMS7.Service.Mobile.Command;
using SCM.WMS7.DTO.Command;
using SCM.SysProject.Service.SysProject;
using SCM.ClientDispatch.Service.ClientDispatch;
using SCM.WMS7.Contract.IService.CM;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Returns pack rows for the given SKU ids, narrowed to one owner when ownerid is
        /// non-empty, with PACK_NAME filled from the packs table; it reuses the caller's work
        /// context when one is supplied.
        /// </summary>
        public List<SkuPackQueryDTO> GetSkuPackBySkuids(string ownerid, List<string> skuids, WHConfigQueryDTO wh, IWmsWorkContext unity)
        {
            // Without a context, one is resolved from wh, which is passed by ref so the helper may
            // replace the caller's wh.
            if (unity == null)
                unity = UnityTool.GetUnityContainer(ref wh);
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // The owner filter runs in memory after this query, so rows of every owner for these
            // SKUs are loaded first; an empty skuids list yields no rows.
            var packs = unitOfWork.DataContext.sku_pack.AsNoTracking().Where(w => skuids.Contains(w.SKU_ID)).ToList();
            if (!string.IsNullOrEmpty(ownerid))
                packs = packs.Where(w => w.OWNER_ID == ownerid).ToList();
            var res = WmsAutoMapper.Mapper.Map<List<sku_pack>, List<SkuPackQueryDTO>>(packs);
            // Pack names for all rows are fetched in one query over the distinct pack ids, e.g. 20
            // rows sharing 3 packs query 3 ids.
            var packids = res.Select(s => s.PACK_ID).Distinct().ToList<string>();
            var packdatas = unitOfWork.DataContext.packs.AsNoTracking().Where(w => packids.Contains(w.PACK_ID)).ToList();
            res.ForEach(f =>
            {
                var packd = packdatas.FirstOrDefault(f1 => f1.PACK_ID == f.PACK_ID);
                // A row whose PACK_ID has no entry in packs keeps the PACK_NAME produced by the
                // mapper.
                if (packd != null)
                {
                    f.PACK_NAME = packd.PACK_NAME;
                }
            });

            return res;
        }

        /// <summary>
        /// 获取库区列表
        /// </summary>
        /// <param name="queryparameters"></param>
        public List<AreaQueryDTO> GetAreaList(SearchParameters queryparameters, WHConfigQueryDTO wh, string ischeckrole = "Y")
        {
            string strSon = string.Empty;
            List<AreaQueryDTO> res = new List<AreaQueryDTO>();
            var unity = UnityTool.GetUnityContainer(ref wh);
            var dbSetArea = unity.Resolve<CrudRepository<area>>();
            var dbSetAreaDetail = unity.Resolve<CrudRepository<area_detail>>();
            // Any value other than exactly "N", including null or lowercase "n", applies the
            // authorization step; the default is "Y".
            if (ischeckrole != "N")//子WMS调用授权不进行验证
            {
                //添加库区授权
                CommonMethod.SearchAddAuthAreaOrLoc<area>(queryparameters, wh, null, null);
            }

            // Filtering, sorting and paging come entirely from queryparameters.
            var areadata = dbSetArea.GetByPage(queryparameters).ToList();
            foreach (var area in areadata)
            {
                AreaQueryDTO areadto = new AreaQueryDTO();
                WmsAutoMapper.Mapper.Map<area, AreaQueryDTO>(area, areadto);
                // The converted object replaces the mapped DTO, so the detail list below is
                // attached to the converted object.
                areadto = areadto.ToConvertValue<AreaQueryDTO>();
                // Details are queried once per area on the page, so a page of 10 areas issues 11
                // queries in total.
                var areadeail = dbSetAreaDetail.GetByQuery(q => q.AREA_ID == area.AREA_ID).ToList();
                List<AreaDetailQueryDTO> detaildata = new List<AreaDetailQueryDTO>();
                WmsAutoMapper.Mapper.Map<List<area_detail>, List<AreaDetailQueryDTO>>(areadeail, detaildata);
                areadto.areadeail = detaildata;
                res.Add(areadto);
            }

            return res;
        }

        /// <summary>
        /// 获取库区详细信息
        /// </summary>
        /// <param name="queryparameters"></param>
        public List<AreaDetailQueryDTO> GetAreaDetailList(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            string strSon = string.Empty;
            List<AreaDetailQueryDTO> res = new List<AreaDetailQueryDTO>();
            var unity = UnityTool.GetUnityContainer(ref wh);
            var dbSetArea = unity.Resolve<CrudRepository<area_detail>>();

            //添加库区授权
            CommonMethod.SearchAddAuthAreaOrLoc<area_detail>(queryparameters, wh, null, null);
            var areadata = dbSetArea.GetByPage(queryparameters).ToList();
            foreach (var area in areadata)
            {
                AreaDetailQueryDTO areadto = new AreaDetailQueryDTO();
                WmsAutoMapper.Mapper.Map<area_detail, AreaDetailQueryDTO>(area, areadto);
                areadto = areadto.ToConvertValue<AreaDetailQueryDTO>();
                res.Add(areadto);
            }

            return res;
        }

        /// <summary>
        /// 获取库区列表
        /// </summary>
        /// <param name="queryparameters"></param>
        public List<ZoneQueryDTO> GetZoneList(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            string strSon = string.Empty;
            List<ZoneQueryDTO> res = new List<ZoneQueryDTO>();
            var unity = UnityTool.GetUnityContainer(ref wh);
            var dbSetZone = unity.Resolve<CrudRepository<zone>>();
            // The flag defaults to false, so the authorization step runs unless a caller set it on
            // this instance beforehand.
            if (!IsIngnoreUserArea)
            {
                //添加库区授权
                CommonMethod.SearchAddAuthAreaOrLoc<zone>(queryparameters, wh, null, null);
            }

            var areadata = dbSetZone.GetByPage(queryparameters).ToList();
            foreach (var area in areadata)
            {
                ZoneQueryDTO areadto = new ZoneQueryDTO();
                WmsAutoMapper.Mapper.Map<zone, ZoneQueryDTO>(area, areadto);
                areadto = areadto.ToConvertValue<ZoneQueryDTO>();

                res.Add(areadto);
            }

            return res;
        }
        /// <summary>
        /// 是否忽略用户支持库区(独立app没有开发限制用户区域)
        /// 验证用户区域为false
        /// 忽略用户区域(每次调用此类的属性使用后恢复为false)
        /// </summary>
        public bool IsIngnoreUserArea
        {
            // Read by GetZoneList and GetLocationList; the code here only reads it, so its value
            // stays on the instance until something assigns it again.
            get; set;
        }
        /// <summary>
        /// 获取库位列表
        /// </summary>
        /// <param name="queryparameters"></param>
        public List<LocationQueryDTO> GetLocationList(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            string strSon = string.Empty;
            List<LocationQueryDTO> res = new List<LocationQueryDTO>();
            var unity = UnityTool.GetUnityContainer(ref wh);
            var dbSetLocation = unity.Resolve<CrudRepository<location>>();
            // The generic repository is used for the zone lookup of the locations on this page.
            var dbSe = unity.Resolve<CrudRepositoryBase>();
            if (!IsIngnoreUserArea)
            {
                //添加库区授权
                CommonMethod.SearchAddAuthAreaOrLoc<location>(queryparameters, wh, null, null);
            }

            var locs = dbSetLocation.GetByPage(queryparameters).ToList();
            res = WmsAutoMapper.Mapper.Map<List<location>, List<LocationQueryDTO>>(locs);
            // Zones for the page are loaded in one query over the distinct zone ids and then
            // matched in memory; 50 locations in 3 zones give one query with 3 ids.
            List<string> zoneids = res.Select(s => s.ZONE_ID).Distinct().ToList<string>();
            var zones = WmsAutoMapper.Mapper.Map<List<zone>, List<ZoneQueryDTO>>(dbSe.GetByQuery<zone>(q => zoneids.Contains(q.ZONE_ID)));
            foreach (var loc in res)
            {
                var z = zones.FirstOrDefault(f => f.ZONE_ID == loc.ZONE_ID);
                // A location whose zone is not found keeps ZONE_INFO as the mapper left it.
                if (z != null)
                {
                    loc.ZONE_INFO = z;
                }
            }

            return res;
        }


        /// <summary>
        /// 获取不验证的库位列表
        /// </summary>
        /// <param name="queryparameters"></param>
        public List<LocationQueryDTO> GetLocationNoAuthList(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            string strSon = string.Empty;
            List<LocationQueryDTO> res = new List<LocationQueryDTO>();
            var unity = UnityTool.GetUnityContainer(ref wh);
            var dbSetLocation = unity.Resolve<CrudRepository<location>>();
            var dbSe = unity.Resolve<CrudRepositoryBase>();
            // No authorization step and no ZONE_INFO lookup here, unlike GetLocationList; the page
            // is mapped as fetched.
            var locs = dbSetLocation.GetByPage(queryparameters).ToList();
            res = WmsAutoMapper.Mapper.Map<List<location>, List<LocationQueryDTO>>(locs);
            return res;
        }

        /// <summary>
        /// 获取库存属性列表
        /// </summary>
        /// <param name="queryparameters"></param>
        public List<LotAttributeQueryDTO> GetLotAttributeList(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            string strSon = string.Empty;
            List<LotAttributeQueryDTO> res = new List<LotAttributeQueryDTO>();
            var unity = UnityTool.GetUnityContainer(ref wh);
            var dbSetLocation = unity.Resolve<CrudRepository<lot_attribute>>();
            var dbSe = unity.Resolve<CrudRepositoryBase>();
            // The page is mapped directly; no authorization or related lookups are applied.
            var locs = dbSetLocation.GetByPage(queryparameters).ToList();
            res = WmsAutoMapper.Mapper.Map<List<lot_attribute>, List<LotAttributeQueryDTO>>(locs);
            return res;
        }

        /// <summary>
        /// 获取批次信息列表
        /// </summary>
        /// <param name="queryparameters"></param>
        public List<Model.Models.inv_lot> GetInvLotList(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            string strSon = string.Empty;
            List<Model.Models.inv_lot> res = new List<Model.Models.inv_lot>();
            var unity = UnityTool.GetUnityContainer(ref wh);
            var dbSetInvlot = unity.Resolve<CrudRepository<Model.Models.inv_lot>>();
            var dbSe = unity.Resolve<CrudRepositoryBase>();
            res = dbSetInvlot.GetByPage(queryparameters).ToList();
            // The page is passed through the mapper with the same source and target type, and that
            // mapped list is what is returned.
            return WmsAutoMapper.Mapper.Map<List<Model.Models.inv_lot>, List<Model.Models.inv_lot>>(res);
        }

        /// <summary>
        /// 获取商品扩展信息
        /// </summary>
        /// <param name="queryparameters"></param>
        public List<SkuUdfQueryDTO> GetSkuUdfList(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            string strSon = string.Empty;
            List<SkuUdfQueryDTO> res = new List<SkuUdfQueryDTO>();
            var unity = UnityTool.GetUnityContainer(ref wh);
            var dbSetInvlot = unity.Resolve<CrudRepository<sku_udf>>();
            var dbSe = unity.Resolve<CrudRepositoryBase>();
            var skuudf = dbSetInvlot.GetByPage(queryparameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<sku_udf>, List<SkuUdfQueryDTO>>(skuudf);
        }

        /// <summary>
        /// 库存信息
        /// </summary>       
        public List<InvQueryDTO> GetInvList(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            string strSon = string.Empty;
            List<InvQueryDTO> res = new List<InvQueryDTO>();
            var unity = UnityTool.GetUnityContainer(ref wh);
            var dbSetV = unity.Resolve<CrudRepository<vinventory>>();
            // Reads the vinventory view, so which columns and joins appear depends on that view's
            // definition.
            var invdata = dbSetV.GetByPage(queryparameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<vinventory>, List<InvQueryDTO>>(invdata);
        }

        /// <summary>
        ///  获取登录用户授权的库位信息
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        public List<LocationByUserQueryDTO> GetLocationListByUser(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            var unity = UnityTool.GetUnityContainer(ref wh);
            var dbSetLocation = unity.Resolve<CrudRepositoryBase>();
            // Queries the v_loc_right_list view through the generic repository; no
            // SearchAddAuthAreaOrLoc call is made, so any restriction comes from the view and
            // queryparameters.
            var locsrights = dbSetLocation.GetByPage<v_loc_right_list>(queryparameters).ToList();

            return WmsAutoMapper.Mapper.Map<List<v_loc_right_list>, List<LocationByUserQueryDTO>>(locsrights);
        }

        /// <summary>
        /// 批量修改库位的状态
        /// </summary>
        public WebApiResult UpdateLocStatus(string locs, string status, WHConfigQueryDTO wh)
        {
            List<LocationQueryDTO> res = new List<LocationQueryDTO>();
            var unity = UnityTool.GetUnityContainer(ref wh);
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var dbse = unity.Resolve<CrudRepositoryBase>();
            // With automatic change detection off, only locations passed to dbse.Update below are
            // marked modified.
            unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            try
            {
                // Codes are split on commas with empty entries dropped, e.g. "A01,,B02," gives A01
                // and B02; a null locs throws inside the try and is reported as a failed result.
                List<string> locids = locs.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                // Codes are matched against the LOC column; codes with no matching location are
                // ignored.
                var locdatas = dbse.GetByQuery<location>(q => locids.Contains(q.LOC)).ToList();
                foreach (var l in locdatas)
                {

                    // Locations already in the target status are skipped, so only rows that
                    // actually change are written.
                    if (l.STATUS != status)
                    {
                        l.STATUS = status;
                        dbse.Update<location>(l);

                    }
                }
                // All updates are saved in a single commit; a failure here is caught below like
                // any other exception.
                unitOfWork.Commit();
            }
            catch (Exception ex)
            {
                // Exceptions are not rethrown; the caller gets EXEC_RESULT "N" with the exception
                // message in ERROR_MSG.
                return new WebApiResult()
                {
                    EXEC_RESULT = "N",
                    ERROR_MSG = ex.Message
                };
            }

            // "Y" is returned even when no location matched or none needed a change.
            return new WebApiResult()
            {
                EXEC_RESULT = "Y",
            };
        }

        /// <summary>
        /// 获取运输方式列表
        /// </summary>
        /// <param name="queryparameters"></param>
        public List<SCM.Configration.DTO.Query.TransportModeQueryDTO> GetTransportModeList(SearchParameters queryparameters)
        {
            string strSon = string.Empty;
            // No warehouse context is used; the call goes to the proxy singleton, and
            // queryparameters is passed by ref so the proxy may replace it.
            return SCM.Contract.Configration.IService.Proxy.BaseInfoServiceProxy.GetInstance().GetQueryTransportModeModeList(ref queryparameters);
        }
    }
}
