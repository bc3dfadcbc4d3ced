/*
 * Compares ERP stock with warehouse stock and stores one erp_inv_compare_detail per distinct group
 * key. Execute stops when no ERP rows have been pulled or when the compare header is already
 * marked complete. It then builds WMS rows from the inventory view and ERP rows from the pulled
 * records, each grouped into a dictionary by the configured group fields. Keys from both sides are
 * joined, and a key found on both sides yields one row carrying both sides' values. The header,
 * compare set, field settings and ERP rows all come through relatedData, so the processor keeps no
 * data of its own beyond its services.
 */
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.ModelDTO.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.QueryCondition;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Inv.InvCompare
{
    public partial class CompareProcessor
    {
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private ICacheInvCompareRelatedData relatedData;
        private BaseService baseService;

        public CompareProcessor(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork, ICacheInvCompareRelatedData relatedData, BaseService baseService)
        {
            this.repo = repo;
            this.unitOfWork = unitOfWork;
            this.relatedData = relatedData;
            this.baseService = baseService;
        }

        /// <summary>
        /// Each access calls relatedData again; nothing is stored in this class.
        /// </summary>
        private erp_inv_compare InvCompare => relatedData.GetInvCompare();
        private erp_inv_compare_set CompareSet => relatedData.GetCompareSet();
        private List<erp_inv_compare_field_set> CompareFieldSets => relatedData.GetCompareFieldSets();
        private List<erp_inv_compare_erp_inv> ERPInvs => relatedData.GetERPInvs();


        public void Execute()
        {
            // Both checks run before any row is built, so a failing check leaves nothing inserted
            // and the status unchanged.
            CheckERPInvExist();
            CheckIsCompared();

            var compareResult = BuildCompareDetails();

            unitOfWork.Insert(compareResult);

            // Marking the header complete is what makes CheckIsCompared reject a later run on the
            // same header.
            InvCompare.STATUS = InvCompareStatus.执行完成.Ordinal();
        }

        private List<erp_inv_compare_detail> BuildCompareDetails()
        {
            var wmsInvs = BuildWMSInvs();
            var erpInvs = BuildERPInvs();

            // The union holds every key seen on either side, so stock present only in the WMS or
            // only in ERP still gets a row.
            var keys = wmsInvs.Keys.Union(erpInvs.Keys).ToList();

            var erpFields = GetERPFields();

            // First cannot throw here because Execute calls CheckERPInvExist before this method;
            // every detail takes the created date of the first pulled ERP row as its sync date.
            var syncDate = ERPInvs.First().CREATED_DATE;

            var compareResult = new List<erp_inv_compare_detail>();

            foreach (var key in keys)
            {
                erp_inv_compare_detail detail = null;
                // When a key is on both sides the WMS row is kept and Extend is called on it with
                // the ERP row and the ERP-prefixed property names from GetERPFields; an ERP-only
                // key uses the ERP row as it was grouped.
                if (wmsInvs.ContainsKey(key))
                {
                    detail = wmsInvs[key];
                }

                if (erpInvs.ContainsKey(key))
                {
                    if (detail == null)
                    {
                        detail = erpInvs[key];
                    }
                    else
                    {
                        detail.Extend(erpInvs[key], null, fields: erpFields);
                    }
                }

                // A new GUID is given even to rows taken straight from the grouped dictionaries.
                detail.GUID = CommonMethod.GenerateGUID();
                detail.SYNC_DATE = syncDate;
                baseService.AutoFillModelData(detail);

                compareResult.Add(detail);
            }

            return compareResult;
        }

        private Dictionary<string, erp_inv_compare_detail> BuildERPInvs()
        {
            // ERP_GROUP_FIELD is a comma-separated list of property names, e.g. "OWNER_ID,SKU_ID"
            // gives two group fields; CreateCompareSet requires it to be non-empty.
            var groupFields = CompareSet.ERP_GROUP_FIELD.Split(",").ToList();
            var projectFields = CompareFieldSets
                .Select(x => x.ERP_COMPARE_FIELD)
                .ToList();
            // ERP_INV_QTY is added so the quantity goes through the grouping along with each
            // configured ERP compare field.
            projectFields.Add(nameof(erp_inv_compare_detail.ERP_INV_QTY));

            var convert = new DynamicMultiGroup<erp_inv_compare_erp_inv, erp_inv_compare_detail>(groupFields, GetFirstFields(), projectFields);
            return convert.GroupToDictionary(ERPInvs);
        }

        private Dictionary<string, erp_inv_compare_detail> BuildWMSInvs()
        {
            var wmsInvs = GenerateWMSCompareInvs();


            // With no non-zero stock lines the WMS side is empty and every key comes from ERP.
            if (!wmsInvs.Any())
            {
                return new Dictionary<string, erp_inv_compare_detail>();
            }

            var groupFields = CompareSet.WMS_GROUP_FIELD
                .Split(",")
                .Select(x =>
                {
                    // EXTERNAL_LOT in the WMS group setting is replaced by the name LOT before
                    // grouping; every other name is used as written.
                    return x == nameof(lot_attribute.EXTERNAL_LOT) ? "LOT" : x;
                })
                .ToList();
            var projectFields = CompareFieldSets
                .Select(x => x.WMS_COMPARE_FIELD)
                .ToList();
            projectFields.Add(nameof(erp_inv_compare_detail.WMS_INV_QTY));

            var convert = new DynamicMultiGroup<erp_inv_compare_detail, erp_inv_compare_detail>(groupFields, GetFirstFields(), projectFields);
            return convert.GroupToDictionary(wmsInvs);
        }


        /// <summary>
        /// The warehouse stock as compare rows, one a stock line (vinventory, whose lot columns give the factory code and
        /// storage location): its owner, SKU and name, and its quantity as WMS_INV_QTY, which BuildWMSInvs sums by the
        /// set's WMS_GROUP_FIELD. A compare field with a stock constraint (BuildCompareFieldDTO) takes the quantity of
        /// the lines that meet it, 0 for the others.
        /// </summary>
        private List<erp_inv_compare_detail> GenerateWMSCompareInvs()
        {
            // A field whose WMS_COMPARE_FIELD names no property of erp_inv_compare_detail has a
            // null Prop and is dropped here.
            var fields = BuildCompareFieldDTO().Where(x => x.Prop != null).ToList();
            var result = new List<erp_inv_compare_detail>();
            // Only lines with a non-zero quantity are read, and all of them are loaded into memory
            // before the loop.
            foreach (var inv in repo.GetQueryableByQuery<vinventory>(x => x.INV_QTY != 0).ToList())
            {
                var detail = new erp_inv_compare_detail
                {
                    OWNER_ID = inv.OWNER_ID,
                    SKU_ID = inv.SKU_ID,
                    SKU_NAME = inv.SKU_NAME,
                    FACTORY_CODE = inv.FACTORY_CODE,
                    STORAGE_LOCATION = inv.STORAGE_LOCATION,
                    WMS_INV_QTY = inv.INV_QTY
                };
                foreach (var field in fields)
                {
                    // The constraint is tested per line by running its query over a one-item
                    // sequence; e.g. a line of 12 that matches gets 12 in that field, and a line
                    // that does not match gets 0.
                    field.Prop.SetValue(detail, new[] { inv }.AsQueryable().Where(field.InvQuery).Any() ? inv.INV_QTY : 0m);
                }
                result.Add(detail);
            }
            return result;
        }

        private List<WMSCompareFieldDTO> BuildCompareFieldDTO()
        {
            // Only field settings with a WMS constraint id take part in this path.
            var wmsCompareFields = CompareFieldSets
                .Where(x => !string.IsNullOrEmpty(x.WMS_INV_CONSTRAINT_ID))
                .ToList();
            if (!wmsCompareFields.Any())
            {
                return new List<WMSCompareFieldDTO>();
            }

            var constraintIds = wmsCompareFields.Select(x => x.WMS_INV_CONSTRAINT_ID).ToList();
            // One query fetches the detail rows for all the constraint ids at once; the loop below
            // splits them per field.
            var constraintDetails = repo.GetByQuery<constraints_detail>(x => constraintIds.Contains(x.CONSTRAINT_ID));
            if (!constraintDetails.Any())
            {
                return new List<WMSCompareFieldDTO>();
            }

            var resultList = new List<WMSCompareFieldDTO>();

            foreach (var item in wmsCompareFields)
            {
                var details = constraintDetails
                        .Where(x => x.CONSTRAINT_ID == item.WMS_INV_CONSTRAINT_ID)
                        .ToList();

                // A field whose constraint id has no detail rows is skipped instead of being given
                // an empty rule set.
                if (details.Any())
                {
                    resultList.Add(new WMSCompareFieldDTO()
                    {
                        Prop = typeof(erp_inv_compare_detail).GetProperty(item.WMS_COMPARE_FIELD),
                        InvQuery = details.ToRuleSetValue().ToSearchQuery()
                    });
                }
            }

            return resultList;
        }

        /// <summary>
        /// The same five fields are passed to both groupings, ERP and WMS.
        /// </summary>
        private List<string> GetFirstFields()
        {
            return new List<string>() { nameof(erp_inv_compare_detail.FACTORY_CODE), nameof(erp_inv_compare_detail.STORAGE_LOCATION), nameof(erp_inv_compare_detail.OWNER_ID), nameof(erp_inv_compare_detail.SKU_ID), nameof(erp_inv_compare_detail.SKU_NAME) };
        }

        /// <summary>
        /// Every property starting with ERP, ERP_INV_QTY included, is named here and passed to
        /// Extend when a key is on both sides.
        /// </summary>
        private string[] GetERPFields()
        {
            return typeof(erp_inv_compare_detail).GetProperties()
                .Where(x => x.Name.StartsWith("ERP"))
                .Select(x => x.Name)
                .ToArray();
        }


        private void CheckERPInvExist()
        {
            if (!ERPInvs.Any())
            {
                throw new BusinessException("请先获取ERP库存信息");
            }

        }

        private void CheckIsCompared()
        {
            if (InvCompare.STATUS == InvCompareStatus.执行完成.Ordinal())
            {
                throw new BusinessException("库存已执行过比对");
            }
        }

    }

    /// <summary>
    /// Pairs a detail property with the stock query whose matching lines fill it; built by
    /// BuildCompareFieldDTO and read in GenerateWMSCompareInvs.
    /// </summary>
    public class WMSCompareFieldDTO
    {
        public System.Reflection.PropertyInfo Prop { get; set; }

        public QueryModel InvQuery { get; set; }
    }
}
