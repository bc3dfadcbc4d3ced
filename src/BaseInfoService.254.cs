/*
 * Reads warehouse base data (system code details, package details and unit conversions, lot
 * template details) through repositories, usually resolved per logical warehouse with
 * UnityTool.GetUnityContainer(ref wh). Each read method queries entity rows, maps them to query
 * DTOs with WmsAutoMapper, then adds lookups, localized text or ordering. The two package
 * conversion methods find the pack_detail row for a pack and unit and throw BusinessException when
 * it is missing or its quantity is zero. Only the injected crud fields used with CR are shared
 * across calls; every other repository is resolved again on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.LocalClass.LocalQueryDTO;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.RoleManage.DTO;
using Quantum.Framework;

namespace SCM.WMS7.Service
{
	/// <summary>
	/// 基础信息serve
	/// </summary>
	public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
	{
        #region 系统类型

        /// <summary>
        /// 动态查询系统字段
        /// </summary>
        /// <param name="searchParameter">查询参数</param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<SysCodeDetailQueryDTO> SearchSysCodeDetailDatas(SearchParameters searchParameter, WHConfigQueryDTO wh)
        {
            // wh is passed by ref, so the resolution step may replace the caller's warehouse
            // object.
            CrudRepositoryBase CrudRepositoryBase = UnityTool.GetUnityContainer(ref wh).Resolve<CrudRepositoryBase>();
            // Active rows are the default filter: IS_ACTIVE = "Y" is added only when the caller
            // supplied no IS_ACTIVE condition. A caller can pass its own IS_ACTIVE condition to
            // widen the result. The added condition stays in the caller's search parameters.
            if (searchParameter?.QueryModel?.Items?.Find(d => d.Field == "IS_ACTIVE") == null)
            {
                searchParameter?.QueryModel?.Items.Add(new ConditionItem() { Field = "IS_ACTIVE", Method = QueryMethod.Equal, Value = "Y" });
            }
            List<sys_code_detail> result = CrudRepositoryBase.GetByPage<sys_code_detail>(searchParameter).ToList();
            List<SysCodeDetailQueryDTO> list = new List<SysCodeDetailQueryDTO>();
            foreach (var s in result)
            {
                SysCodeDetailQueryDTO d = WmsAutoMapper.Mapper.Map<sys_code_detail, SysCodeDetailQueryDTO>(s);
                // The localized description replaces the mapped one only when R() returns
                // something other than the key itself. When R() gives back the key unchanged, the
                // stored description is kept.
                if (!string.IsNullOrEmpty(s.RESOURCE_KEY)
                && s.RESOURCE_KEY != s.RESOURCE_KEY.R())
                {
                    d.SYS_CODE_DESCR_CH = s.RESOURCE_KEY.R();
                }
                list.Add(d);
            }
            // The default order by type and then sequence applies only when no sort field is
            // given, and it sorts only the rows of the fetched page.
            if (string.IsNullOrWhiteSpace(searchParameter.PageInfo.SortField))
            {
                return list.OrderBy(o => o.SYS_CODE_TYPE).ThenBy(o => o.SEQ_NO).ToList();
            }
            return list;
        }


        public List<SyncResult> SaveSyscodedetail(SysCodeDetailEditDTO syscodedetail)
        {

            return new List<SyncResult>();
        }
        #endregion

        #region 包装信息




        #region 包装明细
        /// <summary>
        /// 按起止条件检索包装明细（可以为0，表示单位级还是箱级）
        /// </summary>
        /// <param name="packid">包装ID</param>
        /// <param name="wh">逻辑仓</param>
        /// <returns></returns>
        public List<PackDetailQueryDTO> GetPackDetailList(string packid, WHConfigQueryDTO wh)
        {
            CrudRepositoryBase CrudRepositoryBase = UnityTool.GetUnityContainer(ref wh).Resolve<CrudRepositoryBase>();
            // Rows with a zero or null PACK_QTY are left out, so only real pack levels are
            // returned.
            var model = CrudRepositoryBase.GetByQuery<pack_detail>(q => q.PACK_ID == packid && q.PACK_QTY > 0).ToList(); //添加大于0的条件
            var uomids = model.Where(x => !string.IsNullOrEmpty(x.UOM_ID)).Select(x => x.UOM_ID).ToList();
            // All unit names are fetched in one query and keyed by UOM_ID, so the loop below makes
            // no further database calls.
            var uoms = CrudRepositoryBase.GetByQuery<uom>(x => uomids.Contains(x.UOM_ID), true, false).ToDictionary(x => x.UOM_ID, x => x.UOM_NAME);

            List<PackDetailQueryDTO> result = new List<PackDetailQueryDTO>();
            foreach (var s in model)
            {
                PackDetailQueryDTO d = WmsAutoMapper.Mapper.Map<pack_detail, PackDetailQueryDTO>(s);
                ////继承中的类型转换
                d = d.ToConvertValue<PackDetailQueryDTO>(true, 5);
                if (!string.IsNullOrEmpty(s.UOM_ID))
                {
                    // A UOM_ID with no matching uom row leaves UOM_NAME at its default.
                    d.UOM_NAME = uoms.GetValueOrDefault(s.UOM_ID);
                }
                result.Add(d);
            }
            // Levels are returned ordered by PACK_LEVEL, whatever order the query produced.
            return result.OrderBy(o => o.PACK_LEVEL).ToList();
        }

        #endregion

        #region 包装
        /// <summary>
        /// 获取包装信息
        /// </summary>
        /// <param name="search">查询条件</param>
        /// <returns></returns>
        public List<PackQueryDTO> GetPacks(SearchParameters search)
        {
            // Unlike the other methods, this uses the injected pack crud through unity.CR and not
            // a warehouse-resolved container. It returns one page as described by search.
            List<pack> result = unity.CR(_packCrud).GetByPage(search).ToList();
            return WmsAutoMapper.Mapper.Map<List<pack>, List<PackQueryDTO>>(result);
        }

        /// <summary>
        /// 按起止条件检索包装明细'
        /// <example>目前出库生成包装明细 生成指定层包装数量时使用</example>
        /// </summary>
        /// <param name="packid">包装ID</param>
        /// <param name="uomid">需要转换单位</param>
        /// <param name="orginqty">原包装量</param>
        /// <param name="wh">逻辑仓</param>
        /// <returns></returns>
        public int GetPackagingConversionQty(string packid, string uomid, string orginqty, WHConfigQueryDTO wh)
        {
            CrudRepository<pack_detail> packdetailRepository = UnityTool.GetUnityContainer(ref wh).Resolve<CrudRepository<pack_detail>>();
            // Only the first row matching both pack and unit is used.
            var packDetail = packdetailRepository.GetByQuery(q => q.PACK_ID == packid && q.UOM_ID == uomid).FirstOrDefault();
            if (packDetail == null)
            {
                throw new BusinessException(string.Format("{0}{1}", packid, "未查找到对应的包装明细".R()));
            }

            if (packDetail.PACK_QTY==0)
            {
                throw new BusinessException("包装明细的单位数量为0".R());
            }
            // Returns how many whole units of uomid fit in orginqty, rounded down. For example,
            // orginqty "25" with PACK_QTY 12 gives 25 / 12 = 2.08, which floors to 2. An empty
            // orginqty counts as 0, and a non-numeric one makes decimal.Parse throw.
            return Convert.ToInt32(Math.Floor(decimal.Parse(string.IsNullOrEmpty(orginqty) ? "0" : orginqty) / Convert.ToDecimal(packDetail.PACK_QTY)));
        }


        /// <summary>
        /// Converts a quantity given in uomid into every positive pack level of the pack, returning
        /// anonymous objects with UOM_ID, QTY as a one-decimal string, and PACK_LEVEL.
        /// </summary>
        public List<dynamic> ConversionQtyByPackage(string packid, string uomid, string orginqty, WHConfigQueryDTO wh)
        {
            List<dynamic> dynamics = new List<dynamic>();
            // Only positive PACK_QTY rows are loaded, so every divisor in the loop below is
            // nonzero.
            var packDetails = UnityTool.GetUnityContainer(ref wh).Resolve<CrudRepository<pack_detail>>().GetByQuery(q => q.PACK_ID == packid && q.PACK_QTY > 0).ToList();
            var packDetail = packDetails.FirstOrDefault(x => x.UOM_ID == uomid);
            if (packDetail == null)
            {
                throw new BusinessException(string.Format("{0}{1}", packid, "未查找到对应的包装明细".R()));
            }

            if (!packDetail.PACK_QTY.HasValue || packDetail.PACK_QTY == 0)
            {
                throw new BusinessException("包装明细的单位数量为0".R());
            }

            // Multiplying by the source unit's PACK_QTY gives the quantity in the unit whose
            // PACK_QTY is 1. For example, 2 units with PACK_QTY 12 gives 24.
            decimal val = decimal.Parse(string.IsNullOrEmpty(orginqty) ? "0" : orginqty) * packDetail.PACK_QTY.GetValueOrDefault();
            decimal orginval = Convert.ToDecimal(val);
            foreach (var item in packDetails)
            {
                decimal packqty = Convert.ToDecimal(item.PACK_QTY);
                // Each level gets the base quantity divided by its PACK_QTY, truncated toward zero
                // to one decimal. Continuing the example, 24 becomes "24.0" for PACK_QTY 1, "4.8"
                // for PACK_QTY 5 and "1.0" for PACK_QTY 24.
                dynamics.Add(new { item.UOM_ID, QTY = Math.Round(orginval / packqty, 1, MidpointRounding.ToZero).ToString("0.0"), item.PACK_LEVEL });
            }
            // The ordering reads PACK_LEVEL from the dynamic objects at run time.
            return dynamics.OrderBy(x => x.PACK_LEVEL).ToList();
        }
        #endregion

        #endregion

        #region 员工信息

        #endregion

        #region 批属性
        /// <summary>
        /// 批属性模板详情
        /// </summary>
        /// <param name="ownerid"></param>
        /// <param name="skuid"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<LotTemplateDetailQueryDTO> GetLotTemplateDetail(string ownerid, string skuid, WHConfigQueryDTO wh)
        {
            // Returns the lot attribute rows of every lot template used by the SKUs that match the
            // owner and the given SKU or barcode.
            IWmsWorkContext UnityContainer = UnityTool.GetUnityContainer(ref wh);
            CrudRepository<sku> skurepository = UnityContainer.CR(_skuCrud);
            //转换
            ownerid = CommonMethod.ConvertSkuOwner(ownerid, UnityContainer);
            // skuid may be a barcode, so it resolves to a list of SKU ids, possibly several.
            List<string> skuids = CommonMethod.GetSkuIDBySkuBarcode(ownerid, skuid, UnityContainer);
            var sku = skurepository.GetByQuery(q => q.OWNER_ID == ownerid && skuids.Contains(q.SKU_ID)).ToList();
            if (sku != null && sku.Count > 0)
            {
                // SKUs without a template are skipped, and duplicate template ids collapse so each
                // template's details are loaded once.
                List<string> templateidList = sku.Where(w => !string.IsNullOrEmpty(w.LOT_TEMPLATE_ID)).Select(s => s.LOT_TEMPLATE_ID).Distinct().ToList();
                // Rows are grouped by template and then ordered by attribute sequence number. The
                // result keeps this order.
                List<lot_template_detail> lottemplatedetaillist = UnityContainer.CR(_lottemplatedetailCrud).GetByQuery(q => templateidList.Contains(q.LOT_TEMPLATE_ID)).OrderBy(o => o.LOT_TEMPLATE_ID).ThenBy(q => q.LOT_ATTR_SEQNO).ToList();
                List<LotTemplateDetailQueryDTO> result = new List<LotTemplateDetailQueryDTO>();
                foreach (var s in lottemplatedetaillist)
                {
                    LotTemplateDetailQueryDTO d = WmsAutoMapper.Mapper.Map<lot_template_detail, LotTemplateDetailQueryDTO>(s);
                    ////继承中的类型转换
                    d = d.ToConvertValue<LotTemplateDetailQueryDTO>(true, 5);
                    result.Add(d);
                }
                return result;
            }
            else
            {
                // An empty list is returned when no SKU matches the owner and SKU ids.
                return new List<LotTemplateDetailQueryDTO>();
            }

        }
        #endregion

    }
}
