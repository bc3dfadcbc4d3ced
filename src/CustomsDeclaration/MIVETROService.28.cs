/*
 * Builds the print data for one wave's pick onto a target LPN. It first checks WAVE_ID and
 * TO_LPN_ID, then loads the pick rows from the shipping pick view, and after that loads the order
 * detail, detail UDF and order UDF rows for the orders and lines those picks touch. Quantities are
 * summed from numeric text held in the pick UDF fields, and each order line's expected quantity
 * comes from its order detail. Before returning, null string properties on the result and on each
 * per-SKU row are set to empty strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Service;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Service.IService;
using Microsoft.AspNetCore.Http;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.MIVETRO;
using SCM.WMS7.DTO.Edit;
using System.Net.Http;
using SCM.Contract.Common;
using SCM.Contract.WMS7;
using SCM.Contract.TMS7;
using SCM.Contract.WMS7.APIModels;
using SCM.Contract.Log;
using SCM.WMS7.Service.StockManagement;
using Newtonsoft.Json;
using System.Reflection;
using SCM.Contract.ConvertValue;
using SCM.WMS7.Model.APIModels;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : BaseService, IMLILYService
    {
        /// <summary>
        /// 获取波次拣货打印数据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public MIVETROWavePickPrintInfoDTO GetWavePickPrintData(WaveStockupPickSubmitDTO data)
        {
            var result = new MIVETROWavePickPrintInfoDTO();
            if (String.IsNullOrEmpty(data.WAVE_ID))
            {
                throw new BusinessException(C.R("WAVE_ID") + C.R("IS_NOT_NULL"));
            }
            if (String.IsNullOrEmpty(data.TO_LPN_ID))
            {
                throw new BusinessException(C.R("TO_LPN_ID") + C.R("IS_NOT_NULL"));
            }
            // Only rows matching both the wave and the target LPN count, so an LPN reused in
            // another wave contributes nothing here.
            var pickinfos = _repo.GetByQuery<v_shipping_pick_list>(q => q.WAVE_ID == data.WAVE_ID && q.TO_LPN_ID == data.TO_LPN_ID, true, true);
            if (!pickinfos.Any())
            {
                throw new BusinessException(C.R("拣货信息不存在"));
            }
            var orderIds = pickinfos.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            var lineids = pickinfos.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
            // Order ids and line ids are filtered as two separate lists, so extra detail rows can
            // load whose order and line never occur together in a pick. The later lookups match
            // both keys, so those rows are simply ignored.
            var orderDetails = _repo.GetByQuery<shipping_order_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID) && lineids.Contains(q.LINE_ID), true, true);
            var orderDetailUdfs = _repo.GetByQuery<shipping_detail_udf>(q => orderIds.Contains(q.SHIPPING_ORDER_ID) && lineids.Contains(q.LINE_ID), true, true);
            // The customer from this first pick row stands for the whole LPN.
            var pick = pickinfos.First();
            var soudfs = _repo.GetByQuery<shipping_udf>(q => orderIds.Contains(q.SHIPPING_ORDER_ID), true, false);
            decimal temp = -1;
            result.LPN_ID = data.TO_LPN_ID;
            // Text that fails to parse, or isn't greater than -1, counts as 0. For example, "3",
            // "abc" and "2.5" give 5.5.
            result.TOTAL_QTY = pickinfos.Sum(s => decimal.TryParse(s.PICK_UDF6, out temp) && temp > -1 ? temp : 0);
            // This counts distinct CASE_ID values, and rows with a null CASE_ID form one group.
            result.CASE_COUNT = pickinfos.GroupBy(g => g.CASE_ID).Count();
            result.CUSTOMER_ID = pick.CUSTOMER_ID;
            // SO_UDF11 comes from whichever order UDF row is first, while SO_UDF12 is the smallest
            // value across all the loaded orders.
            result.SO_UDF11 = soudfs?.FirstOrDefault()?.SO_UDF11;
            result.SO_UDF12 = soudfs?.Min(m => m.SO_UDF12);
            result.USER_ID = UserContext.GetLoginUser().UserID;
            var pickDetial = new List<MIVETROWavePickPrintPickInfoDTO>();
            decimal temp1 = -1;
            decimal temp2 = -1;
            decimal temp3 = -1;
            decimal temp6 = -1;
            // Each SKU on the LPN gets one print row.
            foreach (var item in pickinfos.GroupBy(g => g.SKU_ID))
            {
                // Expected lines are grouped by order and line, so a line picked in several rows
                // appears once. First throws if a line has no detail or detail UDF row.
                pickDetial.Add(new MIVETROWavePickPrintPickInfoDTO
                {
                    SKU_ID = item.Key,
                    EXPECT_PICK_LIST = item.GroupBy(g => new { g.SHIPPING_ORDER_ID, g.ORDER_LINE_ID })
                    .Select(s => new MIVETROWavePickPrintExpectPickInfoDTO
                    {
                        UOM_ID = s.First().UOM_ID,
                        SOD_UDF19 = orderDetailUdfs.First(f => f.SHIPPING_ORDER_ID == s.Key.SHIPPING_ORDER_ID && f.LINE_ID == s.Key.ORDER_LINE_ID).SOD_UDF19,
                        SKU_EXPECT_QTY = orderDetails.First(f => f.SHIPPING_ORDER_ID == s.Key.SHIPPING_ORDER_ID && f.LINE_ID == s.Key.ORDER_LINE_ID).ORDER_QTY ?? 0
                    }).ToList(),
                    UOM_ID = item.First().UOM_ID,
                    //拣货数量(包括超发数量)
                    SKU_PICKED_QTY = item.Sum(s1 => (decimal.TryParse(s1.PICK_UDF6, out temp6) && temp6 > -1)? temp6 : 0),
                    //超发数量
                    SKU_EXCEED_QTY = item.Sum(s1 => (decimal.TryParse(s1.PICK_UDF1, out temp1) && temp1 > -1)? temp1 : 0),
                    //实发数量
                    SKU_OUT_QTY = item.Sum(s1 => (decimal.TryParse(s1.PICK_UDF2, out temp2) && temp2 > -1)? temp2 : 0),
                    //出表
                    BORROW_LIST = item.Where(w => !String.IsNullOrEmpty(w.PICK_UDF4)).GroupBy(g => g.PICK_UDF4).Select(s1 => new MIVETROWavePickPrintBorrowInfoDTO
                    {
                        CUSTOMER_ID = s1.Key,
                        QTY = s1.Sum(s2 => (decimal.TryParse(s2.PICK_UDF3, out temp3) && temp3 > -1)? temp3 : 0)
                    }).ToList()
                });
            }
            result.PICK_DETIAL = pickDetial;
            //空值转空字符串
            var pickDetialProperties = typeof(MIVETROWavePickPrintInfoDTO).GetProperties();
            var pickDetailSubDetailProperties = typeof(MIVETROWavePickPrintPickInfoDTO).GetProperties();
            // This pass only covers the top-level string properties. The nested expect and borrow
            // lists keep any null strings they have.
            foreach (var pickDetialProperty in pickDetialProperties)
            {
                if (pickDetialProperty.PropertyType == typeof(String) && pickDetialProperty.GetValue(result) == null)
                {
                    pickDetialProperty.SetValue(result, "");
                }
            }
            // This pass applies the same null-to-empty rule to each SKU row, using property info
            // that was read once outside the loop.
            foreach (var pickDetailSubDetail in result.PICK_DETIAL)
            {
                foreach (var pickDetailSubDetailProperty in pickDetailSubDetailProperties)
                {
                    if (pickDetailSubDetailProperty.PropertyType == typeof(String) && pickDetailSubDetailProperty.GetValue(pickDetailSubDetail) == null)
                    {
                        pickDetailSubDetailProperty.SetValue(pickDetailSubDetail, "");
                    }
                }
            }

            return result;
        }


    }
}
