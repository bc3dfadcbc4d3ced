/*
 * Provides business application services with helpers that store and remove constraint rules
 * through a ConstraintService resolved from the work context. Creation tags every detail DTO with
 * one id generated from the constraint type and the caller's key values. It fills in each detail's
 * table name and persists the details, then returns the id. Deletion removes each id's constraint
 * and then its details.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using Quantum.Framework.Core.StandardLib.Extension;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inventory;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 业务后台应用服务基类
    /// </summary>
    public class AppServiceBusinessBase : AppServiceBase
    {
        public AppServiceBusinessBase(IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// 创建限制规则
        /// </summary>
        /// <param name="contraintType"></param>
        /// <param name="ids"></param>
        /// <param name="constraintsDetails"></param>
        protected string CreateContraint(string contraintType, List<ConstraintsDetailEditDTO> constraintsDetails, params object[] ids)
        {
            // An empty detail list creates nothing and returns null, so callers must accept a null
            // constraint id.
            if (constraintsDetails.IsEmpty())
            {
                return null;
            }

            var contraintService = Unity.Resolve<ConstraintService>();
            var contraintId = contraintService.GenerateConstraintId(contraintType, ids);
            // Every detail gets the same id, so deleting that id later removes them together;
            // FIELD_TABLE comes from the detail's TABLE_FIELD and the table mapped from its
            // TABLE_NAME_SC.
            constraintsDetails.ForEach(f =>
            {
                f.CONSTRAINT_ID = contraintId;
                f.FIELD_TABLE = CommonMethod.GetDBTableName(f.TABLE_FIELD, DDLHelper.GetTableByDtoTableName(f.TABLE_NAME_SC));
            });

            var entities = contraintService.GenerateProcessData(constraintsDetails);
            contraintService.CreateDetails(entities);
            return contraintId;
        }

        /// <summary>
        /// 删除限制规则
        /// </summary>
        /// <param name="constraintIds"></param>
        protected void DeleteConstraints(List<string> constraintIds)
        {
            if (constraintIds.IsEmpty())
            {
                return;
            }

            var contraintService = Unity.Resolve<ConstraintService>();
            // Ids are handled one at a time in list order, removing the constraint before its
            // details.
            constraintIds.ForEach(f =>
            {
                contraintService.Delete(f);
                contraintService.DeleteDetails(f);
            });
        }

        /// <summary>
        /// 删除限制规则
        /// </summary>
        /// <param name="constraintId"></param>
        protected void DeleteConstraint(string constraintId)
        {
            // A null or empty id is ignored, which matches CreateContraint returning null for an
            // empty list.
            if (string.IsNullOrEmpty(constraintId))
            {
                return;
            }

            var contraintService = Unity.Resolve<ConstraintService>();
            contraintService.Delete(constraintId);
            contraintService.DeleteDetails(constraintId);
        }
    }
}
