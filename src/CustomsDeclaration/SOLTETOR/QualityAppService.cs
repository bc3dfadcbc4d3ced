/*
 * Builds a quality inspection order from matching stock. Init stores the order, then
 * CreateAsPossible runs three steps in sequence. GetVinv queries inventory and filters it into the
 * shared invs list. CheckInvs throws if that list is empty. Create writes the order header and one
 * detail per selected row in one unit of work, rolling back on failure.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration.SOLTETOR
{
    public class QualityAppService : AppServiceBase
    {
        /// <summary>
        /// Resolved in the constructor; GetVinv uses it to query inventory rows.
        /// </summary>
        protected CrudRepositoryBase repo;
        /// <summary>
        /// Stays null until GetVinv assigns it; CheckInvs and GenerateDetails read it, so GetVinv
        /// must run first.
        /// </summary>
        List<vinventory> invs = null;
        LYQualityEditDTO order;
        public QualityAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            repo = Unity.Resolve<CrudRepositoryBase>();
        }
        /// <summary>
        /// GetVinv's query keeps only inventory whose LOT_ATTR07 is one of these two status values.
        /// </summary>
        List<string> skuStatue = new List<string>() { "待检", "合格" };
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="order"></param>
        public void Init(LYQualityEditDTO order)
        {
            // The stored order drives the inventory filters, the header that is created and each
            // detail's QUALITY_ID and PRODUCT_LOT.
            this.order = order;

        }

        /// <summary>
        /// 查询符合条件的库存，生成质检单及明细
        /// </summary>
        public void CreateAsPossible()
        {
            // CheckInvs throws when nothing matched, so Create is only reached with at least one
            // inventory row.
            GetVinv();
            CheckInvs();
            Create();
        }

        protected void Create()
        {
            var service = Unity.Resolve<IYLLYQualityService>();
            try
            {
                // Automatic commits are held off while the header and every detail are created,
                // then re-enabled and committed once, so they are saved together.
                this.UnitOfWorkWrap.ProhibitCommit();
                service.Create(order);
                foreach (var item in GenerateDetails())
                {
                    // Replaces the LOT_ATTR04 value GenerateDetails set; GetVinv already required
                    // LOT_ATTR04 to equal order.PRODUCT_LOT, so the two agree.
                    item.PRODUCT_LOT = order.PRODUCT_LOT;
                    service.CreateDetail(item);
                }
                UnitOfWorkWrap.ResetCommit();
                AppServiceCommon.Commit(this);
            }
            catch (Exception e)
            {
                // Any failure resets the unit of work, logs the serialized exception and rethrows
                // its message as a BusinessException.
                this.UnitOfWorkWrap.Reset();
                LogEx.LogInfo("QualityAppService.Create:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(e));
                throw new BusinessException(C.R(e.Message));
            }
        }

        /// <summary>
        /// 生成库存明细
        /// </summary>
        /// <returns></returns>
        protected List<LYQualityDetailEditDTO> GenerateDetails()
        {
            var result = new List<LYQualityDetailEditDTO>();
            int line = 1;
            foreach (var item in invs)
            {
                var detail = WmsAutoMapper.Mapper.Map<vinventory, LYQualityDetailEditDTO>(item);
                detail.LINE_ID = line++;
                detail.SKU_NAME = item.SKU_NAME;
                detail.SKU_NAME2 = item.SKU_NAME;
                detail.QUALITY_ID = order.QUALITY_ID;
                // The transferred quantity is the available quantity, not the INV_QTY that the
                // query filtered on.
                detail.TRANSFER_QTY = item.AVAILABLE_QTY;
                detail.INV_CODE = item.LOT_ATTR02;
                detail.PRODUCT_LOT = item.LOT_ATTR04;
                detail.PRODUCTION_TEAM = item.LOT_ATTR05;
                detail.MACHINE_NUMBER = item.LOT_ATTR06;
                detail.PRODUCTION_PROPERTY = item.LOT_ATTR07;
                detail.RECEIPT_DATE = item.RECEIPT_DATE;
                // A start date is set only when LOT_ATTR08 parses; a value such as "abc" leaves
                // LPN_SKU_START_DATE unset instead of throwing.
                if (!string.IsNullOrEmpty(item.LOT_ATTR08) && DateTime.TryParse(item.LOT_ATTR08, out DateTime TP))
                {
                    detail.LPN_SKU_START_DATE = Convert.ToDateTime(item.LOT_ATTR08);
                }
                if (!string.IsNullOrEmpty(item.LOT_ATTR09) && DateTime.TryParse(item.LOT_ATTR09, out DateTime TP2))
                {
                    detail.LPN_SKU_END_DATE = Convert.ToDateTime(item.LOT_ATTR09);
                }
                result.Add(detail);
            }
            return result;
        }

        protected void GetVinv()
        {
            var orders = new List<vinventory>();
            // The database filters on SKU, factory (LOT_ATTR02), lot (LOT_ATTR04), positive
            // INV_QTY and status; the optional criteria below are applied in memory.
            foreach (var item in repo.GetByQuery<vinventory>(p => p.SKU_ID == order.SKU_ID &&
            p.LOT_ATTR02 == order.FACTORY && p.LOT_ATTR04 == order.PRODUCT_LOT && p.INV_QTY > 0 &&
            skuStatue.Contains(p.LOT_ATTR07)
            ))
            {
                // Receipt dates are compared as yyyy-MM-dd strings, so only the calendar day
                // counts and the time of day is ignored.
                if (order.RECEIPT_DATE != null && order.RECEIPT_DATE.Value.ToString("yyyy-MM-dd") != item.RECEIPT_DATE.Value.ToString("yyyy-MM-dd"))
                {
                    continue;
                }
                // A null or empty team or machine number on the order disables that filter.
                if (!string.IsNullOrEmpty(order.PRODUCTION_TEAM) && item.LOT_ATTR05 != order.PRODUCTION_TEAM)
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(order.MACHINE_NUMBER) && item.LOT_ATTR06 != order.MACHINE_NUMBER)
                {
                    continue;
                }
                // An inventory row with no PRODUCE_DATE yields null here, so it is skipped
                // whenever the order gives a produce date.
                if (order.PRODUCE_DATE != null && order.PRODUCE_DATE.Value.ToString("yyyy-MM-dd") != item.PRODUCE_DATE?.ToString("yyyy-MM-dd"))
                {
                    continue;
                }
                // The range filter applies only when both bounds are set and not MinValue. Both
                // lot dates must then parse and lie within the range, inclusive. With a range from
                // day 1 to day 10, start 2 and end 12 is skipped because TP2 exceeds END_DATE.
                if (order.START_DATE != null && order.START_DATE.Value != DateTime.MinValue &&
                    order.END_DATE != null && order.END_DATE.Value != DateTime.MinValue)
                {
                    if (string.IsNullOrEmpty(item.LOT_ATTR08) || !DateTime.TryParse(item.LOT_ATTR08, out DateTime TP1)
                    || string.IsNullOrEmpty(item.LOT_ATTR09) || !DateTime.TryParse(item.LOT_ATTR09, out DateTime TP2)
                        )
                    {
                        continue;
                    }
                    if (TP1 < order.START_DATE)
                    {
                        continue;
                    }
                    if (TP1 > order.END_DATE)
                    {
                        continue;
                    }
                    if (order.START_DATE > TP2)
                    {
                        continue;
                    }
                    if (TP2 > order.END_DATE)
                    {
                        continue;
                    }
                }
                orders.Add(item);
            }
            invs = orders;
        }
        protected void CheckInvs()
        {
            // This status label is used only in the error message text.
            var lot_statue2 = order.QUALITY_STATUS_SC == "10" ? "合格" : "待检";
            if (invs.Count == 0)
            {
                throw new BusinessException(C.R("没有查到货品属性为:" + lot_statue2 + "且库存量大于0的库存"));
            }
        }
    }
}
