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
            repo = unity.Resolve<CrudRepositoryBase>();
        }

        protected CrudRepositoryBase repo;

        private List<vinventory> invs;//库存明细
        private LYQualityEditDTO order;//订单抬头


        /// <summary>
        /// The notice comes in as an edit DTO rather than a stored row, so its id and status are
        /// taken from the caller.
        /// </summary>
        public void Init(LYQualityEditDTO order)
        {
            this.order = order;
        }

        /// <summary>
        /// Stock is read and checked before Create, so a notice is never created without matching
        /// stock.
        /// </summary>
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
            // Line numbers start at 1 in the order of invs.
            int i = 1;
            foreach (var inv in invs)
            {
                var dto = WmsAutoMapper.Mapper.Map<vinventory, LYQualityDetailEditDTO>(inv);
                dto.LINE_ID = i++;
                dto.SKU_NAME = inv.SKU_NAME;
                dto.SKU_NAME2 = inv.SKU_NAME;
                // Every detail line gets the id of the notice being created.
                dto.QUALITY_ID = order.QUALITY_ID;
                // The transfer quantity is the available quantity only; held stock adds nothing.
                dto.TRANSFER_QTY = inv.AVAILABLE_QTY;
                dto.INV_CODE = inv.LOT_ATTR02;
                dto.PRODUCT_LOT = inv.LOT_ATTR04;
                dto.PRODUCTION_TEAM = inv.LOT_ATTR05;
                dto.MACHINE_NUMBER = inv.LOT_ATTR06;
                dto.PRODUCTION_PROPERTY = inv.LOT_ATTR07;
                dto.RECEIPT_DATE = inv.RECEIPT_DATE;
                // The start and end lot dates are set only when the text parses as a date;
                // otherwise they stay unset and no error is raised.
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
            // Status code "10" is reported as qualified; any other code is reported as pending.
            string text = order.QUALITY_STATUS_SC == "10" ? "合格" : "待检";
            if (invs.Count == 0)
            {
                throw new BusinessException(("没有查到货品属性为:" + text + "且库存量大于0的库存").R());
            }
        }
    }
}
