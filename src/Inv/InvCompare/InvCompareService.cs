/*
 * Maintains the stock comparison setup and reads its results. Each create method validates the
 * edit DTO, maps it to an entity, gives it a new GUID and standard fields, and inserts it through
 * the unit of work; a new compare header starts as 未比对. For a field setting, the WMS constraint
 * details are created first and their id is written back to the DTO before mapping. Deleting a
 * field setting also removes its constraint details, while compare headers and compare sets are
 * removed all at once. Search can limit results to lines whose ERP and WMS quantities differ.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;

namespace SCM.WMS7.Service.Inv.InvCompare
{
    public partial class InvCompareService
    {
        CrudRepositoryBase repo;
        UnitOfWorkWrap<scmwmsContext> unitOfWork;
        BaseService baseService;
        IConstraintService constraintService;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public InvCompareService(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork, BaseService baseService, IConstraintService constraintService)
        {
            this.repo = repo;
            this.unitOfWork = unitOfWork;
            this.baseService = baseService;
            this.constraintService = constraintService;
        }

        public List<erp_inv_compare_detail> Search(SearchParameters searchParameters, bool isOnlyDiff = false)
        {
            // The difference filter is added on top of the caller's search, so paging is done here
            // instead of by GetByPage.
            if (isOnlyDiff)
            {
                var queryable = repo.GetQueryableByQuery<erp_inv_compare_detail>(searchParameters)
                    .Where(BuildDiffCondition());

                // The total is counted before Skip and Take, so it covers all differing rows, not
                // just the current page.
                searchParameters.PageInfo.TotalCount = queryable.Count();

                if (string.IsNullOrEmpty(searchParameters.PageInfo.SortField))
                {
                    // Without a caller sort the newest rows come first; the sort text is parsed by
                    // System.Linq.Dynamic.Core and is also written back into the caller's
                    // PageInfo.
                    searchParameters.PageInfo.SortField = $"{nameof(erp_inv_compare_detail.CREATED_DATE)} DESC";
                }
                // CurrentPage counts from 1: with PageSize 20 and CurrentPage 3 the query skips 40
                // rows and takes the next 20.
                return queryable.OrderBy(searchParameters.PageInfo.SortField)
                    .Skip(searchParameters.PageInfo.PageSize * (searchParameters.PageInfo.CurrentPage - 1))
                    .Take(searchParameters.PageInfo.PageSize)
                    .ToList();
            }

            return repo.GetByPage<erp_inv_compare_detail>(searchParameters).ToList();
        }

        /// <summary>
        /// The difference filter: lines whose ERP and WMS quantities are not equal.
        /// </summary>
        private System.Linq.Expressions.Expression<System.Func<erp_inv_compare_detail, bool>> BuildDiffCondition()
        {
            // Returned as an expression tree so the queryable's provider can translate the
            // comparison into the query.
            return d => d.ERP_INV_QTY != d.WMS_INV_QTY;
        }

        public List<erp_inv_compare_erp_inv> SearchERPInvs(SearchParameters searchParameters)
        {
            return repo.GetByPage<erp_inv_compare_erp_inv>(searchParameters).ToList();
        }

        public erp_inv_compare_set GetCompareSet()
        {
            // The filter matches every row that has a GUID, so no particular set is chosen by a
            // key.
            return repo.Get<erp_inv_compare_set>(x => x.GUID != null);
        }

        public List<erp_inv_compare_field_set> GetCompareFieldSets()
        {
            return repo.GetByQuery<erp_inv_compare_field_set>(x => x.GUID != null);
        }

        public erp_inv_compare_field_set GetCompareFieldSet(string erpInvField)
        {
            // A field setting is looked up by its ERP field name, which DeleteCompareFieldSet uses
            // as the key.
            return repo.Get<erp_inv_compare_field_set>(x => x.ERP_COMPARE_FIELD == erpInvField);
        }

        public void CreateInvCompare(ERPInvCompareEditDTO editDTO)
        {
            var model = WmsAutoMapper.Mapper.Map<erp_inv_compare>(editDTO);
            model.GUID = CommonMethod.GenerateGUID();
            // Starting as 未比对 lets CompareProcessor run on the new header, because it rejects only
            // headers marked 执行完成.
            model.STATUS = InvCompareStatus.未比对.Ordinal();
            baseService.AutoFillModelData(model);
            unitOfWork.Insert(model);
        }

        public void CreateCompareSet(ERPInvCompareSetEditDTO editDTO)
        {
            CheckRequired(editDTO);

            var model = WmsAutoMapper.Mapper.Map<erp_inv_compare_set>(editDTO);
            model.GUID = CommonMethod.GenerateGUID();
            baseService.AutoFillModelData(model);
            unitOfWork.Insert(model);
        }

        public void CreateCompareFieldSet(ERPInvCompareFieldSetEditDTO editDTO)
        {
            CheckRequired(editDTO);

            // Must run before mapping, because it writes WMS_INV_CONSTRAINT_ID onto the DTO.
            GenerateConstraint(editDTO);

            var model = WmsAutoMapper.Mapper.Map<erp_inv_compare_field_set>(editDTO);
            model.GUID = CommonMethod.GenerateGUID();
            baseService.AutoFillModelData(model);
            unitOfWork.Insert(model);
        }

        public void DeleteInvCompare()
        {
            // Removes every compare header, not one chosen by a key.
            unitOfWork.DeleteAll<erp_inv_compare>();
        }

        public void DeleteCompareSet()
        {
            unitOfWork.DeleteAll<erp_inv_compare_set>();
        }

        public void DeleteCompareFieldSet(string erpInvField)
        {
            var model = GetCompareFieldSet(erpInvField);
            if (model != null)
            {
                unitOfWork.Delete(model);

                // A field setting without a constraint id has no constraint details to remove.
                if (!string.IsNullOrEmpty(model.WMS_INV_CONSTRAINT_ID))
                {
                    constraintService.DeleteDetails(model.WMS_INV_CONSTRAINT_ID);
                }
            }
        }

        private void GenerateConstraint(ERPInvCompareFieldSetEditDTO editDTO)
        {
            // Cleared first so an id sent by the caller is never kept; it is set again only when
            // details are given.
            editDTO.WMS_INV_CONSTRAINT_ID = null;
            if (editDTO.WMSInvConstraintDetails != null && editDTO.WMSInvConstraintDetails.Any())
            {
                // The id is generated from the prefix ERP-INVCOMPARE and the ERP field name, and
                // every detail is stamped with it.
                var constraintId = constraintService.GenerateConstraintId("ERP-INVCOMPARE", editDTO.ERP_COMPARE_FIELD);

                var tableList = new[] { typeof(lot_attribute) };
                foreach (var item in editDTO.WMSInvConstraintDetails)
                {
                    item.CONSTRAINT_ID = constraintId;
                    // Each detail's table name is resolved from its TABLE_FIELD, and lot_attribute
                    // is the only table searched.
                    item.TABLE_NAME_SC = CommonMethod.GetDBTableName(item.TABLE_FIELD, tableList);
                }

                constraintService.CreateDetails(editDTO.WMSInvConstraintDetails);
                editDTO.WMS_INV_CONSTRAINT_ID = constraintId;
            }
        }

        /// <summary>
        /// The checks run in a fixed order and stop at the first empty value, so each call reports
        /// only one missing field.
        /// </summary>
        private void CheckRequired(ERPInvCompareSetEditDTO editDTO)
        {
            if (string.IsNullOrEmpty(editDTO.ERP_REQUEST_URL))
            {
                throw new ExceptionEx.BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("ERP_REQUEST_URL")));
            }


            if (string.IsNullOrEmpty(editDTO.ERP_REQUEST_PARAMETER))
            {
                throw new ExceptionEx.BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("ERP_REQUEST_PARAMETER")));
            }

            if (string.IsNullOrEmpty(editDTO.ERP_FIELD_MAPPING))
            {
                throw new ExceptionEx.BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("ERP_FIELD_MAPPING")));
            }

            if (string.IsNullOrEmpty(editDTO.ERP_GROUP_FIELD))
            {
                throw new ExceptionEx.BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("ERP_GROUP_FIELD")));
            }

            if (string.IsNullOrEmpty(editDTO.WMS_GROUP_FIELD))
            {
                throw new ExceptionEx.BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("WMS_GROUP_FIELD")));
            }
        }

        /// <summary>
        /// Both the ERP and WMS field names are required, because CompareProcessor reads both of
        /// them.
        /// </summary>
        private void CheckRequired(ERPInvCompareFieldSetEditDTO editDTO)
        {
            if (string.IsNullOrEmpty(editDTO.ERP_COMPARE_FIELD))
            {
                throw new ExceptionEx.BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("ERP_COMPARE_FIELD")));
            }

            if (string.IsNullOrEmpty(editDTO.WMS_COMPARE_FIELD))
            {
                throw new ExceptionEx.BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("WMS_COMPARE_FIELD")));
            }
        }

    }
}
