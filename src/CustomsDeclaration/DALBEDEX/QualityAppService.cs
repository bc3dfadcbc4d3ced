/*
 * Builds a quality-change order from inventory. Init stores the order DTO. CreateAsPossible loads
 * the inventory rows, throws a BusinessException when none are found, and then creates the order.
 * GenerateDetails turns each loaded inventory row into one detail line that moves that row's whole
 * available quantity.
 */
using SCM.WMS7.Model.Main;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Other;
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Configurations;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.SearchPara;
using Panda.DynamicWebApi.Attributes;
using SCM.WMS7.Service.Common.ApplicationService;

namespace SCM.WMS7.Service.CustomsDeclaration.DALBEDEX
{
    public partial class QualityAppService : AppServiceBase
    {
        protected CrudRepositoryBase repo;

        #region private field

        /// <summary>
        /// 库存
        /// </summary>
        private List<vinventory> invs;

        /// <summary>
        /// 调质单
        /// </summary>
        private QualityEditDTO order;

        #endregion

        #region public method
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
        #endregion

        #region protected method
        /// <summary>
        /// 调质单明细
        /// </summary>
        protected List<QualityDetailEditDTO> GenerateDetails()
        {
            List<QualityDetailEditDTO> details = new List<QualityDetailEditDTO>();
            int newLineId = 1;
            foreach (var tmpInv in invs)
            {
                QualityDetailEditDTO tmpd = WmsAutoMapper.Mapper.Map<vinventory, QualityDetailEditDTO>(tmpInv);
                tmpd.LINE_ID = newLineId++;
                tmpd.QUALITY_ID = order.QUALITY_ID;
                // The quantity moved is the row's AVAILABLE_QTY, not its total stock.
                tmpd.TRANSFER_QTY = tmpInv.AVAILABLE_QTY;
                tmpd.INV_CODE = tmpInv.LOT_ATTR01;
                tmpd.PRODUCTION_TEAM = tmpInv.LOT_ATTR02;
                tmpd.MACHINE_NUMBER = tmpInv.LOT_ATTR03;
                // The date is set only when the text parses. Empty or unparseable values leave the
                // field as the mapper set it.
                if (!string.IsNullOrEmpty(tmpInv.LOT_ATTR06) && DateTime.TryParse(tmpInv.LOT_ATTR06, out DateTime tryLpnSkuStartDate))
                {
                    tmpd.LPN_SKU_START_DATE = Convert.ToDateTime(tmpInv.LOT_ATTR06);
                }
                if (!string.IsNullOrEmpty(tmpInv.LOT_ATTR07) && DateTime.TryParse(tmpInv.LOT_ATTR07, out DateTime tryLpnSkuEndDate))
                {
                    tmpd.LPN_SKU_END_DATE = Convert.ToDateTime(tmpInv.LOT_ATTR07);
                }
                details.Add(tmpd);
            }
            return details;
        }

        /// <summary>
        /// 校验
        /// </summary>
        protected void CheckInvs()
        {
            // Status "10" shows as 合格 and any other value as 待检. The label appears only in the
            // error message, which is joined before C.R, so C.R receives the whole sentence.
            string cnQualityStatus = order.QUALITY_STATUS_SC == "10" ? "合格" : "待检";
            if (invs.Count == 0)
            {
                throw new BusinessException(C.R("没有查到货品属性为:" + cnQualityStatus + "且库存量大于0的库存"));
            }
        }
        #endregion
    }
}
