/*
 * Loads the rows tied to a set of shipping orders: headers, details, trade partners, transports
 * and user-defined fields. The constructor only builds five Lazy wrappers over queries against the
 * given unit of work's context, so no database work happens until a list property is read, and the
 * unit of work must still be usable at that point. All five filter on SHIPPING_ORDER_ID against
 * the same ID list, and each query runs at most once per instance.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DAO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Dictionary;
using Microsoft.EntityFrameworkCore;
using SCM.RoleManage.DTO;
using System.Data.SqlClient;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.ShippingOrderStatusUpdateProcessor
{
    public class ShippingOrderRelatedDataInfo
    {
        /// <summary>
        /// The queries read the list passed to the constructor, which is the same object stored
        /// here, so IDs added before a property's first read change what that property loads; after
        /// the first read, its result stays fixed.
        /// </summary>
        private List<string> shippingOrderIds;
        private UnitOfWork<scmwmsContext> unitOfWork;
        private Lazy<List<shipping_order>> lazyShippingOrderList;
        private Lazy<List<shipping_order_detail>> lazyShippingOrderDetailList;
        private Lazy<List<shipping_trade_partner>> lazyShippingTradePartnerList;
        private Lazy<List<shipping_transport>> lazyShippingTransportList;
        private Lazy<List<shipping_udf>> lazyShippingUdfList;

        /// <summary>
        /// Every read after the first returns the same cached List instance, so changes a caller
        /// makes to it are seen by every later reader.
        /// </summary>
        public List<shipping_order> ShippingOrderList
        {
            get
            {
                return lazyShippingOrderList.Value;
            }
        }

        public List<shipping_order_detail> ShippingOrderDetailList
        {
            get
            {
                return lazyShippingOrderDetailList.Value;
            }
        }

        public List<shipping_trade_partner> ShippingTradePartnerList
        {
            get
            {
                return lazyShippingTradePartnerList.Value;
            }
        }

        public List<shipping_transport> ShippingTransportList
        {
            get
            {
                return lazyShippingTransportList.Value;
            }
        }

        public List<shipping_udf> ShippingUdfList
        {
            get
            {
                return lazyShippingUdfList.Value;
            }
        }

        public ShippingOrderRelatedDataInfo(List<string> shippingOrderIds, UnitOfWork<scmwmsContext> unitOfWork)
        {
            this.shippingOrderIds = shippingOrderIds;
            this.unitOfWork = unitOfWork;
            this.lazyShippingOrderList = new Lazy<List<shipping_order>>(() =>
            {
                // AsNoTracking leaves these entities untracked by the context, so editing them and
                // saving through this unit of work does not write them back.
                return this.unitOfWork.DataContext.shipping_order.AsNoTracking()
                        .Where(o => shippingOrderIds.Contains(o.SHIPPING_ORDER_ID)).ToList();
            });

            this.lazyShippingOrderDetailList = new Lazy<List<shipping_order_detail>>(() =>
            {
                return this.unitOfWork.DataContext.shipping_order_detail.AsNoTracking()
                        .Where(d => shippingOrderIds.Contains(d.SHIPPING_ORDER_ID)).ToList();
            });

            this.lazyShippingTradePartnerList = new Lazy<List<shipping_trade_partner>>(() =>
            {
                return this.unitOfWork.DataContext.shipping_trade_partner.AsNoTracking()
                        .Where(d => shippingOrderIds.Contains(d.SHIPPING_ORDER_ID)).ToList();
            });

            this.lazyShippingTransportList = new Lazy<List<shipping_transport>>(() =>
            {
                return this.unitOfWork.DataContext.shipping_transport.AsNoTracking()
                        .Where(d => shippingOrderIds.Contains(d.SHIPPING_ORDER_ID)).ToList();
            });

            this.lazyShippingUdfList = new Lazy<List<shipping_udf>>(() =>
            {
                return this.unitOfWork.DataContext.shipping_udf.AsNoTracking()
                        .Where(d => shippingOrderIds.Contains(d.SHIPPING_ORDER_ID)).ToList();
            });
        }
    }
}
