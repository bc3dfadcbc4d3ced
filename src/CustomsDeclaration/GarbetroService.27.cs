using Quantum.Applications.WMS.Model;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.BaseClass.Model;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.CrossDock;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.RF;
using SCM.Wms6.Service.WmsService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, SCM.WMS7.Service.IService.IGarbetroService, SCM.WMS7.Service.Common.ApplicationService.IAppService
    {
        private DefaultLambdaExpression<inv_count_detail> BuildInvcountDetailLambda()
        {
            // Every filter is scoped to the current count and detail type. The scan fields below
            // narrow it further only when they have a value.
            DefaultLambdaExpression<inv_count_detail> lambdaParas = new DefaultLambdaExpression<inv_count_detail>(n => n.INVCOUNT_ID == this._invcountId && n.INVCOUNT_DETAIL_TYPE == this._invcountDetailType);

            if (!string.IsNullOrEmpty(this._scanInfo.receiptid))
            {
                lambdaParas.Append("RECEIPT_ID", this._scanInfo.receiptid);
            }
            if (!string.IsNullOrEmpty(this._scanInfo.externallot))
            {
                lambdaParas.Append("EXTERNAL_LOT", this._scanInfo.externallot);
            }
            if (!string.IsNullOrEmpty(this._scanInfo.skuproperty))
            {
                lambdaParas.Append("SKU_PROPERTY", this._scanInfo.skuproperty);
            }
            if (!string.IsNullOrEmpty(this._loc))
            {
                lambdaParas.Append("LOC", this._loc);
            }
            if (!string.IsNullOrEmpty(this._scanInfo.skuid))
            {
                lambdaParas.Append("SKU_ID", this._scanInfo.skuid);
            }
            if (!string.IsNullOrEmpty(this._scanInfo.lpnId))
            {
                lambdaParas.Append("LPN_ID", this._scanInfo.lpnId);
            }
            if (!string.IsNullOrEmpty(this._scanInfo.lot))
            {
                lambdaParas.Append("LOT", this._scanInfo.lot);
            }
            if (!string.IsNullOrEmpty(this._scanInfo.keylot))
            {
                lambdaParas.Append("KEY_LOT", this._scanInfo.keylot);
            }
            // Dates are compared only when present. A null date puts no constraint on the query.
            if (this._scanInfo.producedate != null)
            {
                lambdaParas.Append("PRODUCE_DATE", this._scanInfo.producedate);
            }
            if (this._scanInfo.expiredate != null)
            {
                lambdaParas.Append("EXPIRE_DATE", this._scanInfo.expiredate);
            }
            // The lot attributes use Contains, not the equality Append used for the fields above.
            if (!string.IsNullOrEmpty(this._scanInfo.lotattr01))
            {
                lambdaParas.Contains("LOT_ATTR01", this._scanInfo.lotattr01);
            }
            if (!string.IsNullOrEmpty(this._scanInfo.lotattr02))
            {
                lambdaParas.Contains("LOT_ATTR02", this._scanInfo.lotattr02);
            }
            if (!string.IsNullOrEmpty(this._scanInfo.lotattr03))
            {
                lambdaParas.Contains("LOT_ATTR03", this._scanInfo.lotattr03);
            }
            if (!string.IsNullOrEmpty(this._scanInfo.lotattr04))
            {
                lambdaParas.Contains("LOT_ATTR04", this._scanInfo.lotattr04);
            }
            if (!string.IsNullOrEmpty(this._scanInfo.lotattr05))
            {
                lambdaParas.Contains("LOT_ATTR05", this._scanInfo.lotattr05);
            }
            if (!string.IsNullOrEmpty(this._scanInfo.lotattr06))
            {
                lambdaParas.Contains("LOT_ATTR06", this._scanInfo.lotattr06);
            }
            if (!string.IsNullOrEmpty(this._scanInfo.lotattr07))
            {
                lambdaParas.Contains("LOT_ATTR07", this._scanInfo.lotattr07);
            }
            if (!string.IsNullOrEmpty(this._scanInfo.lotattr08))
            {
                lambdaParas.Contains("LOT_ATTR08", this._scanInfo.lotattr08);
            }
            if (!string.IsNullOrEmpty(this._scanInfo.lotattr09))
            {
                lambdaParas.Contains("LOT_ATTR09", this._scanInfo.lotattr09);
            }
            if (!string.IsNullOrEmpty(this._scanInfo.lotattr10))
            {
                lambdaParas.Contains("LOT_ATTR10", this._scanInfo.lotattr10);
            }
            if (!string.IsNullOrEmpty(this._scanInfo.lotattr11))
            {
                lambdaParas.Contains("LOT_ATTR11", this._scanInfo.lotattr11);
            }
            if (!string.IsNullOrEmpty(this._scanInfo.lotattr12))
            {
                lambdaParas.Contains("LOT_ATTR12", this._scanInfo.lotattr12);
            }
            if (!string.IsNullOrEmpty(this._scanInfo.lotattr13))
            {
                lambdaParas.Contains("LOT_ATTR13", this._scanInfo.lotattr13);
            }
            if (!string.IsNullOrEmpty(this._scanInfo.lotattr14))
            {
                lambdaParas.Contains("LOT_ATTR14", this._scanInfo.lotattr14);
            }
            if (!string.IsNullOrEmpty(this._scanInfo.lotattr15))
            {
                lambdaParas.Contains("LOT_ATTR15", this._scanInfo.lotattr15);
            }
            return lambdaParas;
        }

#if CANNOT_COMPILE // never called; InvCountDetailTaskFinished (what closing a count task's lines sets) is written nowhere in the tree
        public void ExecInvCountDetailTaskFinished()
        {
            this.SetInvCount();

            this.CheckInvcountExist();
            List<InventoryDTO> invs = new List<InventoryDTO>();
            // First-count inventory is read before the transaction opens, so only the writes run
            // inside it.
            if (_invcountDetailType == "FST")
            {
                invs = this.RandomInvCountSerachNoExecInv(false);
            }
            using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // First-count lines are generated only when inventory was found. With an empty
                    // result, the task is still closed.
                    if (_invcountDetailType == "FST" && invs.Any())
                    {
                        this._invInfoService.GenFirstCountDetail(_invcountId, _invCount.OWNER_ID, null, null, invs);
                    }
                    this.InvCountDetailTaskFinished();
                    // Pending unit-of-work changes are saved first and then the database
                    // transaction is committed. A failure at either step rolls back the generated
                    // lines and the task close together.
                    this._unitofWork.Commit(true);
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    transaction.Rollback();
                    // Only the message is kept, so the original exception type and stack trace are
                    // lost to callers.
                    throw new BusinessException(e.Message);
                }
            }
        }
#endif

        public shipping_container GetShippingContainerByCartonNo(QueryModel query = null)
        {
            this.CheckCarton();
            // The carton number is first matched against SCONTAINER_UDF2, with the optional query
            // applied. It is then tried as the container ID, and that second lookup ignores the
            // query.
            var result = this._repo.GetQueryableByQuery<shipping_container>(q => q.SCONTAINER_UDF2 == this._cartonNo);
            if (query != null)
            {
                result = result.Where(query);
            }
            this._shippingContainer = result.FirstOrDefault();
            if (this._shippingContainer == null)
            {
                this._shippingContainer = this._repo.Get<shipping_container>(q => q.SHIPPING_CONTAINER_ID == this._cartonNo);
            }

            if (this._shippingContainer == null)
            {
                // Neither key matched, so the lookup fails with a business error naming the
                // carton.
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000096"), this._cartonNo));
            }

            return this._shippingContainer;
        }

        private IQueryable<shipping_container> GetShippingContainerSearch(QueryModel query = null, string cartonNo = null)
        {
            // With no query given, only containers in pick, review, load or their partial states
            // are returned.
            if (query == null)
            {
                query = new QueryModel()
                {
                    Items = new List<ConditionItem>() {
                        new ConditionItem(){ Field="STATUS", Method= QueryMethod.Contains,Value=new int[]{ShippingContainerStatus.Pick,ShippingContainerStatus.PartReview,ShippingContainerStatus.Review,ShippingContainerStatus.PartLoad,ShippingContainerStatus.Load}}
                    }
                };
            }

            // An empty carton number falls back to the one held by the service.
            if (string.IsNullOrEmpty(cartonNo))
            {
                cartonNo = this._cartonNo;
            }
            IQueryable<shipping_container> queryable = null;
            // Matching on SCONTAINER_UDF2 takes priority. The search falls back to
            // SHIPPING_CONTAINER_ID only when no UDF2 row passes the filter, so results from the
            // two keys are never mixed.
            if (this._repo.GetQueryableByQuery<shipping_container>(q => q.SCONTAINER_UDF2 == cartonNo).Where(query).Any())
            {
                queryable = this._repo.GetQueryableByQuery<shipping_container>(q => q.SCONTAINER_UDF2 == cartonNo).Where(query);
            }
            else
            {
                queryable = this._repo.GetQueryableByQuery<shipping_container>(q => q.SHIPPING_CONTAINER_ID == cartonNo).Where(query);
            }
            return queryable;
        }

        public List<ShippingContainerQueryDTO> GetShippingContainersByCartonNo(QueryModel query = null, string skuId = "")
        {
            this.CheckCarton();
            var result = GetShippingContainerSearch(query);
            var dto = WmsAutoMapper.Mapper.Map<List<shipping_container>, List<ShippingContainerQueryDTO>>(result.ToList());
            if (dto == null || !dto.Any())
            {
                return new List<ShippingContainerQueryDTO>();
            }
            var Ids = dto.Select(s => s.SHIPPING_CONTAINER_ID).ToList();
            // The SKU filter runs in memory, after every detail row of the matched containers has
            // been loaded.
            var datails = this._repo.GetByQuery<shipping_container_detail>(q => Ids.Contains(q.SHIPPING_CONTAINER_ID));
            if (!string.IsNullOrEmpty(skuId))
            {
                datails = datails.Where(p => p.SKU_ID == skuId).ToList();
            }

            // SKUs and SKU UDFs are cached per owner, and every pack is registered before the
            // detail loop. Init and GetPack below depend on that registration.
            var Groups = datails.GroupBy(g => g.OWNER_ID);

            var packIds = new List<string>();
            foreach (var p in Groups)
            {
                this._cacheOwnerInfo.AddSkus(p.Key, p.Select(s => s.SKU_ID).Distinct().ToArray());
                this._cacheOwnerInfo.AddSkuUdfs(p.Key, p.Select(s => s.SKU_ID).Distinct().ToArray());
                packIds.AddRange(this._cacheOwnerInfo.GetSkus(p.Key).Select(s => s.PACK_ID).Distinct().ToList());
            }
            this._skuPackService.Register(packIds.Distinct().ToList());

            var detailGroups = datails.GroupBy(g => new { g.SHIPPING_CONTAINER_ID, g.OWNER_ID, g.SKU_ID });
            List<ShippingContainerDetailQueryDTO> detailDtos = new List<ShippingContainerDetailQueryDTO>();
            foreach (var g in detailGroups)
            {
                // Rows that share container, owner and SKU are merged into one line. Other fields
                // come from the first row, and REVIEW_QTY and SCONTAINER_QTY are summed over the
                // group. For example, two rows with quantities 4 and 6 give one line with 10.
                var tmp = WmsAutoMapper.Mapper.Map<shipping_container_detail, ShippingContainerDetailQueryDTO>(g.First());
                var sku = this._cacheOwnerInfo.GetSku(tmp.OWNER_ID, tmp.SKU_ID);
                if (sku == null)
                {
                    // Every detail SKU must exist in the owner cache. If one is missing, the whole
                    // query fails instead of skipping that line.
                    throw new Exception(string.Format(C.R("CustomsDeclaration_000097"), tmp.OWNER_ID, tmp.SKU_ID));
                }

                tmp.PACK_ID = sku.PACK_ID;
                var skuUdf = this._cacheOwnerInfo.GetSkuUdf(tmp.OWNER_ID, tmp.SKU_ID);
                if (skuUdf != null)
                {
                    // Once the UDF prefix is added, SKU_ID no longer matches the raw SKU. The sku
                    // and skuUdf lookups above use the raw value, so this assignment must stay
                    // after them.
                    tmp.SKU_ID = $"{skuUdf.SKU_UDF5}-{tmp.SKU_ID}";
                }
                this._skuPackService.Init(tmp.PACK_ID);
                tmp.PACK_QTY = this._skuPackService.GetPack("3", true).PACK_QTY;
                tmp.REVIEW_QTY = g.Sum(s => s.REVIEW_QTY);
                tmp.SCONTAINER_QTY = g.Sum(s => s.SCONTAINER_QTY);
                detailDtos.Add(tmp);
            }

            SysCodeSetting setting = new SysCodeSetting(SysCodeSetting.SHIPPING_CONTAINER_STATUS, this._unity);
            dto.ForEach(f =>
            {
                f = f.ToConvertValue<ShippingContainerQueryDTO>(true, 5);
                f.STATUS_DESC = setting != null ? setting.GetDetailName(f.STATUS.ToString()) : f.STATUS.ToString();
                f.Details = detailDtos.Where(w => w.SHIPPING_CONTAINER_ID == f.SHIPPING_CONTAINER_ID).ToList();
            });
            return dto;
        }
    }
}
