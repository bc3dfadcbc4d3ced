/*
 * Creates a SOLTETOR quality notice from the DTO given to Init. CreateAsPossible selects the
 * matching stock rows into invs and refuses when none match. It then writes the header and one
 * numbered detail line per row in a single commit. Every step reads the order field, so Init must
 * run first. Filtering is split in two: a repository query on SKU, factory, lot, positive stock
 * and lot status, then in-memory checks on the notice's optional team, machine and dates.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.ApplicationService;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using FENLARIA.WMS7.DTO.Edit;
using FENLARIA.WMS7.DTOR;
using FENLARIA.WMS7.Model.Models;
using FENLARIA.WMS7.Service.Common;
using FENLARIA.WMS7.Service.Common.ApplicationService;
using FENLARIA.WMS7.ServiceAssis;
using System;
using System.Collections.Generic;

namespace FENLARIA.WMS7.Service.CustomsDeclaration.SOLTETOR
{
    public partial class QualityAppService : AppServiceBase
    {
        public QualityAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            // Only the repository is kept; services are resolved from Unity when needed.
            repo = unity.Resolve<CrudRepositoryBase>();
        }

        protected CrudRepositoryBase repo;

        private List<vinventory> invs;//库存明细
        private LYQualityEditDTO order;//订单抬头

        /// <summary>
        /// The lot statuses (LOT_ATTR07) a notice may cover, as in the SCM copy of this service.
        /// </summary>
        private List<string> skuStatue = new List<string>() { "待检", "合格" };

        /// <summary>
        /// As the SCM copy: creates the notice and one detail line per matched stock row, committed together.
        /// </summary>
        protected void Create()
        {
            var service = Unity.Resolve<SCM.WMS7.Service.IService.CustomsDeclaration.IYLLYQualityService>();
            try
            {
                // The header and all detail lines are held under one commit, so a failure on any
                // line leaves nothing written.
                this.UnitOfWorkWrap.ProhibitCommit();
                service.Create(order);
                foreach (var item in GenerateDetails())
                {
                    // This overrides the PRODUCT_LOT that GenerateDetails took from LOT_ATTR04.
                    // The value is the same, because the query matched LOT_ATTR04 to the notice's
                    // PRODUCT_LOT.
                    item.PRODUCT_LOT = order.PRODUCT_LOT;
                    service.CreateDetail(item);
                }
                UnitOfWorkWrap.ResetCommit();
                AppServiceCommon.Commit(this);
            }
            catch (Exception e)
            {
                this.UnitOfWorkWrap.Reset();
                Quantum.FrameWorkCore.Log.LogEx.LogInfo("QualityAppService.Create:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(e));
                // Only the message is carried into the new BusinessException; the full exception
                // is in the log line above.
                throw new BusinessException(C.R(e.Message));
            }
        }

        /// <summary>
        /// As the SCM copy: the stock rows with quantity of the notice's SKU, factory and lot whose
        /// lot status may be covered, narrowed by the notice's optional dates, team and machine.
        /// </summary>
        protected void GetVinv()
        {
            var orders = new List<vinventory>();
            foreach (var item in repo.GetByQuery<vinventory>(p => p.SKU_ID == order.SKU_ID &&
            p.LOT_ATTR02 == order.FACTORY && p.LOT_ATTR04 == order.PRODUCT_LOT && p.INV_QTY > 0 &&
            skuStatue.Contains(p.LOT_ATTR07)
            ))
            {
                // Receipt dates are compared by day, so the time of day is ignored.
                if (order.RECEIPT_DATE != null && order.RECEIPT_DATE.Value.ToString("yyyy-MM-dd") != item.RECEIPT_DATE.Value.ToString("yyyy-MM-dd"))
                {
                    continue;
                }
                // An empty team or machine on the notice means any value is accepted.
                if (!string.IsNullOrEmpty(order.PRODUCTION_TEAM) && item.LOT_ATTR05 != order.PRODUCTION_TEAM)
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(order.MACHINE_NUMBER) && item.LOT_ATTR06 != order.MACHINE_NUMBER)
                {
                    continue;
                }
                // A row with no PRODUCE_DATE formats to null, which differs from the notice's
                // date, so the row is dropped.
                if (order.PRODUCE_DATE != null && order.PRODUCE_DATE.Value.ToString("yyyy-MM-dd") != item.PRODUCE_DATE?.ToString("yyyy-MM-dd"))
                {
                    continue;
                }
                // The range check applies only when both notice dates are set and neither is
                // DateTime.MinValue.
                if (order.START_DATE != null && order.START_DATE.Value != DateTime.MinValue &&
                    order.END_DATE != null && order.END_DATE.Value != DateTime.MinValue)
                {
                    // Once the range check applies, rows whose LOT_ATTR08 or LOT_ATTR09 is missing
                    // or does not parse are dropped.
                    if (string.IsNullOrEmpty(item.LOT_ATTR08) || !DateTime.TryParse(item.LOT_ATTR08, out DateTime TP1)
                    || string.IsNullOrEmpty(item.LOT_ATTR09) || !DateTime.TryParse(item.LOT_ATTR09, out DateTime TP2)
                        )
                    {
                        continue;
                    }
                    // The four checks keep a row only if both of its dates lie within the notice's
                    // range. For example, with a notice from day 1 to day 20, a row from day 5 to
                    // day 10 is kept, but a row from day 5 to day 25 fails on its end date.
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


        public void Init(LYQualityEditDTO order)
        {
            this.order = order;
        }

        public void CreateAsPossible()
        {
            GetVinv();//获取库存明细数据
            CheckInvs();//检查库存明细数据
            Create();//创建操作
        }
        
        /// <summary>
        /// 根据库存明细生成订单明细
        /// </summary>
        /// <returns></returns>
        protected List<LYQualityDetailEditDTO> GenerateDetails()
        {
            var result = new List<LYQualityDetailEditDTO>();
            int i = 1;
            foreach (var inv in invs)
            {
                var dto = WmsAutoMapper.Mapper.Map<vinventory, LYQualityDetailEditDTO>(inv);
                // Line numbers start at 1 and follow the order of invs.
                dto.LINE_ID = i++;
                dto.SKU_NAME = inv.SKU_NAME;
                dto.SKU_NAME2 = inv.SKU_NAME;
                dto.QUALITY_ID = order.QUALITY_ID;
                // TRANSFER_QTY is the available quantity, while the query selected rows by
                // INV_QTY; a row can therefore get a TRANSFER_QTY of 0.
                dto.TRANSFER_QTY = inv.AVAILABLE_QTY;
                dto.INV_CODE = inv.LOT_ATTR02;
                dto.PRODUCT_LOT = inv.LOT_ATTR04;
                dto.PRODUCTION_TEAM = inv.LOT_ATTR05;
                dto.MACHINE_NUMBER = inv.LOT_ATTR06;
                dto.PRODUCTION_PROPERTY = inv.LOT_ATTR07;
                dto.RECEIPT_DATE = inv.RECEIPT_DATE;
                // The start and end dates are set only when the lot attribute parses; otherwise
                // they keep the value the mapper gave them.
                if (!string.IsNullOrEmpty(inv.LOT_ATTR08) && DateTime.TryParse(inv.LOT_ATTR08, out _))
                    dto.LPN_SKU_START_DATE = Convert.ToDateTime(inv.LOT_ATTR08);
                if (!string.IsNullOrEmpty(inv.LOT_ATTR09) && DateTime.TryParse(inv.LOT_ATTR09, out _))
                    dto.LPN_SKU_END_DATE = Convert.ToDateTime(inv.LOT_ATTR09);
                result.Add(dto);
            }
            return result;
        }
        /// <summary>
        /// 检查库存明细数据
        /// </summary>
        protected void CheckInvs()
        {
            string text = order.QUALITY_STATUS_SC == "10" ? "合格" : "待检";
            // invs is non-null here because GetVinv always assigns a list.
            if (invs.Count == 0)
            {
                throw new BusinessException(("没有查到货品属性为:" + text + "且库存量大于0的库存").R());
            }
        }
    }
}
