/*
 * Bulk-import and lookup routines for warehouse base data. ThreadImport prepares the rows
 * (receipts get generated numbers first), then either splits them into buckets run in parallel or
 * pages them sequentially. Each chunk is passed to ThreadImportExecute along with the caller's
 * login user and session ID. The location, pack and area-container importers save rows one at a
 * time as insert-or-update operations, so one bad row does not stop the rest. They return only the
 * failures, each as an [item, message] pair. The carrier and print-point query methods replace a
 * null search with a default one and delegate to resolved services.
 */
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Autofac.Core.Lifetime;
using AutoMapper;
using Dapper;
using FluentFTP;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Multitenant.EntityConfigHandle;
using Quantum.FrameWorkCore.Options;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.Utility.Excel.ExcelStreamHandle;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.ConvertValue;
using SCM.Contract.ConvertValue.Implement;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.IContainerSerializeService;
using SCM.PushMessage.Service.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.ExportTemplate;
using SCM.WMS7.DTO.Input;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.InterFaceModels.JDLOpenAPi;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.GroupBuyManage;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.IInterfaceService;
using SCM.WMS7.Service.IService.XhData;
using SCM.WMS7.Service.LocationManage;
using SCM.WMS7.Service.OutboundManage;
using SCM.WMS7.Service.QyWechatMsg;
using SCM.WMS7.Service.Taobao;
using SCM.WMS7.Service.Taobao.Pagoda.Request;
using SCM.WMS7.Service.Taobao.Pagoda.Response;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Web;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {

        /// <summary>
        /// Returns the concatenated results of every ThreadImportExecute call. The type name, taken
        /// from the part of operation before any '|', picks the thread count and page size; the
        /// full operation string is still what gets passed on.
        /// </summary>
        public List<object> ThreadImport(string id, string operation, List<object> objectList)
        {
            var returnData = new List<object>();
            string typeName = string.Empty;

            if (operation.Contains("|"))
                typeName = operation.Split('|')[0];
            else
                typeName = operation;
            // Runs before any splitting, so per-row preparation such as receipt numbering happens
            // once for the whole list rather than per bucket.
            objectList = SetImportData(typeName, objectList);
            //设置数据
            int ThreadCount = CacheMethod.GetWhThreadCount("", false);
            // Default page size for the sequential path when no type-specific rule below overrides
            // it.
            int takeCount = 500;

            #region 单线程处理
            if (typeName == "ReceiptEditDTO")
                ThreadCount = 5;

            //商品邮库存数据单线程逐条插入
            if (typeName == "ElectronicBookEditDTO")
            {
                ThreadCount = 1;
                takeCount = 50000;
            }
            else if (typeName == "LotAttributeCodeEditDTO")
            {
                ThreadCount = 1;
                takeCount = objectList.Count();
            }

            if (typeName.IsIn(new[] { "SerialInterceptEditDTO", "SkuReplenishmentEditDTO", "PackDetailFlattenEditDTO",
                 "ImportMaintenanceTrackingDTO","ImportShippingSerialDTO","BomImportQueryDTO"
                    }))
            {
                ThreadCount = 1;
                takeCount = objectList.Count();
            }

            // Checked after the name lists, so a matching type name (for example
            // PackDetailFlattenEditDTO) ends up with takeCount 0. That sends it down the bucket
            // path below as a single bucket.
            if (typeName.ToUpper().Contains("DETAIL"))
            {
                ThreadCount = 1;
                takeCount = 0;
            }

            // A zero from the first cache lookup triggers a second lookup with the flag set to
            // true. If that also yields 0 and takeCount is above 1, the sequential path is taken.
            if (ThreadCount == 0)
                ThreadCount = CacheMethod.GetWhThreadCount("", true);
            #endregion

            // Bucket path: taken with several threads, or when takeCount is 0 or 1. takeCount is 0
            // for DETAIL types or for an empty list sized by objectList.Count. It is 1 when a
            // single-row list is sized by its count.
            if (ThreadCount > 1 || takeCount <= 1)
            {
                // The ThreadCount == 0 guard only prevents division by zero. With fewer rows than
                // threads, batchCount is 0 and every bucket gets one row.
                int batchCount = objectList.Count / (ThreadCount == 0 ? 1 : ThreadCount);

                var multiTaskObject = new Dictionary<int, List<object>>();
                int taskIndex = -1;
                for (int i = 0; i < objectList.Count; i++)
                {
                    // A new bucket starts once the current one already holds more than batchCount
                    // rows, so buckets hold batchCount + 1 rows. Example: 10 rows and 3 threads
                    // give batchCount 3 and buckets of 4, 4 and 2.
                    if (multiTaskObject.ContainsKey(taskIndex) == false || multiTaskObject[taskIndex].Count > batchCount)
                    {
                        taskIndex++;
                        var newItem = new List<object>();
                        newItem.Add(objectList[i]);
                        multiTaskObject.Add(taskIndex, newItem);
                    }
                    else
                    {
                        multiTaskObject[taskIndex].Add(objectList[i]);
                    }
                }
                // Each bucket is executed with the unchanged operation string. The login user and
                // session ID are handed to ThreadImportExecute as arguments with each call.
                returnData = MultiTaskFactory.GetResult(multiTaskObject, (item, index) =>
                {
                    //使用复用,避免线程内部数据交叉  
                    return ThreadImportExecute(id, operation, item.Value, UserContext.GetLoginUser(), UserContext.GetUserSessionID());
                });
            }
            else
            {
                if (objectList.Count > 0)
                {
                    int skipNum = 0;
                    List<object> tempList;
                    do
                    {
                        // Page n is rows n*takeCount to n*takeCount+takeCount-1. Example: 1200
                        // rows at 500 give pages of 500, 500 and 200, and the short last page ends
                        // the loop.
                        tempList = objectList.Skip(takeCount * skipNum++).Take(takeCount).ToList();
                        if (tempList.Count > 0)
                        {
                            // The sequential path appends "|BATCH" to the operation, which the
                            // bucket path does not do.
                            var importReturnList = ThreadImportExecute(id, string.Format("{0}|{1}", operation, "BATCH"), tempList,
                                UserContext.GetLoginUser(), UserContext.GetUserSessionID());
                            returnData.AddRange(importReturnList);
                        }
                    } while (tempList.Count >= takeCount);
                }
            }
            return returnData;
        }

        /// <summary>
        /// 设置导入数据
        /// </summary>
        private List<object> SetImportData(string typeName, List<object> objList)
        {
            // Only ReceiptEditDTO rows are rewritten; every other type name gets its list back
            // unchanged.
            CrudRepositoryBase RepositoryBase = UnityTool.GetUnityContainer().Resolve<CrudRepositoryBase>();
            if (typeName == "ReceiptEditDTO")
            {
                List<ReceiptEditDTO> objectList = objList.Select(s => (s as ReceiptEditDTO).ToConvertValue<ReceiptEditDTO>(false, 5)).ToList();
                var ownerids = objectList.Select(s => s.OWNER_ID).Distinct().ToList();
                var ownerlist = RepositoryBase.GetByQuery<SCM.WMS7.Model.Models.owner>(q => ownerids.Contains(q.OWNER_ID), true);
                // Asks for exactly one number per row, then consumes them in list order.
                List<string> ids = NextNumGenService.GetInstance().GenNextNumStr("RECEIPT", objList.Count);
                objectList.ForEach(f =>
                {
                    // The receipt ID is the owner's ASN_ALPHA_PREFIX followed by the next number.
                    // If no owner matches, the null prefix concatenates as empty and the ID is the
                    // bare number.
                    f.RECEIPT_ID = ownerlist.FirstOrDefault(o => o.OWNER_ID == f.OWNER_ID)?.ASN_ALPHA_PREFIX + ids.First();
                    ids.RemoveAt(0);
                });
                return objectList.ToList<object>();
            }

            return objList;
        }

        /// <summary>
        /// 导入仓库区域区域数据
        /// </summary>
        private List<object> ImportAreaContainer(List<AreaContainerEditDTO> areaContainerList)
        {
            IWmsWorkContext IWMS7Container = UnityTool.GetUnityContainer();
            CrudRepositoryBase RepositoryBase = IWMS7Container.Resolve<CrudRepositoryBase>();

            List<object> failReturnList = new List<object>();
            var areas = areaContainerList.Select(a => a.AREA).ToList();
            var containerIds = areaContainerList.Select(a => a.CONTAINER_ID).ToList();
            var customerIds = areaContainerList.Select(a => a.CUSTOMER_ID).ToList();
            // Loads candidate rows in one query. Each column is filtered independently, so this
            // can return extra rows; the exact AREA/CONTAINER_ID/CUSTOMER_ID match is made in
            // memory below.
            var areaList = RepositoryBase.GetByQuery<area_container>(a => areas.Contains(a.AREA) && containerIds.Contains(a.CONTAINER_ID) && customerIds.Contains(a.CUSTOMER_ID), true);
            var areaService = IWMS7Container.Resolve<IAreaContainerService>();
            foreach (var model in areaContainerList)
            {
                try
                {
                    var area = areaList != null ? areaList.FirstOrDefault(b => b.CONTAINER_ID == model.CONTAINER_ID && b.AREA == model.AREA && b.CUSTOMER_ID == model.CUSTOMER_ID) : null;
                    if (area != null)
                    {
                        // The incoming values are merged onto the stored row, and the merged row
                        // is mapped back onto the DTO. Update therefore receives the combined
                        // values rather than only the imported fields.
                        area = CommonMethod.MapData(model, area);
                        WmsAutoMapper.Mapper.Map(area, model);
                        areaService.Update(model);
                    }
                    else
                    {
                        areaService.Save(model);
                    }
                }
                catch (Exception ex)
                {
                    // A failing row is recorded with its exception message and the loop continues
                    // with the next row.
                    failReturnList.Add(new List<object>() { model, ex.Message });
                }
            }
            return failReturnList;
        }

        /// <summary>
        /// 指定搜索条件得到承运商数据(表头)
        /// </summary>
        /// <param name="search">查询参数</param>
        /// <returns></returns>
        public List<CarrierQueryDTO> GetCarrierList(SearchParameters search)
        {
            // A null search is replaced with a default SearchParameters before delegating; the
            // same pattern is used by the three lookups below.
            if (search == null)
            {
                search = new SearchParameters();
            }
            // The result comes straight from the carrier service's GetCarrierQueryDTOByParam.
            return unity.Resolve<ICarrierService>().GetCarrierQueryDTOByParam(search);
        }

        /// <summary>
        /// 指定搜索条件得到承运商数据(明细)
        /// </summary>
        /// <param name="search">查询参数</param>
        /// <returns></returns>
        public List<CarrierEditDTO> GetCarrierInfo(SearchParameters search)
        {
            if (search == null)
            {
                search = new SearchParameters();
            }
            // Detail lookups for carriers, carrier interfaces and print points all delegate to the
            // same resolved service.
            return unity.Resolve<SCM.WMS7.Service.IService.CustomsDeclaration.IDraraViaService>().GetCarrierInfo(search);
        }

        /// <summary>
        /// 指定搜索条件得到承运商接口数据(明细)
        /// </summary>
        /// <param name="search">查询参数</param>
        /// <returns></returns>
        public List<CarrierInterfaceQueryDTO> GetCarrierInterfaceInfo(SearchParameters search)
        {
            if (search == null)
            {
                search = new SearchParameters();
            }
            return unity.Resolve<SCM.WMS7.Service.IService.CustomsDeclaration.IDraraViaService>().GetCarrierInterfaceInfo(search);
        }

        /// <summary>
        /// 指定搜索条件得到打印点信息(明细)
        /// </summary>
        /// <param name="search">查询参数</param>
        /// <returns></returns>
        public List<PrintPointDetailEditDTO> GetPrintPointInfo(SearchParameters search)
        {
            if (search == null)
            {
                search = new SearchParameters();
            }
            return unity.Resolve<SCM.WMS7.Service.IService.CustomsDeclaration.IDraraViaService>().GetPrintPointInfo(search);
        }



        /// <summary>
        /// 导入批量保存库位信息
        /// </summary>
        /// <param name="objectList">库位信息列表</param>
        /// <returns></returns>
        public List<object> SaveLocationInfo(string operation, List<object> objectList)
        {
            var unityContainer = UnityTool.GetUnityContainer();
            var repPutaway = unityContainer.Resolve<CrudRepository<location>>();
            var importRep = unityContainer.Resolve<CrudRepository<import_setting>>();
            var importDetailRep = unityContainer.Resolve<CrudRepository<import_setting_detail>>();
            var unitRep = unityContainer.Resolve<UnitOfWork<scmwmsContext>>();
            if (!string.IsNullOrEmpty(operation))
            {
                // The import setting is loaded only when an operation name is given, and its
                // return value is not used here.
                CommonMethod.GetImportSetting(importRep, importDetailRep, operation);
            }
            List<object> failReturnList = new List<object>();
            Service.IService.ILocationPickRouteService pickRouteService = unityContainer.Resolve<Service.IService.ILocationPickRouteService>();
            CrudRepositoryBase repo = unityContainer.Resolve<CrudRepositoryBase>();
            LocationService locationService = unityContainer.Resolve<LocationService>();
            List<string> zoneExistList = new List<string>();
            // Rows are processed one at a time, each in its own try block with its own commit.
            // Rows saved before a failure stay saved.
            for (int i = 0; i < objectList.Count; i++)
            {
                var item = (objectList[i] as LocationEditDTO).ToConvertValue<LocationEditDTO>(false, 5);
                try
                {
                    // A passage is only checked when PASSAGE is positive. A missing passage
                    // records a failure and skips the row without saving anything.
                    if (item.PASSAGE > 0)
                    {
                        if (!repo.GetQueryableByQuery<passage>(x => x.PASSAGE_ID == item.PASSAGE).Any())
                        {
                            failReturnList.Add(new List<object>() { item, C.R("巷道不存在") });
                            continue;
                        }
                    }
                    // Each ZONE_ID is looked up at most once per call. The ID is remembered before
                    // the lookup, so later rows with the same zone skip both the check and the
                    // creation.
                    if (!zoneExistList.Contains(item.ZONE_ID))
                    {
                        zoneExistList.Add(item.ZONE_ID);
                        var zone = repo.GetByID<zone>(item.ZONE_ID);
                        if (zone == null)
                        {
                            // A missing zone is created active, using its ID as its name.
                            zone = new zone() { IS_ACTIVE = "Y", ZONE_ID = item.ZONE_ID, ZONE_NAME = item.ZONE_ID };
                            AutoFillModelData(zone);
                            CommonMethod.ConvertNULL(zone);
                            repo.Insert(zone);
                        }
                    }

                    pickRouteService.ProcessLOC_GROUP(item.LOC_GROUP);
                    //重排验证
                    locationService.CheckDoubleExtensionLocExist(item);

                    // Locations are keyed by LOC: a new one is mapped from the DTO and inserted,
                    // and an existing one is overwritten from the DTO and updated.
                    var location = repPutaway.GetByID(item.LOC);
                    location item1;
                    if (location == null)
                    {
                        item1 = WmsAutoMapper.Mapper.Map<LocationEditDTO, location>(item);
                        AutoFillModelData(item1);
                        CommonMethod.ConvertNULL(item1);
                        repPutaway.Insert(item1);
                    }
                    else
                    {
                        WmsAutoMapper.Mapper.Map(item, location);
                        AutoFillModelData(location);
                        CommonMethod.ConvertNULL(location);
                        repPutaway.Update(location);
                    }
                    // Committing per row persists this row's zone, location and any other pending
                    // changes before the next row starts.
                    unitRep.Commit();
                }
                catch (Exception ex)
                {
                    failReturnList.Add(new List<object>() { item, ex.Message });
                }
            }
            // The location cache is cleared once after all rows, whether or not any failed.
            CacheMethod.ClearCache<location>();
            return failReturnList;
        }


        /// <summary>
        /// 导入批量保存包装信息
        /// </summary>
        /// <param name="objectList">包装信息列表</param>
        /// <returns></returns>
        public List<object> SavePack(string operation, List<object> objectList)
        {
            var unityContainer = UnityTool.GetUnityContainer();
            var repPutaway = unityContainer.Resolve<CrudRepository<pack>>();
            var repPackDetail = unityContainer.Resolve<CrudRepository<pack_detail>>();
            var importRep = unityContainer.Resolve<CrudRepository<import_setting>>();
            var importDetailRep = unityContainer.Resolve<CrudRepository<import_setting_detail>>();
            var unitRep = unityContainer.Resolve<UnitOfWork<scmwmsContext>>();

            // The import setting is loaded only when an operation is given; otherwise null is
            // passed to the insert and update checks.
            import_setting importConfig = string.IsNullOrEmpty(operation) ? null : CommonMethod.GetImportSetting(importRep, importDetailRep, operation);
            List<object> failReturnList = new List<object>();
            for (int i = 0; i < objectList.Count; i++)
            {
                var item = objectList[i] as PackEditDTO;
                try
                {
                    // Packs are keyed by PACK_ID; whether the pack exists decides between the
                    // insert path and the update path.
                    var pack = repPutaway.GetByID(item.PACK_ID);
                    if (pack == null)
                    {
                        //导入设置面板权限验证
                        CommonMethod.CheckUpdateData("INSERT", importConfig);
                        pack = new pack();
                        WmsAutoMapper.Mapper.Map(item, pack);
                        AutoFillModelData(pack);
                        CommonMethod.ConvertNULL(pack);
                        repPutaway.Insert(pack);
                    }
                    else
                    {
                        // On update, the check receives both the incoming DTO and the stored pack
                        // mapped to a DTO. The DTO it returns is what gets mapped onto the pack.
                        item = CommonMethod.CheckUpdateData("UPDATE", importConfig, item, WmsAutoMapper.Mapper.Map(pack, new PackEditDTO())) as PackEditDTO;
                        WmsAutoMapper.Mapper.Map(item, pack);
                        AutoFillModelData(pack);
                        CommonMethod.ConvertNULL(pack);
                        repPutaway.Update(pack);
                    }

                    if (item.PackDetailList != null)
                    {
                        for (int j = 0; j < item.PackDetailList.Count; j++)
                        {
                            // Details are keyed by PACK_ID plus PACK_LEVEL. PACK_ID is always set
                            // from the parent row, whatever the detail row carried.
                            var packDetail = repPackDetail.GetByID(item.PACK_ID, item.PackDetailList[j].PACK_LEVEL);
                            if (packDetail == null)
                            {
                                packDetail = new pack_detail();
                                WmsAutoMapper.Mapper.Map(item.PackDetailList[j], packDetail);
                                packDetail.PACK_ID = item.PACK_ID;
                                AutoFillModelData(packDetail);
                                CommonMethod.ConvertNULL(packDetail);
                                repPackDetail.Insert(packDetail);
                            }
                            else
                            {
                                // An existing detail is changed on the loaded entity, with no
                                // Update call on the repository.
                                WmsAutoMapper.Mapper.Map(item.PackDetailList[j], packDetail);
                                packDetail.PACK_ID = item.PACK_ID;
                                AutoFillModelData(packDetail);
                                CommonMethod.ConvertNULL(packDetail);
                            }
                        }
                    }
                    // One commit per pack covers the pack and all its detail rows.
                    unitRep.Commit();
                }
                catch (Exception ex)
                {
                    failReturnList.Add(new List<object>() { item, ex.Message });
                }
            }
            // Both the pack and pack-detail caches are cleared once, after the loop has finished.
            CacheMethod.ClearCache<pack>();
            CacheMethod.ClearCache<pack_detail>();
            return failReturnList;
        }
    }
}
