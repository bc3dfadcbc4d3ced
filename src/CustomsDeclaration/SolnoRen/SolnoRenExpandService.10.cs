/*
 * Turns a quantity to pick into per-line pick records and checks that the inventory found on a
 * pallet holds a single SKU. The pick generator walks stockup detail rows in order and fills each
 * one up to its unpicked amount. It draws down the caller's surplusQty through a ref parameter, so
 * the caller sees what could not be placed. The inventory check throws a BusinessException, or
 * returns without a value when the rows pass.
 */
using SCM.Contract.Common.Dtos;
using SCM.Contract.Log;
using SCM.Contract.RoleManage.DTO;
using SCM.Contract.WebWork;

using SCM.Contract.WMS7.Enums;

using SCM.WMS7.DTO.Customization.Solnoren;
using SCM.WMS7.Model.Models;

using Quantum.Framework;
using Quantum.Framework.Contract.Api;
using Quantum.Framework.EntityMap;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Mapper;

using SCM.WMS7.Service.Serv.IService;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Quantum.FrameWorkCore.Domain;
using SCM.WMS7.DTO.Repository;
using SCM.WMS7.Query.Repository;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.WMS7.ApiHelper.Common;
using SCM.WMS7.ApiHelper.Request;
using SCM.WMS7.ApiHelper.Respon;
using System.Net.Http.Headers;
using System.Text.Encodings.Web;
using Newtonsoft.Json;
using System.Dynamic;
using Panda.DynamicWebApi.Attributes;
using AutoMapper;
using SCM.WMS7.DTO.Submit;
using SCM.WMS7.DTO.Enum;
using System.Net.Http;
using SCM.Contract.ConvertValue.IService;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.View;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using SCM.WMS7.Service.Stockup;
using SCM.WMS7.DTO.Other.FIFO;
using SCM.Contract.WMS7;
using Autofac;
using SCM.WMS7.Service.Log.IService;
using SCM.WMS7.Query.View;
using SCM.Contract.Configration;
using SCM.WMS7.DTO.Other.RBAC;
using System.ServiceModel.Channels;
using System.Transactions;
using SCM.WMS7.Service.Serv.IService.Procedure;
using SCM.WMS7.Model.Procedure.Request;
using SCM.WMS7.Model.Procedure.Result;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using Panda.DynamicWebApi;
using SCM.WMS7.Service.Common.Allocation.Strategy;
using SCM.WMS7.Service.Common.Allocation;
namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public partial class SolnoRenExpandService : BaseService, IAppService
    {
        /// <summary>
        /// 生成拣选备货数据
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="toLpnId"></param>
        /// <param name="stockupDetailList"></param>
        /// <param name="surplusQty"></param>
        /// <param name="lot"></param>
        /// <returns></returns>
        private List<ShippingWaveStockupDTO> GenerateStockupPickDetails(string lpnId, string toLpnId, List<shipping_stockup_detail> stockupDetailList, ref decimal surplusQty, LotAttributeEditDTO lot = null)
        {
            // Collects one pick record per stockup row that receives part of surplusQty.
            var stockupPickDetails = new List<ShippingWaveStockupDTO>();

            // Rows are filled in list order, so earlier rows are filled to their full unpicked
            // amount before later ones get any.
            foreach (var stockupDetail in stockupDetailList)
            {
                // PICKED_QTY is the smaller of the row's unpicked amount (STOCKUP_QTY minus
                // PICKED_QTY, with nulls read as 0) and what is left to place. For example, with
                // stockup 10, picked 4 and surplus 8, this row gets 6 and the surplus drops to 2.
                var stockupPickDetail = new ShippingWaveStockupDTO()
                {
                    OWNER_ID = stockupDetail.OWNER_ID,
                    LOC = stockupDetail.LOC,
                    ORDER_LINE_ID = stockupDetail.ORDER_LINE_ID ?? 0,
                    PICKED_QTY = Math.Min(((stockupDetail.STOCKUP_QTY ?? 0) - (stockupDetail.PICKED_QTY ?? 0)), surplusQty),
                    SHIPPING_ORDER_ID = stockupDetail.SHIPPING_ORDER_ID,
                    LINE_ID = stockupDetail.LINE_ID,
                    SKU_ID = stockupDetail.SKU_ID,
                    LPN_ID = CommonMethod.GetRealString(lpnId),
                    TO_LPN_ID = CommonMethod.GetRealString(toLpnId)
                };
                // Because surplusQty is passed by ref, the caller keeps the leftover. It stays
                // positive if the rows run out before the whole quantity is placed.
                surplusQty = surplusQty - (decimal)stockupPickDetail.PICKED_QTY;

                // Lot attributes are applied with Extend only when a lot is supplied; otherwise
                // the record keeps only the stockup and LPN fields.
                if (lot != null)
                {
                    stockupPickDetail.Extend(lot);
                }

                stockupPickDetails.Add(stockupPickDetail);

                // The loop stops as soon as the quantity is used up. A surplus of 0 on entry still
                // adds one record with a zero quantity before stopping.
                if (surplusQty == 0) { break; }
            }

            // Returns an empty list when stockupDetailList is empty.
            return stockupPickDetails;
        }

        /// <summary>
        /// 检查托盘上是否单SKU
        /// </summary>
        /// <param name="lpn"></param>
        /// <param name="inventorys"></param>
        /// <exception cref="BusinessException"></exception>
        public void CheckLpnInvs(string lpn, List<vinv_lot_loc_lpn_case> inventorys)
        {
            // A null or empty inventory list is rejected first, so the SKU check below always runs
            // on at least one row.
            if(inventorys == null || !inventorys.Any())
            { throw new BusinessException(C.R($"托盘【{lpn}】未查询到库存信息")); }
            // More than one distinct SKU_ID on the pallet is an error; exactly one passes.
            if(inventorys.Select(x => x.SKU_ID).Distinct().Count() > 1)
            { throw new BusinessException(C.R($"托盘【{lpn}】上存在多种物料")); }
        }

        #region 内部类
        #endregion
    }
}
