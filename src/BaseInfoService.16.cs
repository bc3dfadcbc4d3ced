/*
 * Part of the base-information service that imports flattened pack-detail rows, splits generic
 * import batches across worker tasks, stores import configuration with its detail rows, and maps
 * DTO type names to synchronisation delegates. Pack-detail import resolves its repositories and
 * unit of work from an IOC container, edits tracked pack_detail entities, and commits either once
 * per pack or once for the whole list. ThreadImport chooses a thread count and batch size from the
 * object type name, then hands each chunk to ThreadImportExecute. The configuration methods share
 * the class-level unit of work and repositories, and each commits once at the end of its call.
 */
namespace SCM.WMS7.Service
{
    using AutoMapper;
    using Newtonsoft.Json;
    using Quantum.FrameWorkCore.UserSession;
    using Quantum.FrameWorkCore;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.ConfigurationJson;
    using Quantum.FrameWorkCore.ConfigurationUtility;
    using Quantum.FrameWorkCore.DBConfig;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.Configuration;
    using Quantum.FrameWorkCore.WebUI;
    using Quantum.Framework;
    using Quantum.FrameworkCore.EFEx;
    using SCM.WMS7.DTO;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.DTO.Edit.Common;
    using SCM.WMS7.DTO.Export;
    using SCM.WMS7.DTO.Other;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.Service.Cache;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.DBCustomExpend;
    using SCM.WMS7.Service.IService;
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Linq;
    using System.Linq.Expressions;
    using System.ServiceModel;
    using SCM.WMS7.Service.Tools;
    using Quantum.Applications;
    using Panda.DynamicWebApi;
    using Panda.DynamicWebApi.Attributes;

    /// <summary>
    /// 基本信息服务
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService,IInternalBaseInfoService
    {
        #region 定义私有变量

        /// <summary>工作单元对象</summary>
        private UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>导入配置</summary>
        private CrudRepository<import> _importCrud = null;
        /// <summary>导入配置</summary>
        private CrudRepository<import_setting> _importSettingCrud = null;
        /// <summary>导入配置明细</summary>
        private CrudRepository<import_setting_detail> _importSettingDetailCrud = null;
        /// <summary>动态查询</summary>
        private QueryModel Query;
        /// <summary>条件</summary>
        private string where;

        #endregion 定义私有变量


        #region 包装明细导入处理  PackDetailFlatten

        /// <summary>
        /// 导入包装明细
        /// </summary>
        /// <param name="list">导入信息</param>
        /// <param name="isBatch">是否批量提交</param>
        /// <param name="unity2">IOC对象</param>
        /// <returns>导入结果</returns>
        private List<SyncResult> ImportPackDetail(List<PackDetailFlattenEditDTO> list,bool isBatch=false, IWmsWorkContext unity2 = null)
        {
            // The caller may pass its own IOC context so the same container is shared; otherwise
            // the global container from UnityTool is used.
            var unity = unity2 == null ? SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer() : unity2;
            var user = UserContext.GetLoginUser();//当前登录用户

            List<SyncResult> result = new List<SyncResult>();

            // One mapper instance is reused for all ten levels; its Suffix is changed before each
            // Map call, so the order set Suffix then Map must be kept.
            AutoFlattenMapper<PackDetailEdit1DTO, PackDetailFlattenEditDTO> mapper = new AutoFlattenMapper<PackDetailEdit1DTO, PackDetailFlattenEditDTO>();
            CrudRepositoryBase crudrepository = unity.Resolve<CrudRepositoryBase>();
            UnitOfWork<scmwmsContext> unitofwork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // The repository and unit of work resolved above are passed into PackService, so reads
            // through _packservice and the Update and Commit calls below work with the same unit
            // of work.
            var _packservice = new PackService(unity.Resolve<BaseDataServiceEx>(), crudrepository, unitofwork,unity, unity.Resolve<UdfMethod>());
            var packService = unity.Resolve<ISkuPackService>();

            bool isOK = false;//是否有数据写入成功
            // Rows are grouped by PACK_ID and only the first row of each group is kept, so a
            // duplicate row for the same pack is silently ignored and gets no result entry.
            var packDetailDic = list.GroupBy(n => n.PACK_ID).ToDictionary(n => n.Key, n => n.First());
            var allpackids = packDetailDic.Keys.ToList();
            // Only packs that already exist are returned; all is set to the key count so the page
            // holds every requested pack in one query.
            var packList = _packservice.GetPackQueryDTOByParam(CommonMethod.BuildSearchParameters(all: allpackids.Count, conditions: new ConditionItem() { Field = "PACK_ID", Method = QueryMethod.IN, Value = allpackids }));

            // packids lists the PACK_IDs that were found; it is used again at the end to report
            // rows whose pack does not exist.
            var packids = packList.Select(n => n.PACK_ID).ToList();
            //验证主数据是否存在，输出已经存在的 PACK_ID清单
            packService.Register2(packids);

            //分批更新
            List<pack_detail> batchList = new List<pack_detail>();
            // passList holds the first import row of each pack whose updates succeeded in batch
            // mode, so a failed final commit can be reported per pack.
            List<PackDetailFlattenEditDTO> passList = new List<PackDetailFlattenEditDTO>();
            foreach (var detail in packList)
            {
                //更新操作
                var updatePack = packService.Get(detail.PACK_ID);
                // These audit values are set on the pack object returned by packService.Get for
                // the current PACK_ID.
                updatePack.UPDATED_DATE = DateTime.Now;
                updatePack.UPDATED_BY = user.UserID;
                #region 分析实体列表 1 ~ 10层 明细
                // The lookup cannot fail because packList was queried with keys taken from
                // packDetailDic.
                var pack = packDetailDic[detail.PACK_ID];
                var edits = new List<PackDetailEdit1DTO>();
                // Levels 1 to 10 are read from columns sharing a numeric suffix; a null result
                // means that level carried no data in the row and is skipped.
                for (int i = 1; i <= 10; i++)
                {
                    mapper.Suffix = i.ToString();
                    var edit = mapper.Map(pack); //根据后缀 序号 获取带数据的层级
                    if (edit != null)
                    {
                        //添加PackID
                        edit.PACK_ID = pack.PACK_ID;
                        // The level number is the suffix string, for example "3". Volume is 0 if
                        // any of length, width or height is null or zero, otherwise their product,
                        // so 2, 3 and 4 give 24 while 2, 0 and 4 give 0.
                        edit.PACK_LEVEL = mapper.Suffix;
                        //计算体积 VOLUME
                        edit.VOLUME = (edit.LENGTH.GetValueOrDefault() == 0 || edit.WIDTH.GetValueOrDefault() == 0 || edit.HEIGHT.GetValueOrDefault() == 0) ? 0m : edit.LENGTH * edit.WIDTH * edit.HEIGHT;

                        edits.Add(edit);
                    }
                }
                #endregion

                #region 更新包装明细
                // A pack whose row carries no level data is left untouched and gets no result
                // entry, neither success nor failure.
                if (edits.Count > 0)
                {
                    //初始化包装
                    packService.Init(pack.PACK_ID);
                    // Every level is checked before any entity is changed, so a pack with one
                    // missing level has none of its levels updated; the exception is caught below
                    // and becomes that pack's error result.
                    try
                    {
                        var missingLevel = edits.FirstOrDefault(e => packService.GetPackDetail(e.PACK_LEVEL) == null);
                        if (missingLevel != null)
                        {
                            throw new BusinessException(string.Format(C.R("包装明细层级[{0}]不存在"), missingLevel.PACK_LEVEL));
                        }
                        foreach (var packDetail in edits)
                        {
                            var model = packService.GetPackDetail(packDetail.PACK_LEVEL);
                            if (model == null)
                            {
                                throw new BusinessException(string.Format(C.R("包装明细层级[{0}]不存在"), packDetail.PACK_LEVEL));
                            }

                            //属性复制
                            SCM.WMS7.DTO.AutoMapper.NonMap(model, packDetail, false, true);
                            // After the DTO values are copied onto the tracked entity, the entity
                            // is filled by AutoFillModelData and then marked as updated in the
                            // shared repository.
                            AutoFillModelData(model);
                            crudrepository.Update(model);
                        }

                        // In batch mode nothing is committed here, so the updates of every good
                        // pack wait in the unit of work for the single commit after the loop.
                        if (isBatch)
                        {
                            //等数据全部Update后，批量导入
                            passList.Add(pack);
                        }
                        else
                        {
                            //写入时验证 主数据是否存在
                            unitofwork.Commit(true);
                            isOK = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failing pack is reported with its first import row and the exception
                        // message; the loop continues with the next pack.
                        result.Add(new SyncResult
                        {
                            IS_OK = "N",
                            DATA = pack,
                            ERROR_MSG = ex.Message
                        });
                    }
                }
                #endregion
            }

            // This block runs only in batch mode, and only when at least one pack passed its
            // checks.
            if (passList.Count > 0)
            {
                try
                {
                    if (batchList.Count > 0)
                    {
                        crudrepository.BatchInsert<pack_detail>(batchList.ToArray());
                    }
                    // One commit covers all packs collected in passList; if it throws, every one
                    // of those packs is reported as failed with the same message.
                    unitofwork.Commit(true);
                    isOK = true;
                }
                catch (Exception ex)
                {
                    foreach (var pass in passList)
                    {
                        result.Add(new SyncResult
                        {
                            IS_OK = "N",
                            DATA = pass,
                            ERROR_MSG = ex.Message
                        });
                    }
                }
            }

            // Fewer packs found than requested means some PACK_IDs do not exist, for example 5
            // distinct IDs with 3 found gives 2 error rows.
            if (packList.Count < allpackids.Count)
            {
                // Each missing pack is reported once, using the first row kept for it and the
                // shared localised message from C.R.
                var notInlist = packDetailDic.Keys.Except(packids).ToList();
                var errorMsg = C.R("BaseInfoService_000055");
                foreach (var key in notInlist)
                {
                    result.Add(new SyncResult
                    {
                        IS_OK = "N",
                        DATA = packDetailDic[key],
                        ERROR_MSG = errorMsg
                    });
                }
            }
            // The pack_detail cache is cleared only when at least one commit succeeded, so a run
            // where every pack failed leaves the cache as it was.
            if (isOK)
                SCM.WMS7.Service.Common.CacheMethod.ClearCache<pack_detail>();
            // Only failures are returned; packs that were committed add no entry, so an empty list
            // means every processed pack succeeded.
            return result;
        }

        #endregion

        #region 高级导入
        /// <summary>
        /// 高级多线程导入
        /// </summary>
        /// <param name="operation">操作型</param>
        /// <param name="objectList">对象集合</param>
        /// <returns>执行结果</returns>
        public List<object> ThreadImport(string id, string operation, List<object> objectList)
        {
            List<object> resultData = new List<object>();
            string objectType = string.Empty;
            // The part before the first "|" is the object type name; the full operation string is
            // still passed on unchanged to ThreadImportExecute.
            if (operation.Contains("|"))
            {
                objectType = operation.Split('|')[0];
            }
            else
            {
                objectType = operation;
            }
            // SetImportData may replace the list, so every count below is taken from the returned
            // list.
            objectList = SetImportData(objectType, objectList);

            // Thread count and batch size start from the warehouse setting and 500, and the type
            // checks below override them in order, so a later check wins over an earlier one.
            int threadCount = CacheMethod.GetWhThreadCount();
            int batchCount = 500;

            if (objectType == "ReceiptEditDTO")
            {
                threadCount = 5;
            }

            // Electronic book imports run on one thread in batches of 50000; lot attribute code
            // imports run on one thread with the whole list as a single batch.
            if (objectType == "ElectronicBookEditDTO")
            {
                threadCount = 1;
                batchCount = 50000;
            }
            else if (objectType == "LotAttributeCodeEditDTO")
            {
                threadCount =1;
                batchCount = objectList.Count();
            }


            // These types use one thread with the whole list as one batch, so an empty list gives
            // batch size 0 and a one-item list gives 1, and both then take the chunking path
            // below.
            if (objectType.IsIn("SerialInterceptEditDTO", "SkuReplenishmentEditDTO", "PackDetailFlattenEditDTO", "ImportMaintenanceTrackingDTO", "ImportShippingSerialDTO","BomImportQueryDTO"))
            {
                threadCount = 1;
                batchCount = objectList.Count();
            }

            // Any type name containing DETAIL in any case, including PackDetailFlattenEditDTO from
            // the list above, ends with one thread and batch size 0, which always selects the
            // chunking path with a single chunk.
            if (objectType.ToUpper().Contains("DETAIL"))
            {
                threadCount = 1;
                batchCount = 0;
            }

            // A warehouse setting of 0 is replaced by a recalculated value from GetWhThreadCount
            // with caclThread set.
            if (threadCount == 0)
            {
                threadCount = CacheMethod.GetWhThreadCount(caclThread: true);
            }
            // The chunking path runs for several threads, or for a batch size of 0 or 1; otherwise
            // the list is processed in sequential batches on the calling thread.
            if (threadCount > 1 || batchCount <= 1)
            {
                // Chunk size comes from integer division; with 10 objects and 3 threads it is 3,
                // and because a new chunk starts only once the current one holds more than that,
                // the chunks hold 4, 4 and 2 objects.
                var multiCount = objectList.Count / (threadCount == 0 ? 1 : threadCount);
                int i = -1;
                Dictionary<int, List<object>> multiResult = new Dictionary<int, List<object>>();
                for (int j = 0; j < objectList.Count; j++)
                {

                    // Key -1 is never added, so the first object always opens chunk 0.
                    if (!multiResult.ContainsKey(i) || multiResult[i].Count > multiCount)
                    {
                        i++;
                        List<object> tempList = new List<object>();
                        tempList.Add(objectList[j]);
                        multiResult.Add(i, tempList);
                    }
                    else
                    {
                        multiResult[i].Add(objectList[j]);
                    }
                }
                // Each chunk is handed to ThreadImportExecute with the current user and session
                // id, read inside the delegate, and the result lists of all chunks are flattened
                // into one list.
                resultData = MultiTaskFactory.GetResult(multiResult, (item, index) =>
                {
                    return ThreadImportExecute(id, operation, item.Value, UserContext.GetLoginUser(), UserContext.GetUserSessionID());
                }).ToList();
            }
            else if (objectList.Count > 0)
            {
                // The batch index k advances after each Skip, so batches are taken in order: with
                // 1200 objects and size 500 they hold 500, 500 and 200.
                int k = 0;
                List<object> itemList;
                do
                {
                    // The loop stops at the first batch shorter than batchCount; when the count is
                    // an exact multiple, one more empty batch is read and skipped.
                    itemList = objectList.Skip(batchCount * k++).Take(batchCount).ToList();
                    if (itemList.Count > 0)
                    {
                        // "|BATCH" is appended to the operation only on this path, so
                        // ThreadImportExecute can tell a sequential batch from a chunk run on a
                        // worker task.
                        var result1 = ThreadImportExecute(id, string.Format("{0}|{1}", operation, "BATCH"), itemList, UserContext.GetLoginUser(), UserContext.GetUserSessionID());
                        resultData.AddRange(result1);
                    }
                } while (itemList.Count >= batchCount);
            }
            // Results of all chunks or batches are gathered in this single list.
            return resultData;
        }
        #endregion

        #region 公共查询数据

        /// <summary>
        /// 公共查询数据
        /// TSource:查询源数据类型，TDestination:查询返回的数据类型（Dto）
        /// </summary>
        /// <param name="searchParameters">查询参数</param>
        /// <param name="crudRepository">数据仓储</param>
        /// <returns>查询结果</returns>
        private List<TDestination> CommonQueryObjectData<TSource, TDestination>(SearchParameters searchParameters, CrudRepository<TSource> crudRepository) where TSource : class, new()
        {
            // One page is read according to searchParameters and mapped element by element with
            // the shared WmsAutoMapper configuration.
            var source = crudRepository.GetByPage(searchParameters).ToList();
            var result = WmsAutoMapper.Mapper.Map<List<TSource>, List<TDestination>>(source);
            return result;
        }

        #endregion 公共查询数据


        #region 业务（导入）配置保存接口
        /// <summary>
        /// 导入配置接口
        /// </summary>
        /// <param name="importDTO">导入配置</param>
        public void SaveImport(DTO.Edit.ImportEditDTO importDTO)
        {
            // A null DTO is ignored: nothing is written, committed or cleared.
            if (importDTO != null)
            {
                // The import row is looked up by IMPORT_SETTING_ID; when it exists the DTO is
                // mapped onto the tracked entity, otherwise a new row is inserted.
                var importCRUD = _importCrud.GetByID(importDTO.IMPORT_SETTING_ID);
                if (importCRUD != null)
                {
                    WmsAutoMapper.Mapper.Map(importDTO, importCRUD);
                    AutoFillModelData(importCRUD);

                    CommonMethod.ConvertNULL(importCRUD, true);
                }
                else
                {
                    var model = WmsAutoMapper.Mapper.Map<ImportEditDTO, import>(importDTO);
                    AutoFillModelData(model);

                    CommonMethod.ConvertNULL(model, true);

                    _importCrud.Insert(model);
                }

                //更新对应的导入配置
                var importSettingCRUD = _importSettingCrud.GetByQuery(q => q.IMPORT_SETTING_ID == importDTO.IMPORT_SETTING_ID).ToList();
                // Every import_setting row with this IMPORT_SETTING_ID receives the new
                // IMPORT_MAX_COUNT, whatever its template; these tracked rows are saved by the
                // commit below.
                if (importSettingCRUD != null && importSettingCRUD.Count > 0)
                {
                    foreach (var item in importSettingCRUD)
                    {
                        item.IMPORT_MAX_COUNT = importDTO.IMPORT_MAX_COUNT;

                        AutoFillModelData(item);

                        CommonMethod.ConvertNULL(item, true);
                    }
                }


                // One commit saves the import row and all setting rows together; the two setting
                // caches are cleared only after it returns.
                _unitofWork.Commit(true);
                CacheMethod.ClearCache<import_setting>();
                CacheMethod.ClearCache<import_setting_detail>();
            }
        }
        #endregion

        #region 业务（导入）配置保存接口

        /// <summary>
        /// 导入配置接口
        /// </summary>
        /// <param name="settingDTO">导入设置</param>
        /// <param name="settingDetailList">导入设置明细</param>
        public void SaveImportSetting(DTO.Edit.ImportSettingEditDTO settingDTO, List<DTO.Edit.ImportSettingDetailEditDTO> settingDetailList)
        {
            // A null setting DTO is ignored, so the detail list is not touched either.
            if (settingDTO != null)
            {
                // The setting is found by the pair of IMPORT_SETTING_ID and IMPORT_TEMPLATE_ID.
                var settingCRUD = _importSettingCrud.GetByID(settingDTO.IMPORT_SETTING_ID, settingDTO.IMPORT_TEMPLATE_ID);
                if (settingCRUD != null)
                {
                    // IMPORT_TYPE is copied from the stored row into the DTO before mapping, so an
                    // update never changes the stored import type.
                    settingDTO.IMPORT_TYPE = settingCRUD.IMPORT_TYPE;
                    WmsAutoMapper.Mapper.Map(settingDTO, settingCRUD);
                    AutoFillModelData(settingCRUD);

                    CommonMethod.ConvertNULL(settingCRUD, true);
                }
                else
                {
                    var model = WmsAutoMapper.Mapper.Map<ImportSettingEditDTO, import_setting>(settingDTO);
                    AutoFillModelData(model);
                    CommonMethod.ConvertNULL(model, true);

                    _importSettingCrud.Insert(model);
                }

                //先做删除处理
                _importSettingDetailCrud.Delete(d => d.IMPORT_SETTING_ID == settingDTO.IMPORT_SETTING_ID && d.IMPORT_TEMPLATE_ID == settingDTO.IMPORT_TEMPLATE_ID);
                // The old detail rows of this setting and template were just deleted, so the list
                // given here fully replaces them; a null or empty list leaves the setting with no
                // detail rows.
                if (settingDetailList != null && settingDetailList.Count > 0)
                {
                    foreach (var detail in settingDetailList)
                    {
                        var tempObj = WmsAutoMapper.Mapper.Map<ImportSettingDetailEditDTO, import_setting_detail>(detail);
                        // WH_ID and IMPORT_TEMPLATE_ID are taken from the header DTO; other
                        // fields, including IMPORT_SETTING_ID, come from the mapped detail.
                        tempObj.WH_ID = settingDTO.WH_ID;
                        tempObj.IMPORT_TEMPLATE_ID = settingDTO.IMPORT_TEMPLATE_ID;
                        AutoFillModelData(tempObj);
                        CommonMethod.ConvertNULL(tempObj, true);

                        _importSettingDetailCrud.Insert(tempObj);
                    }
                }

                // Header changes, the detail deletion and the inserts are saved in one commit.
                _unitofWork.Commit(true);
            }
        }
        #endregion

        #region 业务（导入）设置-删除接口
        /// <summary>
        /// 删除配置
        /// </summary>
        /// <param name="keyValues">主键集合</param>
        public void DeleteImportSetting(List<object[]> keyValues)
        {
            // Each entry is a full key value array for import_setting; keys with no matching row
            // are skipped.
            foreach (var param in keyValues)
            {
                var importSetting = _importSettingCrud.GetByID(param);
                if (importSetting != null)
                {
                    // The key values are copied into locals so the delete predicate uses plain
                    // values rather than the entity that is deleted next.
                    var IMPORT_SETTING_ID = importSetting.IMPORT_SETTING_ID;
                    var IMPORT_TEMPLATE_ID = importSetting.IMPORT_TEMPLATE_ID;
                    _importSettingDetailCrud.Delete(d => d.IMPORT_SETTING_ID == IMPORT_SETTING_ID && d.IMPORT_TEMPLATE_ID == IMPORT_TEMPLATE_ID);
                    _importSettingCrud.Delete(importSetting);
                }
            }
            // All deletions are committed once after the loop; an empty key list still calls
            // Commit.
            _unitofWork.Commit(true);
        }
        #endregion

        #region 获取推送委托
        /// <summary>
        /// Returns the single-object sync method for a full DTO type name, or null for any name not
        /// listed.
        /// </summary>
        public SyncDelegate GetDelegate(string type,string SyncStatus="")
        {
            switch (type)
            {
                //SKU
                case "SCM.WMS7.DTO.Edit.SkuEditDTO":
                    // Only the exact text "DELETE" selects the delete method; the default empty
                    // status and any other value select the add or update method.
                    if(SyncStatus == "DELETE")
                        return new SyncDelegate(SyncDeleteSku);
                    else
                        return new SyncDelegate(SyncSku);

                //货主
                case "SCM.WMS7.DTO.Edit.OwnerEditDTO":
                    if (SyncStatus == "DELETE")
                        return new SyncDelegate(SyncDeleteOwner);
                    else
                        return new SyncDelegate(SyncOwner);

                //客户
                case "SCM.WMS7.DTO.Edit.CustomerEditDTO":
                    if (SyncStatus == "DELETE")
                        return new SyncDelegate(SyncDeleteCustomer);
                    else
                        return new SyncDelegate(SyncCustomer);

                //Pack
                case "SCM.WMS7.DTO.Edit.PackEditDTO":
                    if (SyncStatus == "DELETE")
                        return new SyncDelegate(SyncDeletePack);
                    else
                        return new SyncDelegate(SyncPack);

                //供应商
                case "SCM.WMS7.DTO.Edit.VendorEditDTO":
                    if (SyncStatus == "DELETE")
                        return new SyncDelegate(SyncDeleteVendor);
                    else
                        return new SyncDelegate(SyncVendor);

                //承运商
                case "SCM.WMS7.DTO.Edit.CarrierEditDTO":
                    if (SyncStatus == "DELETE")
                        return new SyncDelegate(SyncDeleteCarrier);
                    else
                        return new SyncDelegate(SyncCarrier);

                case "SCM.WMS7.DTO.Edit.LotTemplateEditDTO":
                    if (SyncStatus == "DELETE")
                        return new SyncDelegate(SyncDeleteLotTemplate);
                    else
                        return new SyncDelegate(SyncLotTemplate);
                // Lot attribute codes have one sync method only, so the status is not checked.
                case "SCM.WMS7.DTO.Edit.LotAttributeCodeEditDTO":
                    return new SyncDelegate(SyncLotAttrCode);
                case "SCM.WMS7.DTO.Edit.UomEditDTO":
                    if (SyncStatus == "DELETE")
                        return new SyncDelegate(SyncDeleteUom);
                    else
                        return new SyncDelegate(SyncUom);
                case "SCM.WMS7.DTO.Edit.CartonEditDTO":
                    if (SyncStatus == "DELETE")
                        return new SyncDelegate(SyncDeleteCartonGroup);
                    else
                        return new SyncDelegate(SyncCartonGroup);

                case "SCM.WMS7.DTO.Edit.BomEditDTO":
                    if (SyncStatus == "DELETE")
                        return new SyncDelegate(SyncDeleteBom);
                    else
                        return new SyncDelegate(SyncBom);

                case "SCM.WMS7.DTO.Edit.SkuClassEditDTO":
                    if (SyncStatus == "DELETE")
                        return new SyncDelegate(SyncDeleteSkuClass);
                    else
                        return new SyncDelegate(SyncSkuClass);

                case "SCM.WMS7.DTO.Edit.SkuQcSettingEditDTO":
                    if (SyncStatus == "DELETE")
                        return new SyncDelegate(SyncDeleteSkuQcSetting);
                    else
                        return new SyncDelegate(SyncSkuQcSetting);
                default:
                    return null;
            }
        }
        #endregion

        #region 获取批量推送委托
        /// <summary>
        /// Batch delegates exist only for the five DTO types below; SyncStatus is not read, and any
        /// other type gets null.
        /// </summary>
        public BatchSyncDelegate GetBatchSynDelegate(string type, string SyncStatus = "")
        {
            switch (type)
            {
                //SKU
                case "SCM.WMS7.DTO.Edit.SkuEditDTO":
                    // The batch delegate binds to the SyncSku overload whose signature matches
                    // BatchSyncDelegate; the other cases follow the same pattern.
                    return new BatchSyncDelegate(SyncSku);
                //客户
                case "SCM.WMS7.DTO.Edit.CustomerEditDTO":
                    return new BatchSyncDelegate(SyncCustomer);

                //Pack
                case "SCM.WMS7.DTO.Edit.PackEditDTO":
                    return new BatchSyncDelegate(SyncPack);

                //供应商
                case "SCM.WMS7.DTO.Edit.VendorEditDTO":
                    return new BatchSyncDelegate(SyncVendor);

                case "SCM.WMS7.DTO.Edit.SkuClassEditDTO":
                    return new BatchSyncDelegate(SyncSkuClass);

                default:
                    return null;
            }
        }

        #endregion
    }

}
