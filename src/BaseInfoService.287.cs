/*
 * Builds the JSON reply for a wave-picking step from the shipping orders keyed in the
 * wavePickDatas field. It opens a child container for the current warehouse and loads the wave,
 * order-detail and pick-detail rows of those orders through one repository. It then turns them
 * into per-line and per-SKU summaries. The reply depends on whether any pick row still has
 * allocated quantity: Status "N" with the next location to visit, or Status "Y" when nothing
 * remains. The field must be filled before the call.
 */
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Dapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Helpers;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.WmsFrameWorkCore.ApiHelper;
using SCM.Contract.ConvertValue;
using SCM.Contract.WebWork;
using SCM.WMS7.DAL.Iconfig;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.AgileOWeb;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperDb;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
     
        

        #region 波次捡货 

      
    
        public string WavePickCaseByLocNewResult()
        {
            // With no orders to summarise the method returns null rather than a JSON reply.
            if (wavePickDatas == null || !wavePickDatas.Any())
            {
                return null;
            }

            // The child container is disposed at the end of this block, so the repository resolved
            // from it must not be kept beyond this call.
            using (var curContainer = UnityTool.GetCreateChildContainer(CommonMethod.GetWh(unity)))
            {
               var curContext = curContainer.WorkContext as IWmsWorkContext;
                var _wavedetailRepository = curContext.Resolve<CrudRepositoryBase>();
               // Keys may repeat an order ID, and Distinct keeps the list used in the three
               // queries short; each query is waited on synchronously through Result.
               var waveOrderIds = wavePickDatas.Keys.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                var waveRes = _wavedetailRepository.GetByQueryAsync<wave_detail>(q => waveOrderIds.Contains(q.SHIPPING_ORDER_ID)).Result;
                var orderDetails = _wavedetailRepository.GetByQueryAsync<shipping_order_detail>(q => waveOrderIds.Contains(q.SHIPPING_ORDER_ID)).Result;
                var pickDetails = _wavedetailRepository.GetByQueryAsync<shipping_pick_detail>(q => waveOrderIds.Contains(q.SHIPPING_ORDER_ID)).Result;
                // QTY is the total PICKED_QTY of the whole order, so every wave line of the same
                // order carries the same figure.
                var waveOrderLines = waveRes.Select(s => new WaveOrderLineResult()
                {
                    ShippingOrderID = s.SHIPPING_ORDER_ID,
                    Num = s.LINE_ID.ToString(),
                    QTY = pickDetails.Where(w => w.SHIPPING_ORDER_ID == s.SHIPPING_ORDER_ID).Sum(a => a.PICKED_QTY).ToString(),

                }).ToList();
                // Quantities are summed across all orders per SKU, and the name is taken from the
                // first row in each group.
                var orderDetailsList = orderDetails.GroupBy(g => g.SKU_ID).Select(s => new WaveSkusResult()
                {
                    SKU_ID = s.Key,
                    SKU_NAME = s.FirstOrDefault().SKU_NAME,
                    TOTAL_QTY = s.Sum(s1 => s1.ORDER_QTY).ToString(),
                    SURPLUS_PICK_QTY = s.Sum(s1 => s1.ALLOCATED_QTY).ToString()
                }).ToList();
                if (pickDetails.Any(a => a.ALLOCATED_QTY>0))
                {
                    var locDetails = pickDetails.Where(w => w.ALLOCATED_QTY > 0).OrderBy(o => o.LOC).ToList();
                    // When this switch is on, rows whose PICK_UDF1 is already set are dropped; if
                    // that drops every row, NEXT_LOC is empty and TotalPickQty is "0" while Status
                    // stays "N".
                    if (CacheSysSetting.IsSettingSwitchOn(curContext, "SYS-SLHK-10001", (string)null, false) == true)
                    {
                        locDetails = locDetails.Where(w => string.IsNullOrWhiteSpace(w.PICK_UDF1)).ToList();
                    }
                    return new WavePickResult()
                    {
                        EXEC_RESULT = "Y",
                        WaveId = "N",
                        Status = "N",
                        NEXT_LOC = locDetails.Count > 0 ? locDetails.FirstOrDefault().LOC : "",
                        TotalPickQty = locDetails.Sum(s => s.ALLOCATED_QTY).ToString(),
                        waveOrderLine = waveOrderLines.OrderBy(o => o.Num).ToList(),
                        waveSkuList = orderDetailsList
                    }.JsonSerializer(false);
                }
                else
                {
                    // Nothing is left allocated, so the wave counts as fully picked and the lines
                    // keep their query order.
                    return new WavePickResult()
                    {
                        EXEC_RESULT = "Y",
                        WaveId = "N",
                        Status = "Y",
                        TotalPickQty = "",
                        waveOrderLine = waveOrderLines,
                        waveSkuList = orderDetailsList
                    }.JsonSerializer(false);
                }
            }
          
        }

        #endregion
    }
}
