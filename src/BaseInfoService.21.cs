/*
 * Part of the BaseInfoService class, holding several unrelated base-data operations.
 * SaveBomTranslate takes imported rows and fills in default flags. It checks each row against the
 * owner, SKU and assembled-SKU records, then creates or edits the BOM header through the resolved
 * BOM service and replaces the matching component detail, committing or resetting the shared unit
 * of work once per row. SaveMultiPlatform writes one multi-platform line and its carrier filter
 * rows inside one explicit database transaction. The other methods return UDF type names, readable
 * property types found by reflection, or the module list, or hand owner sync and scheduled job
 * work to other methods and services.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

using Quantum.Applications.ExImp.Core;
using Quantum.Applications.ExImp.Support;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.DbOrigin;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.SettingOptions;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.Contract.Common.Configration;
using SCM.Contract.Common.Jobs;
using SCM.Contract.Log.DTO.Query;
using SCM.Contract.Message.DTO.Edit;
using SCM.Contract.Message.DTO.Query;
using SCM.Contract.RoleManage.DTO;
using SCM.Contract.RoleManage.JobParam;
using SCM.Contract.TMS7.DTO.Other;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Enum.Sequence;
using SCM.WMS7.DTO.Jobs;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Log;
using SCM.WMS7.DTO.Sequence;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.Extensions;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Jobs;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.Tools;

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel.Channels;
using System.Web;

using WmsAutoMapper;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService,IInternalBaseInfoService
    {
        /// <summary>
        /// Returns one entry per rejected or failed row, each a two-item list of the row and its
        /// message; an empty result means no row was rejected. Rows are handled one at a time and
        /// each is committed or reset on its own, so rows saved earlier stay saved when a later row
        /// fails.
        /// </summary>
        public List<object> SaveBomTranslate(List<object> objectList)
        {
            var result = new List<object>();
            // Resolved once from the container and reused for every row's Create or Edit call.
            var _service = Quantum.Framework.WorkContextCoreResloveExtensions.Resolve<IBomService>(UnityTool.GetUnityContainer());
            var bomImportQueryDTO = new List<BomImportQueryDTO>();

            for (int i = 0; i < objectList.Count; i++)
            {
                var dto = (objectList[i] as BomImportQueryDTO).ToConvertValue<BomImportQueryDTO>();
                // Only rows that are non-null after conversion are kept; null ones are dropped
                // without an error entry.
                if (dto != null)
                {
                    // Empty flags get defaults: IS_ACTIVE becomes "Y", and IS_BOM_ONLY,
                    // IS_MAIN_CONPONENT and IS_INHERIT_LOT become "N".
                    if (string.IsNullOrEmpty(dto.IS_ACTIVE))
                        dto.IS_ACTIVE = "Y";
                    if (string.IsNullOrEmpty(dto.IS_BOM_ONLY))
                        dto.IS_BOM_ONLY = "N";
                    if (string.IsNullOrEmpty(dto.IS_MAIN_CONPONENT))
                        dto.IS_MAIN_CONPONENT = "N";
                    if (string.IsNullOrEmpty(dto.IS_INHERIT_LOT))
                        dto.IS_INHERIT_LOT = "N";

                    bomImportQueryDTO.Add(dto);
                }
            }
            // A row whose SAVE_MODE equals this text uses the assembly-code mode (isMaster); any
            // other value, including empty, uses the by-SKU mode.
            var saveModelMaster = "按组装件代码";
            foreach (var impData in bomImportQueryDTO)
            {
                // A BOM_ID equal to owner, component SKU and save mode joined together is cleared
                // and treated as absent; e.g. owner "O1", component "C1" and mode "M" with BOM_ID
                // "O1C1M" becomes empty. In assembly mode, an empty BOM_ID later gets a generated
                // number.
                if (impData.BOM_ID == impData.OWNER_ID + impData.COMPONENT_SKU_ID + impData.SAVE_MODE)
                    impData.BOM_ID = string.Empty;

                var isMaster = impData.SAVE_MODE == saveModelMaster ? true : false;

                //按物料保存时，货品代码必填；按组装件代码保存模式时，组件代码必填
                if (!isMaster && string.IsNullOrEmpty(impData.SKU_ID))
                {
                    result.Add(new List<object> { impData, "按物料保存时货品代码不能为空" });
                    continue;
                }
                else if (isMaster && string.IsNullOrEmpty(impData.ASSEMBLY_PART_NAME))
                {
                    result.Add(new List<object> { impData, "按组装件代码时组装件名称不能为空" });
                    continue;
                }

                //货主不存在
                var ownerobj = _ownerCrud.GetByID(impData.OWNER_ID);
                // The owner check runs in both modes; the SKU check below only rejects in by-SKU
                // mode, since assembly mode needs no parent SKU.
                if (ownerobj == null)
                {
                    result.Add(new List<object> { impData, $"货主:{impData.OWNER_ID} {C.R("NO_INFO")}" });
                    continue;
                }

                //验证组装件是否存在货品档案中
                var skusobj = _skuCrud.GetByID(impData.OWNER_ID, impData.SKU_ID);
                if (!isMaster && skusobj == null)
                {
                    result.Add(new List<object> { impData, $"货主:{impData.OWNER_ID}下的货品{impData.SKU_ID} {C.R("NO_INFO")}" });
                    continue;
                }

                //验证是否组装件
                if (!isMaster)
                {
                    // One query fetches the parent SKU and the component SKU, but only if they are
                    // flagged assembled. The two Any checks then tell which one is missing, so
                    // both must exist as assembled items.
                    var vSkusSeries = _vSkuCrud.GetByQuery(c => c.OWNER_ID == impData.OWNER_ID && (c.SKU_ID == impData.SKU_ID || c.SKU_ID == impData.COMPONENT_SKU_ID) && c.IS_ASSEMBLED == "Y");
                    if (!vSkusSeries.Any(c => c.SKU_ID == impData.SKU_ID))
                    {
                        result.Add(new List<object> { impData, $"货主:{impData.OWNER_ID}下的货品{impData.SKU_ID}不存在或者非组装件货品! " });
                        continue;
                    }
                    //子件验证是否组装件
                    if (!vSkusSeries.Any(c => c.SKU_ID == impData.COMPONENT_SKU_ID))
                    {
                        result.Add(new List<object> { impData, $"货主:{impData.OWNER_ID}下的子件货品{impData.COMPONENT_SKU_ID}不存在或者非组装件货品! " });
                        continue;
                    }
                }
                else
                {
                    // In assembly mode only the component must be an assembled item.
                    var vSkusSeries = _vSkuCrud.GetByQuery(c => c.OWNER_ID == impData.OWNER_ID && c.SKU_ID == impData.COMPONENT_SKU_ID && c.IS_ASSEMBLED == "Y");
                    //子件验证是否组装件
                    if (!vSkusSeries.Any())
                    {
                        result.Add(new List<object> { impData, $"货主:{impData.OWNER_ID}下的子件货品{impData.COMPONENT_SKU_ID}不存在或者非组装件货品! " });
                        continue;
                    }
                }

                var boms = new List<bom>();
                var bomdetails = new List<bom_detail>();

                //判断组装件相关BOM是否存在
                var objBomsBefore = _bomCrud.GetQueryableByQuery(p => p.OWNER_ID == impData.OWNER_ID, false);
                // Both queries stay queryable so the mode-specific filters below narrow them
                // before they are turned into lists.
                var objBomDetailBefore = _bom_DetailCrud.GetQueryableByQuery(p => p.OWNER_ID == impData.OWNER_ID && p.COMPONENT_SKU_ID == impData.COMPONENT_SKU_ID);


                // By-SKU mode matches headers by SKU, and also by version when one is given;
                // details are matched by owner, component and SKU.
                if (!isMaster)
                {
                    if (!string.IsNullOrWhiteSpace(impData.VERSION_NO))
                        objBomsBefore = objBomsBefore.Where(x => x.VERSION_NO == impData.VERSION_NO);
                    boms = objBomsBefore.Where(p => p.SKU_ID == impData.SKU_ID).ToList();
                    bomdetails = objBomDetailBefore.Where(p => p.SKU_ID == impData.SKU_ID).ToList();
                }
                else
                {
                    if (!string.IsNullOrEmpty(impData.ASSEMBLY_PART_NAME))
                        objBomsBefore = objBomsBefore.Where(c => c.ASSEMBLY_PART_NAME == impData.ASSEMBLY_PART_NAME);
                    // With a BOM_ID given, any header with the same assembly part name but a
                    // different BOM_ID rejects the row, so one name maps to one code.
                    if (!string.IsNullOrEmpty(impData.BOM_ID))
                    {
                        var rs = objBomsBefore.Any(c => c.BOM_ID != impData.BOM_ID);
                        if (rs)
                        {
                            result.Add(new List<object> { impData, $"货主:{impData.OWNER_ID}下的组装件{impData.ASSEMBLY_PART_NAME}已存在其他组装件代码" });
                            continue;
                        }
                        objBomsBefore = objBomsBefore.Where(c => c.BOM_ID == impData.BOM_ID);
                        objBomDetailBefore = objBomDetailBefore.Where(p => p.BOM_ID == impData.BOM_ID);
                    }




                    // Without a BOM_ID, every header for the owner and name is matched, and every
                    // detail for the owner and component.
                    boms = objBomsBefore.ToList();
                    bomdetails = objBomDetailBefore.ToList();
                }

                var newBom = new bom();
                // newBom holds the mapped row values; in the edit branch only its BOM_ID is set,
                // so the detail inserted below links to the existing header.
                newBom = WmsAutoMapper.Mapper.Map<BomImportQueryDTO, bom>(impData, newBom);

                try
                {
                    // With no matching header a new one is created. In by-SKU mode the id is
                    // OWNER_SKU with _VERSION added when a version is given, e.g. owner "O1", SKU
                    // "S1", version "V2" gives "O1_S1_V2", and SAVE_MODE is "10". In assembly mode
                    // the supplied BOM_ID is kept, or the next "BOM_ID" number is taken, and
                    // SAVE_MODE is "20".
                    if (boms.Count == 0)
                    {
                        if (!isMaster)
                        {
                            //新建一个新的bomid
                            newBom.BOM_ID = impData.OWNER_ID + "_" + impData.SKU_ID;
                            if (!string.IsNullOrWhiteSpace(newBom.VERSION_NO))
                                newBom.BOM_ID += "_" + newBom.VERSION_NO;
                            newBom.SAVE_MODE = "10";
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(impData.BOM_ID))
                                newBom.BOM_ID = NextNumGenService.GetInstance().GenNextNumStr("BOM_ID", null);
                            newBom.SAVE_MODE = "20";
                        }
                        AutoFillModelData<bom>(newBom);
                        _service.Create(WmsAutoMapper.Mapper.Map<bom, BomEditDTO>(newBom));
                    }
                    else
                    {
                        // If several headers match, the first is edited; row values are mapped
                        // onto it and its own BOM_ID is set back afterwards, so the row cannot
                        // change which header is edited.
                        var oldBom = boms.First();
                        var bomid = oldBom.BOM_ID;

                        bom currentBom = WmsAutoMapper.Mapper.Map<BomImportQueryDTO, bom>(impData, oldBom);
                        currentBom.BOM_ID = bomid;
                        newBom.BOM_ID = bomid;
                        currentBom.SAVE_MODE = isMaster ? "20" : "10";

                        AutoFillModelData<bom>(currentBom);

                        _service.Edit(WmsAutoMapper.Mapper.Map<bom, BomEditDTO>(currentBom));
                    }
                    //删除子件BOM
                    if (boms.Count > 0 && bomdetails.Count > 0)
                    {
                        // The component's existing detail under the first header is deleted first,
                        // so a re-import replaces the component line instead of adding a second
                        // one; this runs only when a header and matching details were both found.
                        _bom_DetailCrud.Delete(boms.First().BOM_ID, impData.COMPONENT_SKU_ID);
                    }
                    //创建子件BOM
                    var newBomDetail = WmsAutoMapper.Mapper.Map<BomImportQueryDTO, bom_detail>(impData, new bom_detail());
                    newBomDetail.BOM_ID = newBom.BOM_ID;
                    // Assembly-mode details carry an empty SKU_ID because that mode has no parent
                    // SKU.
                    newBomDetail.SKU_ID = isMaster ? string.Empty : impData.SKU_ID;
                    _bom_DetailCrud.Insert(newBomDetail);

                    _unitofWork.Commit();
                }
                catch (Exception e)
                {

                    result.Add(new List<object> { impData, e.Message });
                    // The exception message becomes the row's error and the unit of work is reset
                    // before the loop moves on, so one failing row does not stop the import.
                    _unitofWork.Reset();
                }
            }
            return result;
        }

        /// <summary>
        /// An existing record matched on the DTO's CARRIER_ID and LINE_ID is updated; otherwise a
        /// new one is inserted. Any exception rolls the transaction back and is rethrown as a
        /// BusinessException that carries only the original message.
        /// </summary>
        public void SaveMultiPlatform(MultiPlatformEditDTO multiPlatformEditDTO, string carrierid, string orderfilter, string lineid)
        {
            var user = UserContext.GetLoginUser();

            using var transaction = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                if (string.IsNullOrEmpty(multiPlatformEditDTO.IS_ACTIVE))
                    multiPlatformEditDTO.IS_ACTIVE = "N";

                var multiPlatformData = _multi_platform.GetByQuery(x => x.CARRIER_ID == multiPlatformEditDTO.CARRIER_ID && x.LINE_ID == multiPlatformEditDTO.LINE_ID)?.FirstOrDefault();
                if (multiPlatformData == null)
                {
                    if (lineid == "0" || string.IsNullOrEmpty(lineid))
                    {
                        var vs = _multi_platform.GetByQuery(x => x.CARRIER_ID == carrierid);
                        var maxValue = vs.Count == 0 ? 0 : vs.Max(x => x.LINE_ID);
                        multiPlatformEditDTO.LINE_ID = maxValue + 1;
                    }

                    // New records get the creator, the creation time, the carrierid argument as
                    // carrier, "N" for ELECTRONIC_SHEET and the user's warehouse.
                    multiPlatformEditDTO.CREATED_BY = user.UserName;
                    multiPlatformEditDTO.CREATED_DATE = DateTime.Now;
                    multiPlatformEditDTO.CARRIER_ID = carrierid;
                    multiPlatformEditDTO.ELECTRONIC_SHEET = "N";
                    multiPlatformEditDTO.WH_ID = user.WHID;

                    var multiPlatform = WmsAutoMapper.Mapper.Map<MultiPlatformEditDTO, multi_platform>(
                         multiPlatformEditDTO, multiPlatformData);
                    _multi_platform.Insert(multiPlatform);
                }
                else
                {
                    multiPlatformEditDTO.UPDATED_BY = user.UserName;
                    multiPlatformEditDTO.UPDATED_DATE = DateTime.Now;

                    var multiPlatform = WmsAutoMapper.Mapper.Map<MultiPlatformEditDTO, multi_platform>(
                         multiPlatformEditDTO, multiPlatformData);
                    _multi_platform.Update(multiPlatform);
                }

                if (!string.IsNullOrEmpty(orderfilter))
                {
                    // orderfilter is a JSON list of ConstraintSetValue. Once it is non-empty text,
                    // every filter row for the carrier and line is deleted, even if the list
                    // parses as empty, and the rows are then rebuilt from the list.
                    var constraintSetValue = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(orderfilter);
                    _carrier_express_carrier_filter.BatchDelete(d => d.CARRIER_ID == carrierid && d.LINE_ID == multiPlatformEditDTO.LINE_ID);
                    if (constraintSetValue != null && constraintSetValue.Count > 0)
                    {
                        var carrierExpress = new List<carrier_express_carrier_filter>();
                        // SEQ_NO numbers the filter rows 1, 2, 3 and so on in list order; a null
                        // LINE_ID is stored as 0.
                        decimal seq = 1;
                        foreach (var o in constraintSetValue)
                        {
                            var carrierExpres = new carrier_express_carrier_filter();
                            carrierExpres.GUID = Guid.NewGuid().ToString();
                            carrierExpres.WH_ID = user.WHID;
                            carrierExpres.CARRIER_ID = multiPlatformEditDTO.CARRIER_ID;
                            carrierExpres.LINE_ID = multiPlatformEditDTO.LINE_ID ?? 0;
                            carrierExpres.SEQ_NO = seq;
                            carrierExpres.OPERATOR = o.op;
                            carrierExpres.FILTER_TABLE = o.tableValueSC;
                            carrierExpres.FILTER_FIELD = o.filedValue;
                            carrierExpres.GROUP = o.group;
                            carrierExpres.LOGIC = o.logic;
                            carrierExpres.FILTER_VALUE = o.val;
                            carrierExpress.Add(carrierExpres);
                            seq++;
                        }
                        _unitofWork.DataContext.carrier_express_carrier_filter.AddRange(carrierExpress);
                    }
                }
                // The unit of work is committed first so its changes are written inside the open
                // transaction, which then commits the record and filter changes together.
                _unitofWork.Commit();
                transaction.Commit();
            }
            catch (Exception e)
            {
                transaction.Rollback();
                throw new BusinessException(e.Message);
            }
        }

        /// <summary>
        /// 获取所有可用的UDF类型
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string> GetAllUdfTypeName()
        {
            return UdfTypeName.TypeName;
        }


        public List<SyncResult> SyncOwnerSpecifyWhId(List<object> objList, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Same as SyncOwner, run with the given warehouse configuration, login user and
            // session value.
            return SyncOwner(objList, WhConfigDto, loginUser, userssid);
        }


        /// <summary>
        /// Loads typeName from the first loaded assembly whose full name starts with assemblyName
        /// and maps each readable property to its return type's short name. Only public value types
        /// and string are kept, e.g. an int Qty gives "Int32", a string Name gives "String", and a
        /// class-typed property is skipped. A blank typeName gives an empty dictionary.
        /// </summary>
        public Dictionary<string, string> GetReadPropertyByTypeName(string typeName, string assemblyName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
                return new Dictionary<string, string>();
            var type = AppDomain.CurrentDomain.GetAssemblies().ToList().FirstOrDefault(p => p.FullName.StartsWith(assemblyName)).GetType(typeName);
            var properties = type.GetProperties().Where(p => p.CanRead).ToList();
            var dict = new Dictionary<string, string>();
            properties.ForEach(p =>
            {
                // When several readable properties share a name, only the first that passes the
                // type checks is kept, so Add never throws on a duplicate key.
                if (!dict.ContainsKey(p.Name))
                {
                    var propMethod = p.GetGetMethod();
                    var returnType = propMethod.ReturnType;
                    if (returnType.IsVisible)
                    {
                        if (returnType.IsValueType || returnType == typeof(string))
                            dict.Add(p.Name, returnType.Name);
                    }
                }
            });


            return dict;
        }

        public SCM.Contract.Common.Configration.SysModule GetAllModule()
        {
            // Each Module enum item becomes a module with its Code as id, its Descprtion as name,
            // and the tables that CommonMethod.GetModuleTable gives for that code.
            var modules = CommonMethod.GetEnumItems<DTO.Enum.SysModule.Module>();

            return new SCM.Contract.Common.Configration.SysModule()
            {
                Modules = modules.Select(s => new SCM.Contract.Common.Configration.Module()
                {
                    ModuleId = s.Code,
                    ModuleName = s.Descprtion,
                    Tables = CommonMethod.GetModuleTable(s.Code)
                }).ToList()
            };
        }
        public List<string> SyncPoQrDataAndSerialHistory(AutoSendRFIDQrStatusJobParam jobParam)
        {
            var msgerr = new List<string>();
            // When IS_NEW is "Y", the LFService is resolved from a child container for the
            // warehouse and given the owner and order-type lists split on commas with empty
            // entries dropped; that path returns the empty msgerr list. The child container is
            // disposed when the block ends.
            if (jobParam.IS_NEW == "Y")
            {
                using var contianer = UnityTool.GetCreateChildContainer(jobParam.WareHouse);
                var _service = contianer.Resolve<LFService>();
                _service.SyncPoQrDataAndSerialHistory(jobParam.OwnerIds?.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList()
                    , jobParam.MaxCount, jobParam.Url, jobParam.WareHouse, jobParam.QRHouse, jobParam.Token, jobParam.exOrderTypes?.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList(), jobParam.whereexecDays);
            }
            else
            {
                // The other path syncs PO QR data first and then returns the messages from the
                // serial-history sync, passing the owner and order-type strings unsplit.
                SyncPoQrData(jobParam.Token, jobParam.WareHouse, jobParam.QRHouse, jobParam.MaxCount, jobParam.OwnerIds, jobParam.Url);
                return SyncSerialHistory(jobParam.Token, jobParam.WareHouse, jobParam.QRHouse, jobParam.MaxCount, jobParam.OwnerIds, jobParam.exOrderTypes, jobParam.Url, jobParam.whereexecDays);
            }
            return msgerr;
        }

        public void ExcuteAutoCreateOMSReceiptJob(WHConfigQueryDTO wareHouse, string InWhIds, string OrderTypeSc,
           string OrderStatusSc, string IS_EDI_SYNC, string OrderIds, string ttid)
        {
            // Hands every argument unchanged to the AutoCreateOMSReceiptJob.Execute method.
            AutoCreateOMSReceiptJob.Execute(wareHouse, InWhIds, OrderTypeSc, OrderStatusSc, IS_EDI_SYNC, OrderIds, ttid);
		}
    }
}
