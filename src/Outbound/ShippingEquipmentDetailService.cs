/*
 * Adds and updates equipment detail rows of an outbound order. Init registers the order id with
 * the order cache and clears the held order so the Order property reloads it. Create checks the
 * required fields and that the order exists, then fills in the warehouse, the next line number and
 * status New. It maps the DTO to a new entity, inserts it and commits. Status changes go through
 * InitDetail, an optional SetUdf, then UpdateShippingEquipmentStatus, which updates the row
 * without committing.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO.Enum;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Repository;

namespace SCM.WMS7.Service.Outbound
{
    public class ShippingEquipmentDetailService : IShippingEquipmentDetailService
    {
        private shipping_order order;

        private IWmsWorkContext wmsWorkContext;

        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        private CacheShippingOrderRelatedData orderRelatedData;

        private IShippingEquipmentDetailRepository detailRepository;

        private ITemporaryInsertData<shipping_equipment_detail> temporaryInsertData;

        private shipping_equipment_detail detail;

        private DTO.Api.UDFSettingDTO udf;

        /// <summary>
        /// Loaded from the cache on first use after Init and held until the next Init.
        /// </summary>
        private shipping_order Order
        {
            get
            {
                if (order == null)
                {
                    order = orderRelatedData.GetOrder();
                }
                return order;
            }
        }

        public ShippingEquipmentDetailService(IShippingEquipmentDetailRepository detailRepository,
             IWmsWorkContext wmsWorkContext, CacheShippingOrderRelatedData orderRelatedData, ITemporaryInsertData<shipping_equipment_detail> temporaryInsertData, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.detailRepository = detailRepository;
            this.wmsWorkContext = wmsWorkContext;
            this.orderRelatedData = orderRelatedData;
            this.temporaryInsertData = temporaryInsertData;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        public void Init(string orderId)
        {
            orderRelatedData.Register(orderId);
            order = null;
        }

        public void Create(DTO.Edit.ShippingEquipmentDetailEditDTO data)
        {
            CheckRequire(data);
            CheckExist();
            data.WH_ID = CommonMethod.GetWhGid(wmsWorkContext);
            data.LINE_ID = GenerateMaxLineId();
            data.EQIPMENT_STATUS = ShippingEquipmentStatus.New;
            // The DTO is mapped onto a fresh entity, so the values set just above are what gets
            // inserted.
            var equipment = WmsAutoMapper.Mapper.Map<DTO.Edit.ShippingEquipmentDetailEditDTO, shipping_equipment_detail>(data, new shipping_equipment_detail());
            detailRepository.Insert(equipment);
            unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// 验证传入的数据中，必须项不能为空
        /// </summary>
        /// <param name="data"></param>
        private void CheckRequire(DTO.Edit.ShippingEquipmentDetailEditDTO data)
        {
            if (string.IsNullOrEmpty(data.SHIPPING_ORDER_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), "SHIPPING_ORDER_ID"));
            }
            if (string.IsNullOrEmpty(data.EQUIPMENT_NO))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), "EQUIPMENT_NO"));
            }
        }

        private void CheckExist()
        {
            if (Order == null)
            {
                throw new BusinessException(C.R("出库单不存在或已删除"));
            }
        }

        /// <summary>
        /// The next line number is the highest existing one plus 1, or 1 when the order has no
        /// lines yet.
        /// </summary>
        public decimal GenerateMaxLineId()
        {
            return GetDetailMaxLineId() + 1;
        }

        private decimal GetDetailMaxLineId()
        {
            var equipments = orderRelatedData.GetShippingEquDetails();
            var insertEquipments = temporaryInsertData.Query(q => q.SHIPPING_ORDER_ID == Order.SHIPPING_ORDER_ID);
            equipments.AddRange(insertEquipments);
            return equipments.Select(s => s.LINE_ID).OrderByDescending(o => o).FirstOrDefault();
        }

        public void InitDetail(shipping_equipment_detail detail)
        {
            this.detail = detail;
        }

        public void SetUdf(DTO.Api.UDFSettingDTO udf)
        {
            this.udf = udf;
        }

        public void UpdateShippingEquipmentStatus(string status)
        {
            detail.EQIPMENT_STATUS = status;
            UpdateUdf();
            detailRepository.Update(detail);
        }

        private void UpdateUdf()
        {
            // Without SetUdf the status update leaves UDF fields untouched.
            if (udf == null)
            {
                return;
            }
            // Passes the UDF settings to Extend on the held detail with the SHIPPING_EQUIPMENT_
            // prefix.
            detail.Extend(udf, prefix: "SHIPPING_EQUIPMENT_");
        }
    }
}
