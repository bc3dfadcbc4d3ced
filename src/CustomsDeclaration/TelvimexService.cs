/*
 * Resets the serial-number history of a picked shipping order from Shipped back to New. The
 * constructor pulls the repository and unit-of-work objects out of the injected work context. The
 * single method uses the repository to read the order and its serial rows, edits the rows in
 * memory, then calls Commit on the wrapped unit of work.
 */
using AutoMapper;

using Microsoft.Extensions.DependencyInjection;

using Newtonsoft.Json;

using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Util;

using SCM.Contract.ConvertValue.IService;
using SCM.Contract.Log.Enum;
using SCM.Contract.Log.IService;
using SCM.Contract.Mobile.Quavevan;
using SCM.Contract.RoleManage.IService;
using SCM.Contract.RoleManage.IService.Interface;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.BLL;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.ApiDTO.Inbound;
using SCM.WMS7.DTO.ApiDTO.Message;
using SCM.WMS7.DTO.ApiDTO.Outbound;
using SCM.WMS7.DTO.BLLParam.Common.Inventory;
using SCM.WMS7.DTO.CustomsDeclaration;
using SCM.WMS7.DTO.CustomsDeclaration.CustomsPreExecuteOrderMessage;
using SCM.WMS7.DTO.CustomsDeclaration.Enum;
using SCM.WMS7.DTO.CustomsDeclaration.RS.Request;
using SCM.WMS7.DTO.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Enum.CustomEnum;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Mobile.Quavevan;
using SCM.WMS7.DTO.MobileDTO;
using SCM.WMS7.DTO.QueryDTO.Common;
using SCM.WMS7.Model.Metadata.Base;
using SCM.WMS7.Model.Metadata.CEBInventory;
using SCM.WMS7.Model.Metadata.CEBOrder;
using SCM.WMS7.Model.Metadata.CEBOrderReturn;
using SCM.WMS7.Model.Metadata.General;
using SCM.WMS7.Model.Metadata.SZConsignment;
using SCM.WMS7.Model.Metadata.SZInventory;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.CustomsDeclaration;

using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 通关申报定制服务
    /// </summary>
    public class TelvimexService : BaseService, ITelvimexService
    {
        private IWmsWorkContext _unity;

        private CrudRepositoryBase _repo;

        private UnitOfWork<scmwmsContext> _unitofWork;

        private WHConfigQueryDTO _whModel;

        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;

        public TelvimexService(IWmsWorkContext unity)
        {
            _unity = unity;
            // Every dependency is resolved from the work context once, at construction, and kept
            // for the life of the service.
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _whModel = unity.Resolve<WHConfigQueryDTO>();
            _unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }

        /// <summary>
        /// 取消已发货的运单序列号状态
        /// </summary>
        /// <param name="shippingOrderId"></param>
        public void CancelShippingProcessSerialStatus(string shippingOrderId)
        {
            shipping_order orderInfo = this._repo.GetByID<shipping_order>(shippingOrderId);

            // Only orders whose status is Picked qualify. A missing id or any other status returns
            // silently without touching serial rows, so callers get no sign that nothing changed.
            if (orderInfo == null || orderInfo.ORDER_STATUS_SC != OrderStatus.Picked)
            {
                return;
            }

            // Filters history rows on both the order id and the Shipped status, so rows in other
            // states are left alone. A second call finds nothing, because the first call moved the
            // rows to New.
            var orderSerialList = this._repo.GetByQuery<shipping_serial_detail_history>(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.Shipped, true, false);

            // A null or empty result ends the call before Commit, so no save is issued when no
            // serial row matched.
            if (orderSerialList == null || !orderSerialList.Any())
            {
                return;
            }

            orderSerialList.ForEach(n => { n.SHIPPING_SERIAL_STATUS = ShippingOrderSerialStatus.New; });

            // The status changes made above are saved only through this Commit.
            this._unitOfWorkWrap.Commit();
        }
    }
}
