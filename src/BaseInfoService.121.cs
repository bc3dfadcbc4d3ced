/*
 * Syncs and imports warehouse base data. Product classes (sku_class) arrive as edit DTOs and are
 * either inserted or updated, then saved item by item or in one transaction. Class deletions are
 * refused while any sku still points at the class. Sync calls set the caller as the logical login
 * user and resolve repositories from a child container built from the warehouse config. Each sync
 * returns one SyncResult per item, flagged IS_OK "Y" or "N". The BOM entry points serialize their
 * results to JSON. The import savers for production lines, production statistics, putaway
 * locations and customers validate rows one at a time, commit per row, and return failures as
 * [model, message] pairs so one bad row does not stop the rest.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SCM.WMS7.DTO.Adjustment;
namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 同步产品分类(共用方法)
        /// <summary>
        /// The one-by-one form of SyncSkuClass (isBatch false), the SyncDelegate of sku classes.
        /// </summary>
        private List<SyncResult> SyncSkuClass(List<object> objList, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Passing isBatch false means every item is committed on its own, so one item can fail
            // while the others succeed.
            return SyncSkuClass(objList, WhConfigDto, loginUser, userssid, false);
        }

        /// <summary>
        /// 产品分类信息同步
        /// </summary>
        /// <param name="objList"></param>
        /// <param name="isBatch">是否批量保存</param>
        /// <returns></returns>
        private List<SyncResult> SyncSkuClass(List<object> objList, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid, bool isBatch)
        {
            // The passed user and session become the logical login user before any model is filled
            // or saved, because this method does not read them from the current request.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<SyncResult> ResList = new List<SyncResult>();
            // WhConfigDto is passed by ref, so the container call may replace it. Every later
            // WH_GID read uses whatever value it leaves behind.
            using (var scope = UnityTool.GetCreateChildContainer(ref WhConfigDto))
            {
                var skuClassCrud = scope.Resolve<CrudRepository<sku_class>>();
                var unitOfWork = scope.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
                // A null or empty list returns an empty ResList and skips the cache clear at the
                // end.
                if (objList != null && objList.Count > 0)
                {
                    List<sku_class> modelList = new List<sku_class>();
                    List<SkuClassEditDTO> editDtos = new List<SkuClassEditDTO>();
                    // Each item is cast with `as`, so any object that is not a SkuClassEditDTO is
                    // added to editDtos as null.
                    objList.ForEach(n =>
                    {
                        var model = n as SkuClassEditDTO;
                        editDtos.Add(model);
                    });
                    // One query loads every existing class for the distinct ids, and the loop then
                    // matches in memory instead of querying once per item. For example, ids A, A,
                    // B query for {A, B}.
                    var classIds = editDtos.Select(n => n.SKU_CLASS_ID).Distinct().ToArray();
                    var skuClassList = skuClassCrud.GetByQuery(n => classIds.Contains(n.SKU_CLASS_ID), true);
                    foreach (var item in editDtos)
                    {
                        // If an id has no stored row, every occurrence of that id in editDtos is
                        // mapped to its own new sku_class.
                        var model = skuClassList.FirstOrDefault(n => n.SKU_CLASS_ID == item.SKU_CLASS_ID);
                        if (model == null)
                        {
                            // A new class is mapped whole from the DTO, forced onto the config's
                            // warehouse and queued in modelList for a bulk insert.
                            var skuClassModel = WmsAutoMapper.Mapper.Map<SkuClassEditDTO, sku_class>(item);
                            AutoFillModelData(skuClassModel);
                            CommonMethod.ConvertNULL(skuClassModel);
                            skuClassModel.WH_ID = WhConfigDto.WH_GID;
                            modelList.Add(skuClassModel);
                        }
                        else
                        {
                            // An existing class is updated only in the fields the warehouse field
                            // setting allows for "sku_class"/"SYNC". DOMAIN_NAME is saved before
                            // the mapping and restored after, so a sync never changes it.
                            var domainName = model.DOMAIN_NAME;
                            new CommonMethod().MapDataByWhFieldSetting<SkuClassEditDTO, sku_class>(item, model, "sku_class", "SYNC");
                            AutoFillModelData(model);
                            model.WH_ID = WhConfigDto.WH_GID;
                            model.DOMAIN_NAME = domainName;
                            CommonMethod.ConvertNULL(model);
                        }
                        // In one-by-one mode each item gets its own insert, commit and SyncResult,
                        // and any exception is caught and reported for that item only.
                        if (!isBatch)
                        {
                            try
                            {
                                if (modelList.Any())
                                {
                                    // Because modelList is cleared after every successful insert,
                                    // it holds at most the current item's new model at this point.
                                    skuClassCrud.BatchInsert(modelList.ToArray());
                                    modelList.Clear();
                                }
                                // The commit also saves the changes made to tracked existing
                                // classes in the update branch.
                                unitOfWork.Commit();
                                ResList.Add(new SyncResult
                                {
                                    WH_ID = WhConfigDto.WH_GID,
                                    DATA_ID = item.SKU_CLASS_ID,
                                    IS_OK = "Y",
                                    ERROR_MSG = ""
                                });
                            }
                            catch (Exception bex)
                            {
                                ResList.Add(new SyncResult
                                {
                                    WH_ID = WhConfigDto.WH_GID,
                                    DATA_ID = item.SKU_CLASS_ID,
                                    IS_OK = "N",
                                    ERROR_MSG = bex.Message
                                });
                            }
                        }
                    }
                    // In batch mode all inserts and updates go into one ReadCommitted transaction,
                    // and every item gets the same outcome.
                    if (isBatch && editDtos.Any())
                    {
                        using (var trans = unitOfWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                        {
                            try
                            {
                                if (modelList.Any())
                                {
                                    skuClassCrud.BatchInsert(modelList.ToArray());
                                } 
                                // The unit of work writes its changes inside the open transaction,
                                // and trans.Commit then makes them final. If the first commit
                                // throws, the second is never reached.
                                unitOfWork.Commit();
                                trans.Commit();
                                editDtos.ForEach(n =>
                                {
                                    ResList.Add(new SyncResult
                                    {
                                        WH_ID = WhConfigDto.WH_GID,
                                        DATA_ID = n.SKU_CLASS_ID,
                                        IS_OK = "Y",
                                        ERROR_MSG = ""
                                    });
                                });
                            }
                            catch (Exception iex)
                            {
                                // On failure the unit of work is reset before the rollback. Every
                                // DTO is reported as "N" with the same exception message, and only
                                // the stack trace is logged.
                                unitOfWork.Reset();
                                trans.Rollback();
                                editDtos.ForEach(n =>
                                {
                                    ResList.Add(new SyncResult
                                    {
                                        WH_ID = WhConfigDto.WH_GID,
                                        DATA_ID = n.SKU_CLASS_ID,
                                        IS_OK = "N",
                                        ERROR_MSG = iex.Message
                                    });
                                });
                                LogEx.LogError("SyncSkuClass保存失败:" + iex.StackTrace);
                            }
                        }
                    }
                    // The warehouse's sku_class cache is cleared after either mode, even when
                    // every item failed.
                    CacheMethod.ClearCache<sku_class>(false, WhConfigDto);
                }
            }
            return ResList;
        }

        #endregion

        #region 删除产品分类信息
        /// <summary>
        /// 同步删除产品分类信息
        /// </summary>
        /// <param name="objList"></param>
        /// <returns></returns>
        private List<SyncResult> SyncDeleteSkuClass(List<object> objList, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Same login-user setup as in SyncSkuClass, done before the input is checked.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<SyncResult> ResList = new List<SyncResult>();
            // The container is only created when there is input. An empty list gives an empty
            // result.
            if (objList != null && objList.Count > 0)
            {
                using (var scope = UnityTool.GetCreateChildContainer(ref WhConfigDto))
                {
                    var skuClassCrud = scope.Resolve<CrudRepository<sku_class>>();
                    var skuCrud = scope.Resolve<CrudRepository<sku>>();
                    var unitOfWork = scope.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
                    foreach (var item in objList)
                    {
                        // Each item is a string[] whose first element is the class id. DATA_ID
                        // joins all elements with commas, so ["C01","X"] gives "C01,X".
                        var arr = item as string[];
                        try
                        {
                            string skuclassid = arr.FirstOrDefault();
                            // A class that any sku still references is not deleted. That item is
                            // reported as "N" with the id in front of the resource message, and
                            // the loop moves on.
                            var checkSku = skuCrud.GetByQuery(q => q.SKU_CLASS_ID == skuclassid, true).FirstOrDefault();
                            if (checkSku != null)
                            {
                                ResList.Add(new SyncResult
                                {
                                    WH_ID = WhConfigDto.WH_GID,
                                    DATA_ID = string.Join(",", arr),
                                    IS_OK = "N",
                                    ERROR_MSG = skuclassid + C.R(",BaseInfoService_000003!")
                                });
                                continue;
                            }
                            // The row is deleted by a SQL command on SKU_CLASS keyed by
                            // SKU_CLASS_ID, then committed, so each deletion stands on its own.
                            CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "SKU_CLASS", "SKU_CLASS_ID", arr.FirstOrDefault());
                            unitOfWork.Commit();
                            ResList.Add(new SyncResult
                            {
                                WH_ID = WhConfigDto.WH_GID,
                                DATA_ID = string.Join(",", arr),
                                IS_OK = "Y",
                                ERROR_MSG = ""
                            });
                        }
                        catch (Exception e)
                        {
                            ResList.Add(new SyncResult
                            {
                                WH_ID = WhConfigDto.WH_GID,
                                DATA_ID = string.Join(",", arr),
                                IS_OK = "N",
                                ERROR_MSG = e.Message
                            });
                        }
                    }
                }
            }
            return ResList;
        }

        #endregion


        /// <summary>
        /// Takes the current session's user and session id, calls the four-argument SyncBom with
        /// them and returns its result as JSON.
        /// </summary>
        public string SyncBom(List<object> list, WHConfigQueryDTO whConfigDto) 
        {
            return JsonConvert.JsonSerializer(SyncBom(list, whConfigDto, UserSession.UserContext.GetLoginUser(), UserSession.UserContext.GetUserSessionID()));
        }
        
        /// <summary>
        /// Same pattern as SyncBom: the session user is passed to the four-argument overload and
        /// the result is serialized.
        /// </summary>
        public string SyncBomInfo(List<object> list, WHConfigQueryDTO whConfigDto) 
        {
            return JsonConvert.JsonSerializer(SyncBomInfo(list, whConfigDto, UserSession.UserContext.GetLoginUser(), UserSession.UserContext.GetUserSessionID()));
        }
        
        /// <summary>
        /// Each inner list becomes one string[] item in the object list handed to SyncDeleteBom,
        /// and the results come back as JSON.
        /// </summary>
        public string DeleteBom(List<List<string>> v, WHConfigQueryDTO whConfigDto)
        {
            List<object> list = new List<object>();
            foreach (List<string> s in v)
            {
                list.Add(s.ToArray());
            }
            return JsonConvert.JsonSerializer(SyncDeleteBom(list, whConfigDto, UserSession.UserContext.GetLoginUser(), UserSession.UserContext.GetUserSessionID()));
        }

        /// <summary>
        /// 保存拉线信息
        /// </summary>
        /// <param name="objectList"></param>
        /// <returns></returns>
        public List<object> SaveProductLine(List<object> objectList)
        {
            // Repositories come from the root container, not a warehouse child scope as in the
            // sync methods.
            var workContext = UnityTool.GetUnityContainer();
            var productionLineCrud = workContext.Resolve<CrudRepository<production_line>>();
            var unitOfWork = workContext.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            List<object> errorList = new List<object>();
            for (int i = 0; i < objectList.Count; i++)
            {
                // model is set before the try block so the catch can report the row that failed.
                var model = (objectList[i] as ProductionLineEditDTO).ToConvertValue();
                try
                {
                    // A null PERWEEK_WORK_DAYS counts as 0. Valid values run from 0 to 7
                    // inclusive, so 8 or -1 is rejected with a row error.
                    if (model.PERWEEK_WORK_DAYS == null)
                    {
                        model.PERWEEK_WORK_DAYS = 0;
                    }
                    if (model.PERWEEK_WORK_DAYS.Value < 0 || model.PERWEEK_WORK_DAYS.Value > 7)
                    {
                        errorList.Add(new List<object> { model, C.R("BaseInfoService_000088") });
                        continue;
                    } 
                    // Both the production and completion locations must exist as active rows in
                    // the location table, looked up through the class field _locationCrud.
                    if (_locationCrud.GetByQuery(l => l.LOC == model.PRODUCTION_LOC && l.IS_ACTIVE == "Y", true).FirstOrDefault() == null)
                    {
                        errorList.Add(new List<object> { model, C.R("BaseInfoService_000089") });
                        continue;
                    }
                    if (_locationCrud.GetByQuery(l => l.LOC == model.COMPLETE_LOC && l.IS_ACTIVE == "Y", true).FirstOrDefault() == null)
                    {
                        errorList.Add(new List<object> { model, C.R("BaseInfoService_000090") });
                        continue;
                    }
                    // A null time or quantity counts as 0. Only negative values are rejected.
                    if ((model.PREPRODUCTION_TIME ?? 0) < 0)
                    {
                        errorList.Add(new List<object> { model, C.R("PREPRODUCTION_TIME")+ C.R("BaseInfoService_000091") });
                        continue;
                    }
                    if ((model.PREPRODUCTION_QTY ?? 0) < 0)
                    {
                        errorList.Add(new List<object> { model, C.R("PREPRODUCTION_QTY") + C.R("BaseInfoService_000091") });
                        continue;
                    }
                    // An existing line with the same id is deleted and a fresh row is mapped from
                    // the DTO, so the line is rebuilt rather than patched. Both steps are saved by
                    // the one commit below.
                    var pmodel = productionLineCrud.GetByID(model.PRODUCTION_LINE_ID);
                    if (pmodel != null)
                    {
                        productionLineCrud.Delete(p => p.PRODUCTION_LINE_ID == pmodel.PRODUCTION_LINE_ID);
                    }
                    var productionLine = WmsAutoMapper.Mapper.Map<ProductionLineEditDTO, production_line>(model, new production_line());
                    AutoFillModelData(productionLine);
                    CommonMethod.ConvertNULL(productionLine);
                    productionLineCrud.Insert(productionLine);
                    // Each row commits separately. A failure goes to the catch and leaves the
                    // earlier rows saved.
                    unitOfWork.Commit();
                }
                catch (Exception ex)
                {
                    errorList.Add(new List<object> { model, ex.Message });
                }
            }
            return errorList;
        }

        /// <summary>
        /// 保存生产统计
        /// </summary>
        /// <param name="objectList"></param>
        /// <returns></returns>
        public List<object> SaveProductionStatistical(List<object> objectList)
        {
            // Like SaveProductLine, this resolves from the root container, commits each row and
            // collects failures as [model, message].
            var workContext = UnityTool.GetUnityContainer();
            var productionStatisticalCrud = workContext.Resolve<CrudRepository<production_statistical>>();
            var productionStatisticalStatusCrud = workContext.Resolve<CrudRepository<production_statistical_status>>(); 
            var unitOfWork = workContext.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            var productionShiftCrud = workContext.Resolve<CrudRepository<production_shift>>();
            List<object> errorList = new List<object>();
            for (int i = 0; i < objectList.Count; i++)
            {
                var model = (objectList[i] as ProductionStatisticalEditDTO).ToConvertValue();
                try
                {
                    // The required fields are checked in this order, and only the first missing
                    // one is reported for the row.
                    if (string.IsNullOrEmpty(model.PRODUCTION_STATISTICAL_ID))
                    {
                        errorList.Add(new List<object> { model, C.R("PRODUCTION_STATISTICAL_ID") + C.R("BaseInfoService_000092") });
                        continue;
                    }
                    if (model.PRODUCTION_DATE == null)
                    {
                        errorList.Add(new List<object> { model, C.R("PRODUCTION_DATE") + C.R("BaseInfoService_000092") });
                        continue;
                    }
                    if (string.IsNullOrEmpty(model.PRODUCTION_PROCEDURE))
                    {
                        errorList.Add(new List<object> { model, C.R("PRODUCTION_PROCEDURE") + C.R("BaseInfoService_000092") });
                        continue;
                    }
                    if (string.IsNullOrEmpty(model.PRODUCTION_SHIFT_ID))
                    {
                        errorList.Add(new List<object> { model, C.R("PRODUCTION_SHIFT_ID") + C.R("BaseInfoService_000092") });
                        continue;
                    }
                    // The referenced shift must already exist. Its id is placed into the formatted
                    // message.
                    if (productionShiftCrud.GetByID(model.PRODUCTION_SHIFT_ID) == null)
                    {
                        errorList.Add(new List<object> { model, string.Format(C.R("BaseInfoService_000093"), model.PRODUCTION_SHIFT_ID)});
                        continue;
                    }
                    // Every saved record starts, or starts again, at status New.
                    model.STATUS = ProductionStatisticalProcessStatus.New; 
                    var prodStatModel = productionStatisticalCrud.GetByID(model.PRODUCTION_STATISTICAL_ID);
                    // A stored record can only be replaced while it is still New. Otherwise the
                    // BusinessException is caught below and reported as this row's error.
                    if (prodStatModel != null)
                    {
                        if (prodStatModel.STATUS != ProductionStatisticalProcessStatus.New)
                        {
                            throw new BusinessException(string.Format(C.R("BaseInfoService_000094"), model.PRODUCTION_STATISTICAL_ID));
                        }
                        productionStatisticalCrud.Delete(p => p.PRODUCTION_STATISTICAL_ID == prodStatModel.PRODUCTION_STATISTICAL_ID);
                    }
                    var productionStatistical = WmsAutoMapper.Mapper.Map<ProductionStatisticalEditDTO, production_statistical>(model, new production_statistical());
                    AutoFillModelData(productionStatistical);
                    CommonMethod.ConvertNULL(productionStatistical);
                    // The old status rows for this record are deleted and a full new set is
                    // generated before the record itself is inserted.
                    productionStatisticalStatusCrud.Delete(p => p.ORDER_ID == model.PRODUCTION_STATISTICAL_ID);
                    SaveProductionStatisticalStatus(productionStatistical.PRODUCTION_STATISTICAL_ID);
                    productionStatisticalCrud.Insert(productionStatistical);
                    unitOfWork.Commit();
                }
                catch (Exception ex)
                {
                    errorList.Add(new List<object> { model, ex.Message });
                }
            }
            return errorList;
        }

        /// <summary>
        /// 导入商品上架库位: each SkuPutawayEditDTO row is saved through ISkuService.SaveSkuPutawayLoc; a
        /// row that fails comes back as [row, message]
        /// </summary>
        public List<object> SaveSkuPutawayLoc(string operation, List<object> objectList)
        {
            // Each row's validation and storage is handled by ISkuService.SaveSkuPutawayLoc, and
            // this loop only collects the rows that throw.
            var skuService = UnityTool.GetUnityContainer().Resolve<ISkuService>();
            List<object> errorList = new List<object>();
            foreach (var item in objectList)
            {
                var model = (item as SkuPutawayEditDTO).ToConvertValue();
                try
                {
                    skuService.SaveSkuPutawayLoc(model);
                }
                catch (Exception ex)
                {
                    errorList.Add(new List<object> { model, ex.Message });
                }
            }
            return errorList;
        }

        /// <summary>
        /// Upserts customers by CUSTOMER_ID. With a non-empty operation only existing customers can
        /// be updated, under that operation's import setting. With an empty operation new customers
        /// are inserted and existing ones updated with a null setting.
        /// </summary>
        public List<object> SaveCustomer(string operation, List<object> objectList) 
        {
            var workContext = UnityTool.GetUnityContainer();
            var customerCrud = workContext.Resolve<CrudRepository<customer>>();
            var impSettingCrud = workContext.Resolve<CrudRepository<import_setting>>();
            var impSettingDetailCrud = workContext.Resolve<CrudRepository<import_setting_detail>>();
            var printCrud = workContext.Resolve<CrudRepository<sys_code_detail>>();
            var unitOfWork = workContext.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            // setting stays null when there is no operation name.
            var setting = string.IsNullOrEmpty(operation) ? null : CommonMethod.GetImportSetting(impSettingCrud, impSettingDetailCrud, operation);
            // The LpnPrintMethod sys codes are ordered by SEQ_NO. The first one becomes the
            // default print method for every new customer.
            var printLst = printCrud.GetByQuery(s => s.SYS_CODE_TYPE == "LpnPrintMethod", true).OrderBy(q => q.SEQ_NO).ToList();
            List<object> errorList = new List<object>();
            for (int i = 0; i < objectList.Count; i++)
            {
                var model = (objectList[i] as CustomerEditDTO).ToConvertValue();
                try
                {
                    var customer = customerCrud.GetByID(model.CUSTOMER_ID);
                    if (customer == null)
                    {
                        // During a named import, a customer id that does not exist is a row error
                        // and no insert happens.
                        if (!string.IsNullOrEmpty(operation))
                        {
                            errorList.Add(new List<object> { model, string.Format(C.R("BaseInfoService_000095"), model.CUSTOMER_ID) });
                            continue;
                        }
                        // Only reached with an empty operation, so setting is always null here.
                        CommonMethod.CheckUpdateData("INSERT", setting, null, null);
                        customer = new customer();
                        // Mapping onto an existing customer instance fills the new entity from the
                        // DTO in place.
                        WmsAutoMapper.Mapper.Map<CustomerEditDTO, customer>(model, customer);
                        if (printLst != null && printLst.Count > 0) 
                        {
                            customer.LPN_PRINT_METHOD = printLst.FirstOrDefault().SYS_CODE;
                        }
                        AutoFillModelData(customer);
                        CommonMethod.ConvertNULL(customer);
                        customerCrud.Insert(customer);
                    }
                    else
                    {
                        // The stored customer is mapped to a DTO and passed with the incoming one
                        // to CheckUpdateData, which returns the model used for the update. Its
                        // result is cast back with `as` and mapped onto the tracked entity.
                        model = CommonMethod.CheckUpdateData("UPDATE", setting, model, WmsAutoMapper.Mapper.Map<customer, CustomerEditDTO>(customer, new CustomerEditDTO())) as CustomerEditDTO;
                        WmsAutoMapper.Mapper.Map<CustomerEditDTO, customer>(model, customer);
                        AutoFillModelData(customer);
                        CommonMethod.ConvertNULL(customer);
                        customerCrud.Update(customer);
                    }
                    unitOfWork.Commit();
                }
                catch (Exception ex)
                {
                    errorList.Add(new List<object> { model, ex.Message });
                }
            }
            // The customer cache is cleared once after the loop, whatever rows failed.
            CacheMethod.ClearCache<customer>(true, null);
            return errorList;
        }

        /// <summary>
        /// 保存生产设计审核状态: one production_statistical_status row per ProductionStatisticalProcessStatus
        /// value, named by its "ProductionStatistical" sys code; the first step (sys code "10") is
        /// stamped with the current user and time (as FENLARIA's BaseInfoService does)
        /// </summary>
        public void SaveProductionStatisticalStatus(string productionStatisticalId)
        {
            var userInfo = UserSession.UserContext.GetLoginUser();
            // One timestamp is shared by every status row created in this call.
            var now = DateTime.Now;
            var sysCodeDetailRepository = unity.Resolve<CrudRepository<sys_code_detail>>();
            var statusRepository = unity.Resolve<CrudRepository<production_statistical_status>>();
            // One status row is built for each public static field of
            // ProductionStatisticalProcessStatus. The field's value text is the key used to look
            // up its sys code detail under type "ProductionStatistical". STATUS is parsed from
            // that SYS_CODE as an int.
            foreach (var field in typeof(ProductionStatisticalProcessStatus).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                var sysCodeDetail = sysCodeDetailRepository.GetByID("ProductionStatistical", field.GetValue(null).ToString());
                var model = new production_statistical_status()
                {
                    GUID = Guid.NewGuid().ToString("N"),
                    ORDER_ID = productionStatisticalId,
                    STATUS = int.Parse(sysCodeDetail.SYS_CODE),
                    STATUS_NAME = sysCodeDetail.SYS_CODE_DESCR_CH,
                    SEQ_NO = sysCodeDetail.SEQ_NO
                };
                // Only the row whose sys code is "10" gets EXECUTE_BY and EXECUTE_DATE. All other
                // rows are left without them.
                if (sysCodeDetail.SYS_CODE == "10")
                {
                    model.EXECUTE_BY = userInfo.UserID;
                    model.EXECUTE_DATE = now;
                }
                AutoFillModelData(model);
                // Rows are inserted through the status repository resolved from the class's unity
                // container, and no commit is made in this method.
                statusRepository.Insert(model);
            }
        }
    }
}
