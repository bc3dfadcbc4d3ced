/*
 * Adds two SKU methods and a unit-of-measure service. BatchSaveSkuUdf looks up which owner/SKU
 * pairs already have a sku_udf row, removes those pairs from the input, then inserts and commits
 * one new row for each pair left. GetPackId chooses a SKU's pack from its owner-default sku_pack
 * row and otherwise uses the SKU's own PACK_ID. UomService passes each uom save, fetch, query and
 * delete to the injected BaseDataServiceEx.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Core;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.RuleSearch;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Extensions;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service
{
    public partial class SkuService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, ISkuService
    {
        public void BatchSaveSkuUdf(List<SkuIdInfo> skuIdInfos)
        {
            // Only the key pairs are projected and read untracked, since they serve only to filter
            // the input.
            var existSkuinfos = _crud.GetQueryableByQuery<sku_udf>().AsNoTracking().Where(SkuExtensions.BuildSkuIdInfoQueryModel(skuIdInfos))
                .Select(x => new SkuIdInfo { OWNER_ID = x.OWNER_ID, SKU_ID = x.SKU_ID }).ToList();
            if (!StringHelper.IsEmpty(existSkuinfos))
            {
                // Drops input pairs already stored, so the insert adds no row twice; for example,
                // input A, B, C with B stored leaves A and C.
                skuIdInfos = skuIdInfos.Where(s => !existSkuinfos.Any(e => e.OWNER_ID == s.OWNER_ID && e.SKU_ID == s.SKU_ID)).ToList();
            }

            if (StringHelper.IsEmpty(skuIdInfos))
            {
                return;
            }

            var query = skuIdInfos.Select(x =>
            {
                var skuudf = new sku_udf { OWNER_ID = x.OWNER_ID, SKU_ID = x.SKU_ID };
                // Only the two keys are set above, so the remaining model fields are filled here
                // before insert.
                AutoFillModelData(skuudf);
                return skuudf;
            });
            unitofWorkWrap.Insert(query.ToList());
            unitofWorkWrap.Commit();
        }

        public string GetPackId(string ownerId, string skuId)
        {
            var sku = _crud.GetByID<SCM.WMS7.Model.Models.sku>(ownerId, skuId);
            // An unknown SKU yields an empty string rather than null.
            if (sku == null)
            {
                return string.Empty;
            }

            // A pack row marked IS_OT_DEFAULT = "Y" takes priority over the pack stored on the SKU
            // itself.
            var skupacks = _crud.Get<sku_pack>(w => w.OWNER_ID == ownerId && w.SKU_ID == skuId && w.IS_OT_DEFAULT == "Y", false);
            if (skupacks != null)
            {
                return skupacks.PACK_ID;
            }

            return sku.PACK_ID;
        }

    }
    public class UomService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IUomService
    {
        private BaseDataServiceEx _baseDataEx;

        private Quantum.Framework.IWmsWorkContext _unity;

        /// <summary>
        /// 初始化类
        /// </summary>
        public UomService(BaseDataServiceEx baseDataEx, Quantum.Framework.IWmsWorkContext unity)
        {
            _baseDataEx = baseDataEx;
            _unity = unity;
        }

        /// <summary>
        /// Hides the base method: it first fills fields from the work context through CommonMethod,
        /// then runs the base fill.
        /// </summary>
        public new void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData<T>(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }

        public bool DeleteUomById(List<string> uomIDs)
        {
            // Deletes every uom whose UOM_ID is in the list, and reports true whatever was
            // removed.
            _baseDataEx.Delete<uom>(d => uomIDs.Contains(d.UOM_ID));
            return true;
        }

        public UomEditDTO GetUomEditDTOById(string uomId)
        {
            return _baseDataEx.GetEditModel<uom, UomEditDTO>(uomId);
        }

        public List<UomQueryDTO> GetUomQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<uom, UomQueryDTO>(seachParameters);
        }

        public bool SaveUom(UomEditDTO uomDto)
        {
            // UOM_ID is passed as the key for the save.
            _baseDataEx.SaveModel<uom, UomEditDTO>(uomDto, uomDto.UOM_ID);
            return true;
        }
    }
}
