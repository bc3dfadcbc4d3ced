/*
 * Holds the state shared by services that work on one packing order and its cartons: the order,
 * the current carton number, that carton's detail row, and a list of details changed in the
 * current operation. Init loads the order and clears the carton, the detail and the list. The
 * order comes from the registered related data when its id matches, otherwise from the repository.
 * Callers then set the carton number and read Detail. Work-context dependencies are resolved in
 * the constructor, and related-data objects are either injected through SetRelatedData or resolved
 * on first use.
 */
using SCM.WMS7.Service.Common.RelatedData;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.Api.Response;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.ErrorVM;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.RequestVM;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Outbound
{
    public abstract partial class ShippingPackingServiceAbstract
    {
        protected IWmsWorkContext unity;
        protected UnitOfWorkWrap<scmwmsContext> unitOfWork;
        protected CrudRepositoryBase repo;

        protected string shippingPackingId;
        protected string cartonNo;

        private shipping_packing_detail detail;
        protected BaseService baseService;
        /// <summary>
        /// Creates a BaseService on first read unless one was already assigned to baseService, then
        /// returns that same instance on every later read.
        /// </summary>
        protected BaseService AutoFillService
        {
            get
            {
                if (baseService == null)
                {
                    baseService = new BaseService();
                }
                return baseService;
            }
        }
        private ShippingOrderRelatedData orderRelatedData;
        protected IShippingPackingRelatedData shippingPackingRelatedData;
        /// <summary>
        /// Resolves the cache-backed shipping order data from the work context on first read,
        /// unless SetRelatedData already supplied an instance.
        /// </summary>
        private ShippingOrderRelatedData OrderRelatedData => orderRelatedData ??= unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheShippingOrderRelatedData>();
        /// <summary>
        /// Detail and Get check the backing field rather than this property. They therefore use
        /// related data only after it was injected or resolved by an earlier read of this property.
        /// </summary>
        protected IShippingPackingRelatedData ShippingPackingRelatedData => shippingPackingRelatedData ??= unity.Resolve<IShippingPackingRelatedData>();

        /// <summary>
        /// Leaves unity, repo and unitOfWork null, so any member that queries or resolves services
        /// needs them assigned some other way.
        /// </summary>
        protected ShippingPackingServiceAbstract()
        {
        }

        protected ShippingPackingServiceAbstract(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.unitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }
        /// <summary>
        /// Holds the carton details changed in the current operation. It stays null until Init
        /// replaces it with an empty list.
        /// </summary>
        protected List<shipping_packing_detail> details;
        public shipping_packing Order { get; private set; }

        /// <summary>
        /// Loaded lazily on first read: from the related-data cache when one is set for this order, otherwise by
        /// querying the order id plus carton number. A null result is not cached, so the next read
        /// tries again.
        /// </summary>
        public shipping_packing_detail Detail
        {
            get
            {
                if (detail == null)
                {
                    // The cached path matches on the stored shippingPackingId. The query path uses
                    // Order.SHIPPING_PACKING_ID, so it needs Init to have loaded a non-null Order.
                    if (shippingPackingRelatedData != null && shippingPackingRelatedData.ShippingPackingId == this.shippingPackingId)
                    {
                        this.detail = shippingPackingRelatedData.GetDetails().FirstOrDefault(n => n.CARTON_NO == this.cartonNo);
                    }
                    else
                    {
                        this.detail = this.repo.Get<shipping_packing_detail>(n => n.SHIPPING_PACKING_ID == this.Order.SHIPPING_PACKING_ID && n.CARTON_NO == this.cartonNo);
                    }
                }
                return detail;
            }
            set
            {
                this.detail = value;
            }
        }
        /// <summary>
        /// Stores the id before loading, so the later overload keeps it when no order is found and
        /// CheckExist can still name it in its message.
        /// </summary>
        public void Init(string shippingPackingId)
        {
            this.shippingPackingId = shippingPackingId;
            Init(Get(shippingPackingId));
        }

        /// <summary>
        /// Clearing detail and cartonNo stops a carton row loaded for an earlier order from being
        /// reused. A null order keeps the previous shippingPackingId.
        /// </summary>
        public void Init(shipping_packing order)
        {
            if (order != null)
            {
                shippingPackingId = order.SHIPPING_PACKING_ID;
            }
            this.Order = order;
            this.detail = null;
            this.cartonNo = null;
            details = new List<shipping_packing_detail>();
        }

        /// <summary>
        /// Related data is used only when it is registered for exactly this id. Any other id reads
        /// the order by primary key.
        /// </summary>
        private shipping_packing Get(string shippingPackingId)
        {
            if (this.shippingPackingRelatedData != null && shippingPackingRelatedData.ShippingPackingId == shippingPackingId)
            {
                return shippingPackingRelatedData.GetOrder();
            }
            return repo.GetByID<shipping_packing>(shippingPackingId);
        }

        protected void CheckExist()
        {
            if (Order == null)
            {
                throw new BusinessException(string.Format(C.R("CheckToLocValid_Check1"), C.R("SHIPPING_PACKING_ID"), this.shippingPackingId));
            }
        }
        protected void CheckDetailExist()
        {
            if (Detail == null)
            {
                throw new BusinessException(string.Format(C.R("Outbound_001155"), C.R("SHIPPING_PACKING_ID"), this.shippingPackingId, this.cartonNo));
            }
        }
        /// <summary>
        /// 检查箱号是否存在
        /// </summary>
        /// <param name="cartonNo"></param>
        public void CheckHasCarton(string cartonNo)
        {
            // Goes through the property, so related data is resolved here if none was set. The
            // check fails when no packing order id is recorded for the carton.
            if (ShippingPackingRelatedData.GetShippingPackingIds(cartonNo).Count == 0)
            {
                throw new BusinessException(string.Format(C.R("箱号[{0}]不存在或已删除"), C.R("SHIPPING_PACKING_ID"), this.shippingPackingId, this.cartonNo));
            }
        }



        /// <summary>
        /// Each read registers the shipping order of the loaded packing order before taking its
        /// review step, so Order must not be null.
        /// </summary>
        protected shipping_process_list ReviewProcess
        {
            get
            {
                // The step is of the packing list's own order.
                OrderRelatedData.Register(Order.SHIPPING_ORDER_ID);
                return OrderRelatedData.GetProcess(OrderOptionStep.Review);
            }
        }
        public void SetRelatedData(IShippingPackingRelatedData shippingPackingRelatedData)
        {
            this.shippingPackingRelatedData = shippingPackingRelatedData;
        }
        /// <summary>The shipping order data of the review (its process list gives ReviewProcess).</summary>
        public void SetRelatedData(ShippingOrderRelatedData orderRelatedData)
        {
            this.orderRelatedData = orderRelatedData;
        }

        /// <summary>
        /// A carton number can map to several packing order ids. The list comes from the related
        /// data, resolved on first use.
        /// </summary>
        public List<string> GetShippingPackingIds(string cartonNo)
        {
            return ShippingPackingRelatedData.GetShippingPackingIds(cartonNo);
        }
    }
}
