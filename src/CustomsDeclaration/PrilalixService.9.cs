using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using AutoMapper;
using Dapper;
using Elasticsearch.Net;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Quantum;
using Quantum.Applications;
using Quantum.Framework.WebApp.Core;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.PrintModel;
using Quantum.FrameWorkCore.CommonModels.WarehouseCore;
using Quantum.FrameWorkCore.Config;
using Quantum.FrameWorkCore.Model;
using Quantum.FrameWorkCore.Tools;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.ActionParam;
using SCM.WMS7.DTO.CorrectRule;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.RequestParam;
using SCM.WMS7.DTO.ResultModel;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.StoreWorkflow;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 描述： 海关清单实现
    /// </summary>
    public partial class PrilalixService : BaseService, IPrilalixService
    {
        /// <summary>
        /// 磅房核对时检查订单数据与即时库存是否足够
        /// </summary>
        /// <param name="ShippingOrderDetailList"></param>
        /// <param name="invList"></param>
        private void checkInv(List<ShippingOrderDetailEditDTO> ShippingOrderDetailList, List<vinventory> invList)
        {
            ShippingOrderDetailList.Select(l => l.SKU_ID).Distinct().ToList().ForEach(d =>
            {
                var skuOrderQty = ShippingOrderDetailList.FindAll(sd => sd.SKU_ID == d).Sum(sd => sd.ORDER_QTY);
                var skuInvQty = invList.FindAll(sd => sd.SKU_ID == d).Sum(sd => sd.AVAILABLE_QTY);
                if (skuOrderQty > skuInvQty)
                {
                    throw new Exception(C.R($"货品{d}的库存不足:订单量为{skuOrderQty}库存可用量为{skuInvQty}"));
                }
            });
        }

        /// <summary>
        /// 获取称重发货批次交接打印数据
        /// </summary>
        /// <param name="skuIDs">货品ID集合</param>
        /// <param name="invList">库存数据</param>
        /// <param name="skuList">SKU数据集合</param>
        /// <param name="packDetailList">包装明细数据集合</param>
        /// <param name="packIDs">包装ID集合</param>
        /// <param name="uomList">存码集合</param>
        /// <param name="uomID">存码ID集合</param>
        /// <param name="resultData">返回打印数据</param>
        private void GetLabPrintData(IEnumerable<string> skuIDs, List<vinventory> invList, List<sku> skuList, List<pack_detail> packDetailList, IEnumerable<string> packIDs, List<uom> uomList, IEnumerable<string> uomID, List<object> resultData)
        {
            skuIDs.ToList().ForEach(d =>
            {
                var invs = invList.FindAll(inv => inv.SKU_ID == d);
                var skuInfo = skuList.FirstOrDefault(s => s.SKU_ID == d);
                if (skuInfo != null)
                {
                    var udf = skuInfo.sku_udf;
                    var packs = packDetailList.FindAll(p => skuInfo.PACK_ID == p.PACK_ID);
                    var uomDto = WmsAutoMapper.Mapper.Map<List<pack_detail>, List<PackDetailQueryDTO>>(packs);
                    uomDto.ForEach(packDto =>
                    {
                        if (!string.IsNullOrEmpty(packDto.UOM_ID))
                        {
                            var curUom = uomList?.FirstOrDefault(u => u.UOM_ID == packDto.UOM_ID);
                            packDto.UOM_NAME = curUom?.UOM_NAME;
                        }
                    });

                    invs.GroupBy(t => t.LOT_ATTR04).ToList().ForEach(l =>
                    {
                        var result = new
                        {
                            SKU_ID = d,
                            SKU_NAME = invs.FirstOrDefault()?.SKU_NAME,
                            LOT_ATTR04 = l.Key,
                            SKU_SPEC = skuInfo == null ? "" : skuInfo.SKU_SPEC,
                            SKU_STYLE = skuInfo == null ? "" : skuInfo.SKU_STYLE,
                            SKU_UDF10 = udf == null ? "" : udf.SKU_UDF10,
                            AVAILABLE_QTY = l.Sum(iv => iv.AVAILABLE_QTY),
                            LOT_ATTR02 = l.FirstOrDefault()?.LOT_ATTR02,
                            PackDetails = uomDto,
                            COUNTRY_OF_ORIGIN = skuInfo?.COUNTRY_OF_ORIGIN
                        };
                        resultData.Add(result);
                    });
                }
            });
        }

        /// <summary>
        /// 分组出货单主要信息
        /// </summary>
        /// <param name="dd"></param>
        /// <param name="groupFileds"></param>
        /// <returns></returns>
        private PickDetailGroupDTO getShippingOrderGroupDTO(List<v_shipping_pick_list> dd,
            List<shipping_detail_udf> detailUdfs,
            List<string> groupFileds, string skuOwnerId,
            List<shipping_order_detail> details)
        {
            dd.ForEach(x => { x.SO_REMARK = detailUdfs.FirstOrDefault(p => p.LINE_ID == x.ORDER_LINE_ID)?.SOD_REMARK; });


            var groupList = dd.Select(n =>
                    new
                    {
                        groupKey = CommonMethod.GenerateUniqueKey(n, groupFileds.ToArray()),
                        obj = n
                    })
                .GroupBy(n => n.groupKey).Select(n =>
                {
                    var res = n.First().obj;
                    var entity = new PickDetailGroupDTO();
                    entity.Extend(res);
                    var lineIds = n.Select(p => p.obj.ORDER_LINE_ID).Distinct().ToList();
                    entity.SKU_NAME = cacheOwnerInfo.GetSku(skuOwnerId, res.SKU_ID)?.SKU_NAME;
                    ////订单明细数据
                    var skuLine = details.Where(p => lineIds.Contains(p.LINE_ID)).ToList();
                    entity.ORDER_QTY = skuLine.Sum(p => p.ORDER_QTY.Value);
                    entity.ALLOCATED_QTY = n.Sum(m => m.obj.ALLOCATED_QTY);
                    entity.PICKED_QTY = n.Sum(m => m.obj.PICKED_QTY);
                    entity.SHIPPED_QTY = skuLine.Sum(p => p.SHIPPED_QTY.Value);
                    entity.PICK_IDS = n.Select(p => p.obj.PICK_ID).Distinct().ToList();
                    entity.lineIds = lineIds;

                    entity.SOD_REMARK = detailUdfs.FirstOrDefault(p => lineIds.Contains(p.LINE_ID))?.SOD_REMARK;
                    return entity;
                }).ToList();

            return groupList.First();
        }

#if CANNOT_COMPILE // private, nothing calls it; dbhelper/UpdateEntity/addTask are in no file
        /// <summary>
        /// 更新 ASRS订单状态
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        private void updateASRSShippingOrder(List<string> shippingOrderIds, Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO user, string userssid)
        {
            shippingOrderIds.ForEach(shippingOrderId =>
            {
                var shippingOrderEntity = dbhelper.FindList<shipping_order>(a =>
                    a.SHIPPING_ORDER_ID == shippingOrderId);
                var shippingOrderEdit = new ShippingOrderEditDTO();
                shippingOrderEdit.Extend(shippingOrderEntity.FirstOrDefault());
                shippingOrderEdit.ORDER_STATUS = null;
                shippingOrderEntity = UpdateEntity<shipping_order, ShippingOrderEditDTO>(shippingOrderEdit, shippingOrderEntity,true);

                var shippingOrderChange = new List<SharpThread.Argument<Quantum.Framework.IWmsWorkContext>>
                {
                    new SharpThread.Argument<Quantum.Framework.IWmsWorkContext>(taskUnity =>
                    {
                        MessageTool.SaveEventLog("WMS",C.R("驳回后发送钉钉通知"),
                            Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(shippingOrderEdit, false),user,userssid,null,null,null,null,wh, false, false); 
                    })
                };
                addTask(shippingOrderChange);
                var safeOrderId = shippingOrderId?.Replace("\\", "\\\\").Replace("'", "''");
                dbhelper.ExecuteSqlString($" update allocate_store_alloc set  ALLOC_QTY=FEFO01_DATE where ORDER_ID ='{safeOrderId}'");
            });
        }
#endif
    }
}
