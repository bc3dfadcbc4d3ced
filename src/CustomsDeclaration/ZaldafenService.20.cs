/*
 * Builds, for a set of shipping order lines, the stockup detail rows that still have unpicked
 * quantity, and forwards order ids to the stockup message sender. GetStockupeds groups the lines
 * by owner and runs one repository query per owner. The second method adapts an untyped argument
 * into the string sequence SendOrderStockupedMessage expects.
 */
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Panda.DynamicWebApi;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.ConvertValue;
using SCM.Contract.RoleManage.IService;
using SCM.Contract.TMS7.RequestModel;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO.OutModule;
using SCM.WMS7.DTO.OutModule.Request;
using SCM.WMS7.DTO.OutModule.Response;
using SCM.WMS7.DTO.SystemParam;
using SCM.WMS7.DTO.SystemParam.Request;
using SCM.WMS7.DTO.SystemParam.Response;
using SCM.WMS7.Model.Constant;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Handler;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.RetryTask;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class ZaldafenService : IZaldafenService, IAppService
    {        
        /// <summary>
        /// Result is keyed by OWNER_ID, then by SKU_ID; a requested SKU with no qualifying rows has
        /// no inner key, so callers must check before indexing.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<shipping_stockup_detail>>> GetStockupeds(List<shipping_order_detail> details)
        {
            var crudOperation = this._unity.Resolve<CrudRepositoryBase>();

            var stockups = new Dictionary<string, Dictionary<string, List<shipping_stockup_detail>>>();
            var groups = details.GroupBy(n => n.OWNER_ID);
            foreach (var group in groups)
            {
                var ownderId = group.Key;
                var skuIds = group.Select(n => n.SKU_ID).Distinct().ToArray();
                // Keys come from GroupBy, so Add never sees a duplicate owner; only Completed or
                // WaitingReview rows with remaining quantity count, e.g. STOCKUP_QTY 10 and
                // PICKED_QTY 10 is excluded.
                stockups.Add(ownderId, crudOperation.GetByQuery<shipping_stockup_detail>(x =>
                    x.OWNER_ID == ownderId &&
                    skuIds.Contains(x.SKU_ID) &&
                    (new int[] { (int)StockupStatusContants.Completed, (int)StockupStatusContants.WaitingReview }).Contains(x.STOCKUP_STATUS_SC) &&
                    (x.STOCKUP_QTY - x.PICKED_QTY) > (0))
                    .GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList()));
            }

            return stockups;
        }


        private void SendOrderStockupedMessageTask(object orderIds, IWmsWorkContext taskUnity)
        {
            // The as cast yields null when orderIds is not an IEnumerable<string>, and that null
            // is passed on unchanged.
            var iOrderIds = orderIds as IEnumerable<string>;
            this.SendOrderStockupedMessage(taskUnity, iOrderIds);
        }
    }
}
