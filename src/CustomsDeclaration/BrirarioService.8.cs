using FluentFTP;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Entities;
using SCM.Contract.RoleManage;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IService;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.DTO.Entity;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.CustomsDeclaration.Brirario;
using SCM.WMS7.DTO.Query.CustomsDeclaration.Syravio;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Resource;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Model.Brirario;
using SCM.WMS7.Service.Common.Model.Enums;
using SCM.WMS7.Service.Common.Model.FtpPath;
using SCM.WMS7.Service.CustomsDeclaration.Brirario;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.IService.Interface;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using ServiceReference1;
using Quantum.FrameWorkCore.JsonEx;
using SCM.Contract.WMS7;
using Quantum.Application.WMS.AppInterface.AppDto;
using Quantum.Application.WMS.AppInterface;
using Quantum.Application.WMS.AppInterface.AppDto.Ysimp;
using Quantum.Applications;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 报关单服务
    /// </summary>
    public partial class BrirarioService : IBrirarioService
    {
        /// <summary>
        /// 获取所有货品及库存信息
        /// </summary>
        /// <returns></returns>
        public Tuple<object, List<VInvSkuLocQueryDTO>> SearchInventoryDataForSku(string SkuId, SearchParameters search)
        {
            //计算偏移量
            var skipCount = (search.PageInfo.CurrentPage - 1) * search.PageInfo.PageSize;
            //页面大小
            var pageSize = search.PageInfo.PageSize;

            var repo = _unity.Resolve<CrudRepositoryBase>();

            // If no rows match, both totals stay at zero instead of null.
            decimal? INV_QTY = decimal.Zero;
            decimal? ALLOCATED_QTY = decimal.Zero;

            var sku = repo.Get<v_sku_list>(x => x.SKU_ID == SkuId, true);
            if (sku == null)
            {
                throw new Exception("货品不存在");
            }

            // Only the first 1000 grouped rows are read, and paging then runs in memory on those
            // rows. A page that starts past row 1000 comes back empty. The query has no ORDER BY,
            // so the database's row order decides which rows land on each page.
            var result = repo.SqlQuery<VInvSkuLocQueryDTO>(@"SELECT a.OWNER_ID,a.SKU_ID,a.LOC,SUM(INV_QTY) AS INV_QTY,SUM(ALLOCATED_QTY) AS ALLOCATED_QTY,b.ZONE_ID 
                            FROM inv_lot_loc_lpn_case AS a JOIN location AS b ON a.LOC = b.LOC
                            WHERE a.INV_QTY > 0 AND a.SKU_ID = @SkuId AND b.ZONE_ID NOT IN ('9904','9906','9908','9910') AND b.LOC != 'PICKTO' GROUP BY a.OWNER_ID, a.SKU_ID, a.LOC, b.ZONE_ID LIMIT 1000", new { SkuId = sku.SKU_ID })
                 .Skip(skipCount).Take(pageSize).ToList();
            if (result != null && result.Any())
            {
                // These totals cover only the rows on the current page, not every location holding
                // the product.
                INV_QTY = result.Sum(x => x.INV_QTY);
                ALLOCATED_QTY = result.Sum(x => x.ALLOCATED_QTY);
            }

            return new Tuple<object, List<VInvSkuLocQueryDTO>>(new
            {
                SKU_ID = sku.SKU_ID,
                SKU_NAME = sku.SKU_NAME,
                OWNER_ID = sku.OWNER_ID,
                SKU_UDF2 = sku.SKU_UDF2,
                SKU_UDF3 = sku.SKU_UDF3,
                SALE_PRICE = sku.SALE_PRICE,
                SKU_NAME2 =sku.SKU_NAME2,
                INV_QTY,
                ALLOCATED_QTY
            }, result.OrderBy(a => a.ZONE_ID).ThenByDescending(t => t.INV_QTY).ThenBy(t => t.LOC).ToList());
        }



        /// <summary>
        /// 获取所有货品及库存信息
        /// </summary>
        /// <returns></returns>
        public List<VInvSkuLocQueryDTO> SearchInventoryDataForLoc(SearchParameters search)
        {
            var result = new List<VInvSkuLocQueryDTO>();

            var repo = _unity.Resolve<CrudRepository<vinv_sku_loc>>();
            // This adds the user's default owner to the caller's own query model, so the passed
            // search object is changed and can never return other owners' stock.
            search.QueryModel.Items.Add(new ConditionItem
            {
                Field = "OWNER_ID",
                Method = QueryMethod.Equal,
                Value = CommonMethod.GetDefaultOwnerIdByUser(LoginUser)
            });
            var list = repo.GetByPage(search).ToList();
            if (list != null && list.Any())
            {
                result = AutoMapperTool.Map<List<vinv_sku_loc>, List<VInvSkuLocQueryDTO>>(list);
            }

            return result;
        }

        /// <summary>
        /// 90天内出库商品最后拣货是拣码头信息
        /// </summary>
        /// <returns></returns>
        public List<ShippingPickDetailQueryDTO> GetLastPickLocBySku(string ownerid, string skuid)
        {
            var shippingPickDetail = new List<shipping_pick_detail>();

            DateTime dtNow = DateTime.Now;
            // Cuts the time back to midnight, so the window always starts at midnight 90 days
            // before today, whatever time the call is made. Because the filter uses a strict
            // greater-than, a record created exactly at that midnight is left out.
            dtNow = Convert.ToDateTime(dtNow.ToString("yyyy-MM-dd 00:00:00"));
            var Last90Day = dtNow.AddDays(-90);

            // The window is checked on CREATED_DATE, but the latest row is chosen by PICKED_DATE.
            // Only rows with status 30 or higher count.
            shippingPickDetail = _repo.GetQueryableByQuery<shipping_pick_detail>(q => q.OWNER_ID == ownerid && q.SKU_ID == skuid && q.ORDER_STATUS_SC >= 30 && q.CREATED_DATE > Last90Day, true)
                  .OrderByDescending(o => o.PICKED_DATE).Take(1).ToList();

            if (shippingPickDetail != null && shippingPickDetail.Any())
            {
                return WmsAutoMapper.Mapper.Map<List<shipping_pick_detail>, List<ShippingPickDetailQueryDTO>>(shippingPickDetail);
            }

            // Returns null, not an empty list, when no pick falls in the window.
            return null;
        }

        #region 新定制取消分配需求，分配数量

        /// <summary>
        /// 分配数量
        /// </summary>
        /// <param name="pickIds"></param>
        public void CancelAllocatedForQty(List<string> pickIds)
        {
            var allocationAppService = _unity.Resolve<AllocationAppService>();
            // The shipping order is taken from the first pick id only, so every id in the list
            // should belong to that same order.
            string shippingOrderId = _repo.GetByID<shipping_pick_detail>(pickIds.FirstOrDefault()).SHIPPING_ORDER_ID;

            GenerateShippingPickDetailProcess generateProcess = _unity.Resolve<GenerateShippingPickDetailProcess>();
            generateProcess.Init(shippingOrderId, pickIds);

            CancelAllocationAdditionProcess process = _unity.Resolve<CancelAllocationAdditionProcess>();
            process.Init(shippingOrderId);

            // Both processes have to be set before CancelAllocate runs so the cancellation uses
            // them.
            allocationAppService.SetCancelGenerateProcess(generateProcess);
            allocationAppService.SetCancelAdditionalProcess(process);

            allocationAppService.CancelAllocate(new List<string> { shippingOrderId, });

            //异步发送出库取消消息
            new TaskContextWithWh(_unity).RunAsync(taskUnity =>
            {
                //发送出库取消消息
                SendCancelAllocateMessage(taskUnity, generateProcess.DetailUdfs);
            });
        }


        private void SendCancelAllocateMessage(IWmsWorkContext unity, List<shipping_detail_udf> detailUdf)
        {
            // Every line id across all orders goes into one string, and every grouped message
            // carries it.
            string orderId = string.Join(",", detailUdf.Select(x => x.LINE_ID).ToList());
            var whGid = CommonMethod.GetWhGid(unity);
            var messages = detailUdf.GroupBy(n => n.SHIPPING_ORDER_ID)
                .Select(n =>
                {
                    // Every message body reuses the first record's order id. The group key goes in
                    // the second item.
                    return new Tuple<string, string>(
                        new
                        {
                            ShippingOrderId = detailUdf.FirstOrDefault()?.SHIPPING_ORDER_ID,
                            OrderId = orderId,
                            WhGid = whGid
                        }.JsonSerializer(), n.Key);
                })
            .ToList();

            var userSessionId = Utility.GetUserSessionID();
            MessageTool.SaveEventLogs("WMS", "出库取消分配", messages, LoginUser, userSessionId, null, null, _whModel.WH_GID, _whModel);
        }
        #endregion
    }
}
