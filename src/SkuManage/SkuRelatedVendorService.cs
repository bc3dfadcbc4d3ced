/*
 * Keeps vendor-to-SKU link rows for an owner, keyed by owner, SKU and vendor. Saving either
 * updates the matching row or inserts a new one, then applies the owner's default-data rules
 * through the processor and cached owner info resolved in the constructor, and commits. Deleting
 * turns a list of key triples into one dynamic query, removes every match, and reports the outcome
 * as a single result instead of throwing. Saving commits through _unitofWork, while deleting
 * deletes and commits through unitOfWorkWrap.
 */
using Quantum.Framework;

using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using SCM.WMS7.DTO.Other;
using System;
using System.Collections.Generic;
using System.Linq;

using Quantum.FrameWorkCore.WebUI;

using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.BaseClass.Service;
namespace SCM.WMS7.Service.SkuManage
{
    /// <summary>
    /// 供应商与商品的关联
    /// </summary>
    public class SkuRelatedVendorService : BaseService
    {

        IWmsWorkContext _unity;
        CrudRepositoryBase _repo;
        private UnitOfWork<scmwmsContext> _unitofWork;

        protected Common.CacheOwnerInfo ownerData;
        protected Common.Processor.DataDefaultRule.DataDefaultRuleSkuRelatedVendorProcessor dataDefaultSkuRelatedVendorProcessor;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public SkuRelatedVendorService(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWork<scmwmsContext> unitofWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this._unity = unity;
            this._repo = repo;
            this._unitofWork = unitofWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
            this.ownerData = unity.Resolve<Common.CacheOwnerInfo>();
            this.dataDefaultSkuRelatedVendorProcessor = unity.Resolve<Common.Processor.DataDefaultRule.DataDefaultRuleSkuRelatedVendorProcessor>();
        }
        IWmsWorkContext pubunity;


        /// <summary>
        /// 保存供应商与商品的关系表
        /// </summary>
        /// <param name="skuVendorDTO"></param>
        /// <returns></returns>
        public sku_related_vendor SaveSkuRelateVendor(SkuRelatedVendorEditDTO skuVendorDTO)
        {
            // The lookup uses the full composite key, so at most one existing row decides between
            // update and insert.
            var query = _repo.Get<sku_related_vendor>(p => p.OWNER_ID == skuVendorDTO.OWNER_ID && p.SKU_ID == skuVendorDTO.SKU_ID && p.VENDOR_ID == skuVendorDTO.VENDOR_ID);
            if (query != null)
            {
                //修改
                WmsAutoMapper.Mapper.Map(skuVendorDTO, query);
                // The fill runs after mapping, so the values it sets are not overwritten by the
                // DTO.
                AutoFillModelData(query);
                _repo.Update(query);
            }
            else
            {
                //新增
                query = new sku_related_vendor();
                WmsAutoMapper.Mapper.Map(skuVendorDTO, query);
                AutoFillModelData(query);
                _repo.Insert(query);

            }

            // Init loads the rules for this owner; when HasSetting is false, no defaults are
            // applied and the row is saved as mapped.
            dataDefaultSkuRelatedVendorProcessor.Init(query.OWNER_ID);
            if (dataDefaultSkuRelatedVendorProcessor.HasSetting)
            {
                // RegisterSku is called before BuildDTO, so the SKU is registered when the DTO is
                // built and handed to the processor.
                ownerData.RegisterSku(query.OWNER_ID, query.SKU_ID);
                dataDefaultSkuRelatedVendorProcessor.SetSkuData(ownerData.BuildDTO());

                dataDefaultSkuRelatedVendorProcessor.SetDataDefault(query);
            }
            // A single commit covers both the insert or update and any default values set on the
            // row.
            _unitofWork.Commit(true);

            return query;
        }

        public List<DTO.Other.SyncResult> DeteleSkuRelatedVendors(List<SkuRelatedVendorQueryDTO> srchDtos)
        {
            List<DTO.Other.SyncResult> toRe = new List<SyncResult>();
            try
            {
                QueryModel queryModel = new QueryModel();
                // The counter tags the three equality conditions of each entry with the same
                // OrGroup; two entries give six conditions, three tagged "x,1" and three tagged
                // "x,2".
                int i = 1;
                foreach (var item in srchDtos)
                {
                    queryModel.Items.Add(new ConditionItem() { Field = "OWNER_ID", Method = QueryMethod.Equals, Value = item.OWNER_ID, OrGroup = "x," + i.ToString() });
                    queryModel.Items.Add(new ConditionItem() { Field = "SKU_ID", Method = QueryMethod.Equals, Value = item.SKU_ID, OrGroup = "x," + i.ToString() });
                    queryModel.Items.Add(new ConditionItem() { Field = "VENDOR_ID", Method = QueryMethod.Equals, Value = item.VENDOR_ID, OrGroup = "x," + i.ToString() });
                    i += 1;
                }
                // With an empty input list there are no conditions, so the query never runs, items
                // stays null, and the not-found result is returned.
                List<sku_related_vendor> items = queryModel.Items.Any() ? _repo.GetQueryableByQuery<sku_related_vendor>(p => true).Where(queryModel).ToList() : null;
                if (items == null || items.Any() == false)
                {
                    toRe.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("没有符合条件的数据,请检查!") });
                    return toRe;
                }
                // All matched rows are deleted and committed together, through a different unit of
                // work from the one the save path uses.
                unitOfWorkWrap.Delete(items);
                unitOfWorkWrap.Commit();
                toRe.Add(new SyncResult() { IS_OK = "Y", ERROR_MSG = C.R("删除成功!") });
            }
            catch (Exception ex)
            {
                // Every path returns a list holding exactly one result; any exception from the
                // query, delete or commit becomes an "N" result carrying its message.
                toRe.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
            }
            return toRe;
        }
    }
}
