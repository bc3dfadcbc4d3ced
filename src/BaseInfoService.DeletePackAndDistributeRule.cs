/*
 * Deletes BOMs, packs and lot templates from comma-separated id lists, creates and replaces
 * distribute rules with their detail and relation rows, and counts pick-detail rows for a shipping
 * order. The three delete methods work the same way. Each splits the ids, handles every id in its
 * own try block and returns one SyncResult per id, with IS_OK "Y" or "N" and the exception
 * message, so a bad id never stops the rest. Child tables are deleted before their header table in
 * each of them. The two distribute-rule methods check relations first, then number lines, map DTOs
 * to models through WmsAutoMapper and commit once through _unitofWork.
 */
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using SCM.Contract.TMS7;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.QueryParameter;
using SCM.WMS7.DTO.View;
using SCM.WMS7.DTO.VO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.EFConfigrations;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Transactions;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {

        /// <summary>
        /// 删除BOM
        /// </summary>
        /// <param name="cartonids"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteBomIds(string cartonids)
        {
            // Empty entries are dropped, so "A,,B," becomes ["A","B"] and an empty string gives an
            // empty result list. A null cartonids throws here, outside any try, so no per-id
            // results come back.
            var cartonlist = cartonids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            var syncResultList = new List<SyncResult>();
            foreach (var cartonid in cartonlist)
            {
                try
                {
                    // The container is resolved inside the try, so a resolution failure is
                    // recorded against this id rather than ending the whole call.
                    var unity = UnityTool.GetUnityContainer();
                    var bomModel = unity.Resolve<CrudRepository<bom>>().GetByID(cartonid);

                    // Only a BOM that is found and marked global is refused. An id with no BOM row
                    // still reaches the delete statements and is reported "Y". A null IS_GLOBAL
                    // makes Equals throw, and the catch records "N".
                    if (bomModel != null && bomModel.IS_GLOBAL.Equals("Y"))
                    {
                        //如果是公共包装，不允许删除
                        syncResultList.Add(new SyncResult
                        {
                            WH_ID = "",
                            DATA_ID = cartonid,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = "BaseInfoService_000002".R(),
                        });
                        // Skipping the deletes and the success entry keeps exactly one result per
                        // id.
                        continue;
                    }

                    var unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
                    var propertyName = "BOM_ID";

                    // Detail rows are removed before the header row, both matched on the same
                    // BOM_ID column.
                    CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "BOM_DETAIL", propertyName, cartonid);
                    CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "BOM", propertyName, cartonid);
                    
                    //提交数据库修改
                    unitofWork.Commit(true);

                    // Success is recorded only after the commit has returned.
                    syncResultList.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = cartonid,
                        DATA_LINE_ID = "",
                        IS_OK = "Y",
                        ERROR_MSG = ""
                    });
                }
                catch (Exception e)
                {
                    // Every exception, including the business checks, becomes an "N" entry
                    // carrying e.Message. Nothing is rethrown to the caller.
                    syncResultList.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = cartonid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = e.Message
                    });
                }
            }

            // Results follow the input order after empty entries are removed.
            return syncResultList;
        }

        /// <summary>
        /// 删除PACK
        /// </summary>
        /// <param name="packids"></param>
        /// <returns></returns>
        public List<SyncResult> DeletePack(string packids)
        {
            // Splitting follows the same rules as DeleteBomIds: empty entries are dropped and a
            // null string throws before the loop.
            var packlist = packids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            var syncResultList = new List<SyncResult>();
            foreach (var packid in packlist)
            {
                try
                {
                    //检查以下商品包装是否在使用
                    var unity = UnityTool.GetUnityContainer();
                    var skuRepository = unity.Resolve<CrudRepository<sku>>();
                    var skuPackRepository = unity.Resolve<CrudRepository<sku_pack>>();
                    var unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

                    // Any sku whose PACK_ID equals this id blocks the deletion.
                    var skuModel = skuRepository.GetByQuery(n => n.PACK_ID == packid).FirstOrDefault();

                    //已经有商品使用
                    if (skuModel != null)
                    {
                        // The message starts with the pack id. The catch below turns it into this
                        // id's ERROR_MSG, and the remaining ids are still processed.
                        throw new BusinessException(packid + ",BaseInfoService_000003!".R());//,已有商品使用无法删除!
                    }

                    // A second reference check runs against sku_pack rows, so a pack unused by
                    // skus but used as a sku package is still refused.
                    var skuPackModel = skuPackRepository.GetByQuery(n => n.PACK_ID == packid).FirstOrDefault();

                    //已经有商品使用
                    if (skuPackModel != null)
                    {
                        throw new BusinessException(packid + ",BaseInfoService_000004!".R());//,已有商品包装使用无法删除!
                    }



                    var propertyName = "PACK_ID";

                    // PACK_DETAIL is deleted before PACK, both keyed on PACK_ID.
                    CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "PACK_DETAIL", propertyName, packid);
                    CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "PACK", propertyName, packid);


                    //提交数据库修改
                    unitofWork.Commit(true);

                    // This entry is written only after the commit succeeds.
                    syncResultList.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = packid,
                        DATA_LINE_ID = "",
                        IS_OK = "Y",
                        ERROR_MSG = ""
                    });
                }
                catch (Exception e)
                {
                    // The failure entry holds the exception text, whether it came from a reference
                    // check or from the delete statements.
                    syncResultList.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = packid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = e.Message
                    });
                }
            }

            return syncResultList;
        }


        /// <summary>
        /// 删除批次模板
        /// </summary>
        /// <param name="lottemplateids"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteLotTemplate(string lottemplateids)
        {
            var lottemplatelist = lottemplateids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            var syncResultList = new List<SyncResult>();

            // repositoryBase is resolved once from the class-level unity before the loop, and
            // every id's delete statements go through it.
            var repositoryBase = unity.Resolve<CrudRepositoryBase>();
            foreach (var lottemplateid in lottemplatelist)
            {
                // Each id opens its own transaction on _unitofWork's context, so a failure rolls
                // back only that id's work.
                using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
                {//sql执行事物
                    try
                    {
                        var unity = UnityTool.GetUnityContainer();
                        var skuRepository = unity.Resolve<CrudRepository<sku>>();
                        var ownerRepository = unity.Resolve<CrudRepository<owner>>();
                        var unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

                        // A sku that references this lot template blocks the deletion.
                        var skuModel = skuRepository.GetByQuery(n => n.LOT_TEMPLATE_ID == lottemplateid).FirstOrDefault();

                        //已经有商品使用批次模板
                        if (skuModel != null)
                        {
                            throw new BusinessException(lottemplateid + ",BaseInfoService_000003!".R());//,已有商品使用无法删除!
                        }

                        // An owner that references the template also blocks it. This check runs
                        // only after the sku check has passed.
                        var ownerModel = ownerRepository.GetByQuery(n => n.LOT_TEMPLATE_ID == lottemplateid).FirstOrDefault();

                        //已经有货主使用批次模板
                        if (ownerModel != null)
                        {
                            throw new BusinessException(lottemplateid + ",BaseInfoService_000005!".R());//,已有货主使用无法删除!
                        }

                        var propertyName = "LOT_TEMPLATE_ID";

                        // The detail table is cleared before the header, both matched on
                        // LOT_TEMPLATE_ID.
                        CommonMethod.ExecuteDeleteSqlCommand(repositoryBase, "LOT_TEMPLATE_DETAIL", propertyName, lottemplateid);
                        CommonMethod.ExecuteDeleteSqlCommand(repositoryBase, "LOT_TEMPLATE", propertyName, lottemplateid);

                        //提交数据库修改
                        _unitofWork.Commit(true);
                        //提交数据库修改
                        transaction.Commit();

                        // Success is recorded only after both the unit-of-work commit and the
                        // transaction commit return.
                        syncResultList.Add(new SyncResult
                        {
                            WH_ID = "",
                            DATA_ID = lottemplateid,
                            DATA_LINE_ID = "",
                            IS_OK = "Y",
                            ERROR_MSG = ""
                        });
                    }
                    catch (Exception e)
                    {
                        // The failure is recorded first and the transaction is then rolled back.
                        syncResultList.Add(new SyncResult
                        {
                            WH_ID = "",
                            DATA_ID = lottemplateid,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = e.Message
                        });
                        //执行失败回滚
                        transaction.Rollback();
                    }
                }
            }

            // Results follow the order of the split id list.
            return syncResultList;
        }

        /// <summary>
        /// 新增分配规则
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="detail"></param>
        /// <param name="relations"></param>
        public void AddDistributeRule(DistributeRuleEditDTO rule, DistributeRuleDetailEditDTO detail, List<DistributeRuleRelationEditDTO> relations)
        {
            var unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var ruleRepository = unity.Resolve<CrudRepository<distribute_rule>>();
            var ruleDetailRepository = unity.Resolve<CrudRepository<distribute_rule_detail>>();
            var ruleRelationRepository = unity.Resolve<CrudRepository<distribute_rule_relation>>();

            // A rule id that already exists is rejected before any validation or write.
            var model = ruleRepository.GetByID(rule.DISTRIBUTE_RULE_ID);
            if (model != null)
                throw new BusinessException("BaseInfoService_000006".R());

            // This mutates the caller's list. Rows whose four table and field values all count as
            // empty under Utility.IsAllEmpty are dropped. Every remaining row must then pass
            // Utility.IsAllEmptyOrFill, or the whole call fails before anything is inserted.
            relations.RemoveAll(n => Utility.IsAllEmpty(new string[] { n.INBOUND_TABLE, n.INBOUND_TABLE_FIELD, n.OUTBOUND_TABLE, n.OUTBOUND_TABLE_FIELD }));
            if (relations.Any(n => !Utility.IsAllEmptyOrFill(new string[] { n.INBOUND_TABLE, n.INBOUND_TABLE_FIELD, n.OUTBOUND_TABLE, n.OUTBOUND_TABLE_FIELD })))
            {
                throw new BusinessException("BaseInfoService_000007".R() + ":" + "BaseInfoService_000008".R());//关联信息中必须输入相应的表及字段
            }

            // The single detail is wrapped in a list so it goes through the same numbering and
            // list mapping as the relations.
            var ruleDetailList = new List<DistributeRuleDetailEditDTO>() { detail };
            // Any CREATED_BY value supplied by the caller is discarded before mapping.
            rule.CREATED_BY = null;

            // Empty flags default to "N", so a blank IS_ACTIVE or IS_DEFAULT is stored as "N".
            if (string.IsNullOrEmpty(rule.IS_ACTIVE))
            {
                rule.IS_ACTIVE = "N";
            }
            if (string.IsNullOrEmpty(rule.IS_DEFAULT))
            {
                rule.IS_DEFAULT = "N";
            }

            // Numbering starts at 1, so the only detail row gets LINE_ID 1 and the new rule's id.
            var lineId = 1;
            foreach (var ruleDetail in ruleDetailList)
            {
                ruleDetail.DISTRIBUTE_RULE_ID = rule.DISTRIBUTE_RULE_ID;
                ruleDetail.LINE_ID = lineId++;
            }

            // Relations are numbered from 1 in their order after filtering. For example, three
            // kept rows get 1, 2 and 3, each with a fresh GUID and the parent rule id.
            lineId = 1;
            foreach (var relation in relations)
            {
                relation.LINE_ID = lineId++;
                relation.GUID = CommonMethod.GenerateGUID();
                relation.DISTRIBUTE_RULE_ID = rule.DISTRIBUTE_RULE_ID;
            }

            // Mapping happens after numbering, so the models carry the line ids, GUIDs and rule id
            // set above.
            var ruleModel = WmsAutoMapper.Mapper.Map<DistributeRuleEditDTO, distribute_rule>(rule);
            var ruleDetailModels = WmsAutoMapper.Mapper.Map<List<DistributeRuleDetailEditDTO>, List<distribute_rule_detail>>(ruleDetailList);
            var ruleRelationModels = WmsAutoMapper.Mapper.Map<List<DistributeRuleRelationEditDTO>, List<distribute_rule_relation>>(relations);

            // The header is inserted before its detail and relation rows.
            this.AutoFillModelData(ruleModel);
            ruleRepository.Insert(ruleModel);

            foreach (var ruleDetailModel in ruleDetailModels)
            {
                this.AutoFillModelData(ruleDetailModel);
                ruleDetailRepository.Insert(ruleDetailModel);
            }

            foreach (var ruleRelationModel in ruleRelationModels)
            {
                this.AutoFillModelData(ruleRelationModel);
                ruleRelationRepository.Insert(ruleRelationModel);
            }

            // A single commit covers the header, detail and relation inserts.
            _unitofWork.Commit(true);
        }


        /// <summary>
        /// 更新分配规则
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="detail"></param>
        /// <param name="relations"></param>
        public void UpdateDistributeRule(DistributeRuleEditDTO rule, DistributeRuleDetailEditDTO detail, List<DistributeRuleRelationEditDTO> relations)
        {
            var ruleRepository = unity.Resolve<CrudRepository<distribute_rule>>();
            var ruleDetailRepository = unity.Resolve<CrudRepository<distribute_rule_detail>>();
            var ruleRelationRepository = unity.Resolve<CrudRepository<distribute_rule_relation>>();

            // The rule must already exist; otherwise the update is refused.
            var currentRuleModel = ruleRepository.GetByID(rule.DISTRIBUTE_RULE_ID);
            if (currentRuleModel == null)
                throw new BusinessException("VAS_000007".R());

            // Validation runs before any delete, so rejected input leaves the stored detail and
            // relation rows untouched.
            relations.RemoveAll(n => Utility.IsAllEmpty(new string[] { n.INBOUND_TABLE, n.INBOUND_TABLE_FIELD, n.OUTBOUND_TABLE, n.OUTBOUND_TABLE_FIELD }));
            if (relations.Any(n => !Utility.IsAllEmptyOrFill(new string[] { n.INBOUND_TABLE, n.INBOUND_TABLE_FIELD, n.OUTBOUND_TABLE, n.OUTBOUND_TABLE_FIELD })))
            {
                throw new BusinessException("BaseInfoService_000007".R() + ":" + "BaseInfoService_000008".R());//关联信息中必须输入相应的表及字段
            }

            // The detail is fetched as a single entity, while relations are fetched as a
            // collection.
            var ruleAllocateOptionModel = ruleDetailRepository.Get(n => n.DISTRIBUTE_RULE_ID == rule.DISTRIBUTE_RULE_ID);
            var ruleRelationModels = ruleRelationRepository.GetByQuery(n => n.DISTRIBUTE_RULE_ID == rule.DISTRIBUTE_RULE_ID);

            // The existing detail and every relation are deleted and then recreated below, so
            // relation GUIDs and line numbers are regenerated on each update.
            if (ruleAllocateOptionModel != null)
                ruleDetailRepository.Delete(ruleAllocateOptionModel);

            foreach (var ruleRelationModel in ruleRelationModels)
            {
                ruleRelationRepository.Delete(ruleRelationModel);
            }




            // Unlike the add path, CREATED_BY is not cleared here.
            var ruleDetailList = new List<DistributeRuleDetailEditDTO>() { detail };

            // As in AddDistributeRule, blank IS_ACTIVE and IS_DEFAULT values are stored as "N".
            if (string.IsNullOrEmpty(rule.IS_ACTIVE))
            {
                rule.IS_ACTIVE = "N";
            }
            if (string.IsNullOrEmpty(rule.IS_DEFAULT))
            {
                rule.IS_DEFAULT = "N";
            }

            // The detail again gets LINE_ID 1, and relations are renumbered from 1 in their
            // filtered order.
            var lineId = 1;
            foreach (var ruleDetail in ruleDetailList)
            {
                ruleDetail.DISTRIBUTE_RULE_ID = rule.DISTRIBUTE_RULE_ID;
                ruleDetail.LINE_ID = lineId++;
            }

            lineId = 1;
            foreach (var relation in relations)
            {
                relation.LINE_ID = lineId++;
                relation.GUID = CommonMethod.GenerateGUID();
                relation.DISTRIBUTE_RULE_ID = rule.DISTRIBUTE_RULE_ID;
            }

            // Mapping onto currentRuleModel copies the DTO values into the loaded entity instead
            // of creating a new one, which is why no Insert is issued for the header.
            var ruleModel = WmsAutoMapper.Mapper.Map<DistributeRuleEditDTO, distribute_rule>(rule, currentRuleModel);
            var ruleDetailModels = WmsAutoMapper.Mapper.Map<List<DistributeRuleDetailEditDTO>, List<distribute_rule_detail>>(ruleDetailList);
            var ruleRelationModelList = WmsAutoMapper.Mapper.Map<List<DistributeRuleRelationEditDTO>, List<distribute_rule_relation>>(relations);

            // The header gets AutoFillModelData like the newly inserted detail and relation rows.
            this.AutoFillModelData(ruleModel);

            foreach (var ruleDetailModel in ruleDetailModels)
            {
                this.AutoFillModelData(ruleDetailModel);
                ruleDetailRepository.Insert(ruleDetailModel);
            }

            foreach (var ruleRelationModel in ruleRelationModelList)
            {
                this.AutoFillModelData(ruleRelationModel);
                ruleRelationRepository.Insert(ruleRelationModel);
            }
            // One commit applies the header changes, the deletions and the new inserts together.
            _unitofWork.Commit(true);
        }





        /// <summary>
        /// 查询获取当前订单波次的分拣件数
        /// </summary>
        /// <returns></returns>
        public int GetPickCount(string shippingOrderId, decimal? lineId, IWmsWorkContext unity)
        {
            // The unity parameter hides the class-level field, so the caller's context supplies
            // the repository.
            var repository = unity.Resolve<CrudRepositoryBase>();

            // With no line id, the count covers the whole order but only rows whose
            // ORDER_STATUS_SC is 30. With a line id, it counts every row of that line whatever its
            // status.
            if (lineId == null)
            {
                return repository.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.ORDER_STATUS_SC == 30).Count();
            }
            else
            {
                return repository.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.ORDER_LINE_ID == lineId).Count();
            }
        }













    }
}
