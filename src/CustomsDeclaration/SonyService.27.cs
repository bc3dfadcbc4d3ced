/*
 * Maintains Sony machining-condition records, each a maintenance type and value pair with active
 * and receiving-frozen flags, through bulk import, single save, paged listing and delete. It also
 * sets SKU-rule ABC classes in bulk and lists SKU classes by page. The bulk import loads its
 * lookup sets once and then checks each row in memory. Both bulk methods commit row by row and
 * collect one result per failing row (import) or per row (ABC), so a bad row never undoes rows
 * already saved. All methods share the class's repository and unit of work.
 */
using Quantum.FrameWorkCore.Attributes;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.Contract.WMS7.IService.IService;
using SCM.WMS7.DTO.Api.SonyApiDTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Service.Tools;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 索尼保税库存对账
    /// </summary>
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        /// <summary>
        /// 导入机种条件
        /// </summary>
        /// <param name="importMachiningConditionDTOs"></param>
        /// <returns></returns>
        public List<object> ImportMachiningCondition(List<ImportMachiningConditionDTO> importMachiningConditionDTOs)
        {
            //先初始化一个错误列表
            var errorList = new List<object>();
            // The login user's UserName is stamped into the created and updated fields of every
            // record written below.
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
            UnityTool.GetUnityContainer();
            var _skuService = _unity.Resolve<CrudRepository<sku>>();
            var _skuClassService = _unity.Resolve<CrudRepository<sku_class>>();
            var _sysCodeDetailService = _unity.Resolve<CrudRepository<sys_code_detail>>();
            var _sonyMachiningCondition = _unity.Resolve<CrudRepository<tt_sony_machining_condition>>();
            //验证上传的是否重复
            //机种信息的维护类型，维护值两个信息相当于唯一键
            List<string> checkdata = new List<string>();
            var types = importMachiningConditionDTOs.Select(x => x.MAINTENANCE_VALUE).Distinct().ToList();
            //查询符合条件的维护类型
            //保存中进行查询工作量略大
            var syscode = _sysCodeDetailService.GetByQuery(x => x.SYS_CODE_TYPE == "MachiningConditionType");
            //缩小集合只返回skuid用同样的方式去比对 不再返回 大集合占用空间 可以更加满足内存要求
            var skuIds = importMachiningConditionDTOs.Select(n => n.MAINTENANCE_VALUE).RemoveNull();
            // One query per lookup set replaces a query per row. For rows with values "A", "B" and
            // null, the nulls are dropped and only SKUs whose SKU_ID is A or B are loaded.
            var skus = _skuService.GetByQuery(n =>skuIds.Contains(n.SKU_ID));

            // The same value list is matched against class IDs because a value is a SKU class or a
            // SKU depending on its type.
            var skuClass = _skuClassService.GetByQuery(n => skuIds.Contains(n.SKU_CLASS_ID));
            // Existing conditions are loaded by value only; the loop narrows them by type code
            // later. Records inserted during this run are not added to this set.
            var exists = _sonyMachiningCondition.GetByQuery(n => skuIds.Contains(n.MAINTENANCE_VALUE));
            foreach (var item in importMachiningConditionDTOs)
            {
                try
                {
                    //如果上传的数据已经存在
                    if (checkdata.Contains(item.MAINTENANCE_TYPE + item.MAINTENANCE_VALUE))
                    {
                        errorList.Add(new
                        {
                            Data = item,
                            Msg = ""
                        });
                        continue;
                    }
                    //校验上传数据条件的合法性
                    if (string.IsNullOrEmpty(item.MAINTENANCE_TYPE) || string.IsNullOrEmpty(item.MAINTENANCE_VALUE))
                    {
                        errorList.Add(new
                        {
                            Data = item,
                            Msg = "维护类型或类型值不能为空"
                        });
                        continue;
                    }
                    // Blank flags default to "Y". The default is written back onto the DTO, so a
                    // later error entry shows the defaulted value.
                    item.IS_ACTIVE = string.IsNullOrEmpty(item.IS_ACTIVE) ? "Y" : item.IS_ACTIVE;
                    item.RECEIVING_FROZEN = string.IsNullOrEmpty(item.RECEIVING_FROZEN) ? "Y" : item.RECEIVING_FROZEN;
                    // The uploaded type is matched on the Chinese description, but the stored
                    // record keeps the matching SYS_CODE instead.
                    var type = syscode.FirstOrDefault(x => x.SYS_CODE_DESCR_CH == item.MAINTENANCE_TYPE);
                    if (type == null)
                    {
                        errorList.Add(new
                        {
                            Data = item,
                            Msg = $"条件类型{item.MAINTENANCE_TYPE}未维护"
                        });
                        continue;
                    }
                    //如果该类型的值不存在
                    if (type.SYS_CODE == "10")
                    {
                        //从内存中查询不从数据库查询
                        if (skuClass.FirstOrDefault(x => x.SKU_CLASS_ID == item.MAINTENANCE_VALUE) == null)
                        {
                            errorList.Add(new
                            {
                                Data = item,
                                Msg = $"类型值{item.MAINTENANCE_VALUE}不是有效的产品类型"
                            });
                            continue;
                        }
                    }
                    else if (type.SYS_CODE == "20")
                    {
                        if (skus.FirstOrDefault(x => x.SKU_ID == item.MAINTENANCE_VALUE) == null)
                        {
                            errorList.Add(new
                            {
                                Data = item,
                                Msg = $"类型值{item.MAINTENANCE_VALUE}不是有效的产品名称"
                            });
                            continue;
                        }
                    }

                    //如果没存在
                    var _sonyMachiningConditiones = exists;
                    // Existing records are matched on the stored type code plus value, which
                    // together act as the unique key.
                    var _sonyMachiningCondition_1 = _sonyMachiningConditiones.FirstOrDefault(x => x.MAINTENANCE_TYPE == type.SYS_CODE && x.MAINTENANCE_VALUE == item.MAINTENANCE_VALUE);
                    if (_sonyMachiningCondition_1 == null)
                    {
                        // A new record gets a fresh GUID, and its created and updated stamps are
                        // set to the same user and current time.
                        tt_sony_machining_condition tt_Sony_Machining_Condition = new tt_sony_machining_condition()
                        {
                            GUID = Guid.NewGuid().ToString(),
                            MAINTENANCE_TYPE = type.SYS_CODE,
                            MAINTENANCE_VALUE = item.MAINTENANCE_VALUE,
                            IS_ACTIVE = item.IS_ACTIVE,
                            RECEIVING_FROZEN = item.RECEIVING_FROZEN,
                            CREATED_BY = user.UserName,
                            CREATED_DATE = DateTime.Now,
                            UPDATED_BY = user.UserName,
                            UPDATED_DATE = DateTime.Now
                        };
                        _sonyMachiningCondition.Insert(tt_Sony_Machining_Condition);
                    }
                    //如果存在
                    else
                    {
                        // Only the flags and update stamp of the found record are overwritten; its
                        // creation fields stay as they were.
                        _sonyMachiningCondition_1.IS_ACTIVE = item.IS_ACTIVE;
                        _sonyMachiningCondition_1.RECEIVING_FROZEN = item.RECEIVING_FROZEN;
                        _sonyMachiningCondition_1.UPDATED_BY = user.UserName;
                        _sonyMachiningCondition_1.UPDATED_DATE = DateTime.Now;
                    }
                    //错误不应该导致回滚
                    _unitofWork.Commit(true);
                    // The key is recorded only after a successful commit, so it marks saved rows
                    // only.
                    checkdata.Add(item.MAINTENANCE_TYPE + item.MAINTENANCE_VALUE);
                }
                catch (Exception e)
                {
                    // The exception message is reported for this row, and the loop moves on to the
                    // next row.
                    errorList.Add(new
                    {
                        Data = item,
                        Msg = $"保存出错,信息：{e.Message}"
                    });
                }
            }
            // Only failed rows are returned, each with its input data, so an empty list means
            // every row was saved.
            return errorList;
        }

        public List<SCM.WMS7.DTO.Query.MachiningConditionQueryDTO> GetMachiningConditionList(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search)
        {
            // The paged condition records are mapped to query DTOs.
            return WmsAutoMapper.Mapper.Map<List<tt_sony_machining_condition>, List<SCM.WMS7.DTO.Query.MachiningConditionQueryDTO>>(_repo.GetByPage<tt_sony_machining_condition>(search).ToList());
        }

        /// <summary>
        /// Saves one machining condition: a new GUID inserts it, a known one updates its flags.
        /// Type and value together stay unique, as in ImportMachiningCondition.
        /// </summary>
        public void SaveMachiningConditionList(SCM.WMS7.DTO.Edit.MachiningConditionEditDTO machiningConditionEditDTO)
        {
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
            var dto = machiningConditionEditDTO;
            // The save is refused when the type or value is blank, before any lookup runs.
            if (string.IsNullOrEmpty(dto.MAINTENANCE_TYPE) || string.IsNullOrEmpty(dto.MAINTENANCE_VALUE))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("维护类型或类型值不能为空");
            }
            // A blank GUID means a new record. A GUID that finds nothing also ends in an insert,
            // under a freshly generated GUID.
            var model = string.IsNullOrEmpty(dto.GUID) ? null : _repo.GetByID<tt_sony_machining_condition>(dto.GUID);
            // The duplicate check leaves out the record being edited by its GUID, so saving a
            // record without changing its type and value passes.
            if (_repo.GetQueryableByQuery<tt_sony_machining_condition>(n => n.MAINTENANCE_TYPE == dto.MAINTENANCE_TYPE && n.MAINTENANCE_VALUE == dto.MAINTENANCE_VALUE && n.GUID != dto.GUID).Any())
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException($"条件类型{dto.MAINTENANCE_TYPE},类型值{dto.MAINTENANCE_VALUE}已存在");
            }
            if (model == null)
            {
                model = new tt_sony_machining_condition()
                {
                    GUID = Guid.NewGuid().ToString(),
                    CREATED_BY = user.UserName,
                    CREATED_DATE = DateTime.Now
                };
                // The new entity is inserted first and filled in below. Creation fields are set
                // only on this path, and the shared assignments below serve both insert and
                // update.
                _repo.Insert(model);
            }
            model.MAINTENANCE_TYPE = dto.MAINTENANCE_TYPE;
            model.MAINTENANCE_VALUE = dto.MAINTENANCE_VALUE;
            // Blank flags default to "Y", the same as in the import.
            model.IS_ACTIVE = string.IsNullOrEmpty(dto.IS_ACTIVE) ? "Y" : dto.IS_ACTIVE;
            model.RECEIVING_FROZEN = string.IsNullOrEmpty(dto.RECEIVING_FROZEN) ? "Y" : dto.RECEIVING_FROZEN;
            model.UPDATED_BY = user.UserName;
            model.UPDATED_DATE = DateTime.Now;
            _unitofWork.Commit(true);
        }

        public void DeleteMachiningCondition(List<string> ids)
        {
            // All records whose GUID is in the list are deleted. An empty list matches nothing and
            // deletes nothing.
            _repo.Delete<tt_sony_machining_condition>(n => ids.Contains(n.GUID));
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// Sets the ABC class of each row's SKU rule (owner + SKU); one result per row, a row that
        /// fails does not stop the others.
        /// </summary>
        public List<SCM.WMS7.DTO.Other.SyncResult> BatchImportSkuABC(List<SCM.WMS7.DTO.CustomsDeclaration.Sony.ImportSkuRuleABCDto> importSkuData)
        {
            var results = new List<SCM.WMS7.DTO.Other.SyncResult>();
            foreach (var item in importSkuData)
            {
                try
                {
                    // A SKU rule is keyed by owner and SKU together, so the same SKU under another
                    // owner is a separate rule.
                    var skuRule = _repo.GetByID<sku_rule>(item.OWNER_ID, item.SKU_ID);
                    if (skuRule == null)
                    {
                        // A missing rule is raised as an exception so it is reported through the
                        // same catch path as other failures.
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException($"货主[{item.OWNER_ID}]货品[{item.SKU_ID}]未维护货品规则");
                    }
                    skuRule.ABC = item.ABC;
                    skuRule.ABC_VALUE = item.ABC_VALUE;
                    AutoFillModelData(skuRule, true);
                    _repo.Update(skuRule);
                    // Each row is committed on its own, so an earlier success stays saved when a
                    // later row fails.
                    _unitofWork.Commit(true);
                    results.Add(new SCM.WMS7.DTO.Other.SyncResult() { DATA_ID = item.SKU_ID, IS_OK = "Y" });
                }
                catch (Exception e)
                {
                    // The unit of work is reset after a failed row, before the next row is
                    // processed and committed.
                    _unitofWork.Reset();
                    // A result carries only the SKU_ID, so rows for two owners with the same SKU
                    // give results that look alike.
                    results.Add(new SCM.WMS7.DTO.Other.SyncResult() { DATA_ID = item.SKU_ID, IS_OK = "N", ERROR_MSG = e.Message });
                }
            }
            return results;
        }

        public List<SCM.WMS7.DTO.Query.SkuClassQueryDTO> GetSkuClassListByPage(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search)
        {
            // The paged SKU class rows are mapped to query DTOs.
            return WmsAutoMapper.Mapper.Map<List<sku_class>, List<SCM.WMS7.DTO.Query.SkuClassQueryDTO>>(_repo.GetByPage<sku_class>(search, "", false).ToList());
        }
    }
}
