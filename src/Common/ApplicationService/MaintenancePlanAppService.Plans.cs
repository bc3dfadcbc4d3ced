/*
 * Creates, edits and deletes maintenance plans along with their SKU constraint details, resolving
 * the plan service and the constraint service from Unity on each call. Create and Edit follow one
 * flow. When constraint details are supplied, a new "MP-SKU" constraint id is generated from the
 * plan id and stamped on every detail. Each detail also gets a table name looked up among five
 * sku-related entity types, the details are saved, and only then is the plan written and the unit
 * of work committed. Delete handles each id on its own and commits it separately.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.Framework.CacheProvider;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inv;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class MaintenancePlanAppService : AppServiceBase
    {
        public MaintenancePlanAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork,
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// The constraint id is set on data before mailService.Create runs, so the plan is saved
        /// already pointing at its details, and nothing here is committed until the single Commit
        /// at the end.
        /// </summary>
        public void Create(MaintenancePlanEditDTO data)
        {
            var mailService = Unity.Resolve<MaintenancePlanService>();
            var constraintService = Unity.Resolve<ConstraintService>();
            if (!StringHelper.IsEmpty(data.SkuConstraintDetails))
            {
                //主数约束生成
                data.SKU_CONSTRAINT_ID = constraintService.GenerateConstraintId("MP-SKU", data.MAINTENANCE_PLAN_ID);
                // GetDBTableName looks up each detail's TABLE_FIELD against only these five entity
                // types to fill TABLE_NAME_SC.
                var tableArr = new Type[]
                {
                    typeof(sku),
                    typeof(sku_udf),
                    typeof(sku_rule),
                    typeof(sku_alias),
                    typeof(sku_barcode)
                };
                foreach (var item in data.SkuConstraintDetails)
                {
                    item.CONSTRAINT_ID = data.SKU_CONSTRAINT_ID;
                    item.TABLE_NAME_SC = CommonMethod.GetDBTableName(item.TABLE_FIELD, tableArr);
                }
                constraintService.CreateDetails(data.SkuConstraintDetails);
            }
            mailService.Create(data);
            this.Commit();
        }


        public void Edit(MaintenancePlanEditDTO data)
        {
            var mailService = Unity.Resolve<MaintenancePlanService>();
            var constraintService = Unity.Resolve<ConstraintService>();
            //约束重构
            constraintService.DeleteDetails(data.SKU_CONSTRAINT_ID);
            if (!StringHelper.IsEmpty(data.SkuConstraintDetails))
            {
                //主数约束生成
                data.SKU_CONSTRAINT_ID = constraintService.GenerateConstraintId("MP-SKU", data.MAINTENANCE_PLAN_ID);
                var tableArr = new Type[]
                {
                    typeof(sku),
                    typeof(sku_udf),
                    typeof(sku_rule),
                    typeof(sku_alias),
                    typeof(sku_barcode)
                };
                foreach (var item in data.SkuConstraintDetails)
                {
                    item.CONSTRAINT_ID = data.SKU_CONSTRAINT_ID;
                    item.TABLE_NAME_SC = CommonMethod.GetDBTableName(item.TABLE_FIELD, tableArr);
                }
                constraintService.CreateDetails(data.SkuConstraintDetails);
            }
            mailService.Edit(data);
            this.Commit();
        }

        /// <summary>
        /// 可能部分删除
        /// </summary>
        public List<SyncResult> Delete(List<string> ids)
        {
            var result = new List<SyncResult>();
            var mailService = Unity.Resolve<MaintenancePlanService>();
            var constraintService = Unity.Resolve<ConstraintService>();
            // An id with no stored plan is skipped without a result entry. A failure is logged and
            // recorded as N while the loop continues, so the list can mix Y and N and be shorter
            // than ids.
            foreach (var item in ids)
            {
                try
                {
                    var dataModel = mailService.Get(item);
                    if (dataModel == null) continue;
                    // The constraint and its details are removed by the id read from the stored
                    // plan, before the plan row itself.
                    constraintService.Delete(dataModel.SKU_CONSTRAINT_ID);
                    constraintService.DeleteDetails(dataModel.SKU_CONSTRAINT_ID);
                    mailService.Delete(item);
                    this.Commit();
                    result.Add(new SyncResult
                    {
                        IS_OK = "Y",
                        DATA_ID = item
                    });
                }
                catch (Exception e)
                {
                    LogExExt.LogFullException("MaintenancePlanAppService-Delete", e);
                    result.Add(new SyncResult
                    {
                        IS_OK = "N",
                        DATA_ID = item,
                        ERROR_MSG = e.Message
                    });
                }
            }

            return result;
        }
    }
}
