/*
 * Collapses the detail rows of one shipping container into one row per SKU, summing the container
 * quantity, within the partial ShippingContainerService that reads rows through its _repo field.
 */
using Autofac;
using Dapper;
using Newtonsoft.Json.Linq;
using Quantum.FrameWork.Redis;
using Quantum.FrameWorkCore.BaseClass.Result;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.Common.Ioc;
using Quantum.FrameWorkCore.Common.Json;
using SCM.Contract.Common;
using SCM.Contract.Common.Biz.Context;
using SCM.Contract.TMS7.IService;
using SCM.Contract.WMS7.DTO;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common;
using System.Net.Http;
using Microsoft.AspNetCore.Http;
using Quantum.FrameWorkCore.Common.Http;
using Panda.DynamicWebApi.Attributes;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Biz;
using SCM.Contract.Message.DTO;
using AutoMapper.Configuration;
using Quantum.FrameWorkCore.BaseClass.Redis;
namespace SCM.WMS7.Service.Outbound
{
    public partial class ShippingContainerService : BaseService, IShippingContainerService
    {





        #region 发货容器
        /// <summary>
        /// Returns new, partly filled detail objects, not the stored rows; only container id, SKU
        /// id, SKU name and quantity are set, and an unknown container id gives an empty list.
        /// </summary>
        public List<shipping_container_detail> GetShippingContainerDetailsGroupSku(string shippingContainerId)
        {
            // The grouping key includes SKU_NAME, so one SKU_ID stored under two different names
            // stays as two rows; for example, rows of SKU A with quantities 3 and 5 under one name
            // become one row of 8.
            var groupList = _repo.GetQueryableByQuery<shipping_container_detail>(n => n.SHIPPING_CONTAINER_ID == shippingContainerId, false)
                .Select(n => new
                {
                    n.SHIPPING_CONTAINER_ID,
                    n.SKU_ID,
                    n.SKU_NAME,
                    n.SCONTAINER_QTY
                })
                .GroupBy(n => new
                {
                    n.SHIPPING_CONTAINER_ID,
                    n.SKU_ID,
                    n.SKU_NAME,
                }).Select(n => new
                {
                    n.Key.SHIPPING_CONTAINER_ID,
                    n.Key.SKU_ID,
                    n.Key.SKU_NAME,
                    SCONTAINER_QTY = n.Sum(m => m.SCONTAINER_QTY)
                })
                .ToList().Select(n =>
                {
                    // The anonymous grouped result is mapped into the entity type only after
                    // ToList has run the query.
                    return new shipping_container_detail()
                    {
                        SHIPPING_CONTAINER_ID = n.SHIPPING_CONTAINER_ID,
                        SKU_ID = n.SKU_ID,
                        SKU_NAME = n.SKU_NAME,
                        SCONTAINER_QTY = n.SCONTAINER_QTY
                    };
                }).ToList();
            return groupList;
        }
        #endregion
    }
}
