/*
 * Creates a quality record from inventory for one SKU lot, with one detail line per matching
 * inventory row. Init stores the order, and every later step reads it. CreateAsPossible then
 * filters inventory into the shared invs list and throws if that list is empty. It then writes the
 * header and all details under a single commit.
 */
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework.DependencyInjections;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.DALBEDEX
{
    public class QualityAppService : AppServiceBase
    {
        protected CrudRepositoryBase repo;
        private List<vinventory> invs;
        private QualityEditDTO order;
        /// <summary>
        /// Only inventory rows whose SKU_PROPERTY is one of these two values are queried.
        /// </summary>
        private List<string> skuStatue;

        public QualityAppService(Quantum.Framework.IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
            : base(unity, unitOfWork, unitOfWorkWrap)
        {
            skuStatue = new List<string> { "OK", "QC" };
            repo = Unity.Resolve<CrudRepositoryBase>();
        }

        public void Init(QualityEditDTO order)
        {
            this.order = order;
        }

        public void CreateAsPossible()
        {
            GetVinv();
            CheckInvs();
            Create();
        }

        protected void Create()
        {
            var svc = Unity.Resolve<IYLYNQualityService>();
            try
            {
                // Commits are blocked while the service writes the header and detail lines and
                // re-enabled afterwards, so the single Commit call below saves them together.
                UnitOfWorkWrap.ProhibitCommit();
                svc.Create(order);
                foreach (var item in GenerateDetails()) { svc.CreateDetail(item); }
                UnitOfWorkWrap.ResetCommit();
                this.Commit();
            }
            catch (Exception ex)
            {
                // On any failure the unit of work is reset and the exception is logged as JSON. It
                // is then rethrown as a BusinessException carrying the message passed through R().
                UnitOfWorkWrap.Reset();
                LogEx.LogInfo($"QualityAppService.Create:{JsonConvert.JsonSerializer(ex)}");
                throw new BusinessException(ex.Message.R());
            }
        }

        protected List<QualityDetailEditDTO> GenerateDetails()
        {
            List<QualityDetailEditDTO> details = new List<QualityDetailEditDTO>();
            int line = 1;
            foreach (var item in invs)
            {
                QualityDetailEditDTO edit = WmsAutoMapper.Mapper.Map<vinventory, QualityDetailEditDTO>(item);
                // Line IDs start at 1 and follow the order of invs.
                edit.LINE_ID = line++;
                edit.QUALITY_ID = order.QUALITY_ID;
                // Each detail transfers the row's whole available quantity.
                edit.TRANSFER_QTY = item.AVAILABLE_QTY;
                edit.INV_CODE = item.LOT_ATTR01;
                edit.PRODUCTION_TEAM = item.LOT_ATTR02;
                edit.MACHINE_NUMBER = item.LOT_ATTR03;
                // Each date is set only when its text parses; otherwise the value from the mapper
                // stays.
                if (!String.IsNullOrEmpty(item.LOT_ATTR06) && DateTime.TryParse(item.LOT_ATTR06, out DateTime lpnStart))
                {
                    edit.LPN_SKU_START_DATE = Convert.ToDateTime(item.LOT_ATTR06);
                }
                if (!String.IsNullOrEmpty(item.LOT_ATTR07) && DateTime.TryParse(item.LOT_ATTR07, out DateTime lpnEnd))
                {
                    edit.LPN_SKU_END_DATE = Convert.ToDateTime(item.LOT_ATTR07);
                }

                details.Add(edit);
            }
            return details;
        }

        protected void GetVinv()
        {
            List<vinventory> result = new List<vinventory>();

            // Rows must match the SKU, produce date and lot attributes 01–03 against factory, team
            // and machine, and must have inventory above zero.
            foreach (var item in repo.GetByQuery<vinventory>(p =>
                        p.SKU_ID == order.SKU_ID &&
                        p.LOT_ATTR01 == order.FACTORY &&
                        p.LOT_ATTR02 == order.PRODUCTION_TEAM &&
                        p.LOT_ATTR03 == order.MACHINE_NUMBER &&
                        p.PRODUCE_DATE == order.PRODUCE_DATE &&
                        p.INV_QTY > 0 &&
                        this.skuStatue.Contains(p.SKU_PROPERTY)
                        ))
            {
                // Rows whose LOT_ATTR06 or LOT_ATTR07 is empty or unparseable are dropped.
                if (!string.IsNullOrEmpty(item.LOT_ATTR06)
                    && !string.IsNullOrEmpty(item.LOT_ATTR07)
                    && DateTime.TryParse(item.LOT_ATTR06, out DateTime l6)
                    && DateTime.TryParse(item.LOT_ATTR07, out DateTime l7))
                {
                    // Keeps rows whose date range overlaps the order's range. For example, a row
                    // spanning days 1–10 against an order spanning days 5–20 passes, because 1 ≤
                    // 20 and 5 ≤ 10.
                    if (l6 <= order.END_DATE && order.START_DATE <= l7)
                    {
                        result.Add(item);
                    }
                }

            };

            // Replaces any earlier list rather than appending to it.
            invs = result;
        }

        protected void CheckInvs()
        {
            // The error message names one of two status labels, depending on whether
            // QUALITY_STATUS_SC equals "10".
            string status = order.QUALITY_STATUS_SC == "10" ? "合格" : "待检";
            if (invs.Count == 0)
            {
                throw new BusinessException($"没有查到货品属性为:{status}且库存量大于0的库存".R());
            }
        }
    }
}
