/*
 * This partial BaseInfoService records feedback results on warehouse rows and wraps receipt
 * queries. Each feedback method resolves a CrudRepositoryBase and loads the rows that match its
 * keys. If none match, it returns a message without writing anything; otherwise it writes the
 * caller's text into a UDF column on every matching row and commits once through _unitofWork.
 * Exceptions are caught and turned into a message built from the innermost exception, so a
 * non-empty return means failure and an empty string means success. The query methods replace a
 * null SearchParameters with an empty one and delegate to IReceiptService.
 */
using Dapper;
using MySqlConnector;
using Newtonsoft.Json;
using SCM.Contract.ConvertValue;
using SCM.Contract.ConvertValue.IService;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.Service;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Modelex;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.ResponseUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DTOExtenstion;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 入库验货完成反馈
        /// </summary>
        /// <param name="receipt_id">入库单号</param>
        /// <param name="line_id">行号</param>
        /// <param name="lpn_id">LPN号</param>
        /// <param name="result_msg">结果信息</param>
        /// <returns></returns>
        public string ReceiptCheckFeekBack(string receipt_id, decimal line_id, string lpn_id, string result_msg)
        {
            // The three keys are grouped in one object so the query lambda and both messages
            // report the same values.
            var p = new
            {
                receipt_id = receipt_id,
                line_id = line_id,
                lpn_id = lpn_id
            };
            string result = string.Empty;
            // The repository is resolved fresh on each call, but the commit goes through
            // _unitofWork rather than through this repository.
            var commonDao = unity.Resolve<CrudRepositoryBase>();
            try
            {
                List<receipt_detail_history> list = new List<receipt_detail_history>();
                // Rows must match all three keys exactly, and line_id is compared as a decimal.
                list = commonDao.GetByQuery<receipt_detail_history>(c => c.RECEIPT_ID == p.receipt_id && c.RECEIPT_LINE_ID == p.line_id && c.LPN_ID == p.lpn_id);
                // Returning here skips both the update loop and the commit, so a not-found result
                // leaves no changes to persist.
                if (list.Count == 0)
                {
                    result = string.Format("入库单{0},行号{1},lpn{2}未找到数据", p.receipt_id, p.line_id, p.lpn_id);
                    return result;
                }
                // Every matching row gets the same message in RDH_UDF1; if several history rows
                // share the key, all of them are overwritten.
                foreach (var item in list)
                {
                    item.RDH_UDF1 = result_msg;
                    commonDao.Update(item);
                }
                // Commit runs once, after all rows have been updated.
                _unitofWork.Commit(true);
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps nested exceptions, so the message shows the innermost
                // cause, for example a database error rather than its wrapper.
                result = string.Format("入库单{0},行号{1},lpn{2}异常:{3}", p.receipt_id, p.line_id, p.lpn_id, ex.GetBaseException().Message);
            }
            // Stays empty on success; callers tell success from failure by whether this string is
            // empty.
            return result;
        }

        /// <summary>
        /// 出库备货结果反馈
        /// </summary>
        /// <param name="SHIPPING_ORDER_ID">出库单号</param>
        /// <param name="LPN_ID">LPNC箱号</param>
        /// <param name="loc">备货区货位，不显示</param>
        /// <param name="SSD_UDF1">备货结果，栈板已上架</param>
        /// <returns></returns>
        public string ShippingStockupCheckFeekBack(string SHIPPING_ORDER_ID, string LPN_ID, string loc, string SSD_UDF1)
        {
            string result = string.Empty;
            var commonDao = unity.Resolve<CrudRepositoryBase>();
            try
            {
                List<shipping_stockup_detail> list = new List<shipping_stockup_detail>();
                // Unlike ShippingResultFeekBack, loc is always part of the equality filter here,
                // even when it is empty.
                list = commonDao.GetByQuery<shipping_stockup_detail>(p => p.SHIPPING_ORDER_ID == SHIPPING_ORDER_ID && p.LPN_ID == LPN_ID && p.LOC == loc);
                if (list.Count == 0)
                {
                    result = "出库单号" + SHIPPING_ORDER_ID + ",LPN_ID:" + LPN_ID + ",LOC:" + loc + "未找到数据";
                    return result;
                }
                foreach (var item in list)
                {
                    // Only SSD_UDF1 is written; the other columns on the stockup row are left as
                    // loaded.
                    item.SSD_UDF1 = SSD_UDF1;
                    commonDao.Update(item);
                }
                _unitofWork.Commit(true);
            }
            catch (Exception ex)
            {
                result = "出库单号" + SHIPPING_ORDER_ID + ",LPN_ID:" + LPN_ID + ",LOC:" + loc + "异常:" + ex.GetBaseException().Message;
            }
            return result;
        }

        /// <summary>
        /// 出库备货结果反馈
        /// <param name="SHIPPING_ORDER_ID">出库单号</param>
        /// <param name="LPN_ID">LPNC箱号</param>
        /// <param name="LOC">备货区货位，不显示</param>
        /// <param name="SSD_UDF1">备货结果，栈板已上架</param>
        /// <param name="SSD_UDF2">托盘数量</param>
        /// <param name="SO_UDF2">备货明细数</param>
        /// <returns></returns>
		public string ShippingResultFeekBack(string SHIPPING_ORDER_ID, string LPN_ID, string LOC, string SSD_UDF1, string SSD_UDF2, string SO_UDF2)
        {
            string result = string.Empty;
            var commonDao = unity.Resolve<CrudRepositoryBase>();
            try
            {
                List<shipping_stockup_detail> list = new List<shipping_stockup_detail>();
                List<shipping_udf> listdf = new List<shipping_udf>();
                // The filter always starts with SHIPPING_ORDER_ID. LPN_ID and LOC are added only
                // when GetRealString gives a non-empty value; for example, LPN_ID "" with LOC "A1"
                // filters on order id and LOC only.
                Expression<Func<shipping_stockup_detail, bool>> where = CommonMethod.ScreenListWhere<shipping_stockup_detail>(null, new List<object[]>() { new object[] { "SHIPPING_ORDER_ID", SHIPPING_ORDER_ID } });
                if (!string.IsNullOrEmpty(CommonMethod.GetRealString(LPN_ID)))
                {
                    where = CommonMethod.ScreenListWhere<shipping_stockup_detail>(where, new List<object[]>() { new object[] { "LPN_ID", LPN_ID } });
                }
                if (!string.IsNullOrEmpty(CommonMethod.GetRealString(LOC)))
                {
                    where = CommonMethod.ScreenListWhere<shipping_stockup_detail>(where, new List<object[]>() { new object[] { "LOC", LOC } });
                }
                // The database query filters on order id alone; the optional LPN and LOC
                // conditions are applied afterwards in memory.
                list = commonDao.GetByQuery<shipping_stockup_detail>(p => p.SHIPPING_ORDER_ID == SHIPPING_ORDER_ID);
                // The built expression is compiled to a delegate and run over the loaded list,
                // which narrows it to the requested LPN and location.
                list = list.Where(where.Compile()).ToList();
                // shipping_udf rows are loaded for the whole order, independent of the LPN and LOC
                // filters.
                listdf = commonDao.GetByQuery<shipping_udf>(p => p.SHIPPING_ORDER_ID == SHIPPING_ORDER_ID);
                // Only the stockup list decides not-found; an order with matching stockup rows but
                // no shipping_udf rows still succeeds.
                if (list.Count == 0)
                {
                    result = "出库单号" + SHIPPING_ORDER_ID + ",LPN_ID:" + LPN_ID + ",LOC:" + LOC + "未找到数据";
                    return result;
                }
                foreach (var item in list)
                {
                    item.SSD_UDF1 = SSD_UDF1;
					// SSD_UDF2 is written next to SSD_UDF1, so both values land on the same rows.
					item.SSD_UDF2 = SSD_UDF2;
                    commonDao.Update(item);
                }
				// Every shipping_udf row of the order gets SO_UDF2, even when only some stockup
				// rows matched the LPN or location.
				foreach (var item in listdf)
				{
					item.SO_UDF2 = SO_UDF2;
					commonDao.Update(item);
				}
				// A single commit covers the updates to both tables.
				_unitofWork.Commit(true);
            }
            catch (Exception ex)
            {
                result = "出库单号" + SHIPPING_ORDER_ID + ",LPN_ID:" + LPN_ID + ",LOC:" + LOC + "异常:" + ex.GetBaseException().Message;
            }
            return result;
        }

        /// <summary>
        /// 移动库存结果反馈
        /// <param name="MOVE_ID">单号</param>
        /// <param name="LPN_ID">LPNC箱号</param>
        /// /// <param name="RESULT_MSG">结果信息</param>
        /// <returns></returns>
        public string MoveResultFeekBack(string MOVE_ID, string LPN_ID, string RESULT_MSG)
        {
            string result = string.Empty;
            var commonDao = unity.Resolve<CrudRepositoryBase>();
            try
            {
                List<inv_move_detail> list = new List<inv_move_detail>();
                // Same pattern as the shipping feedback: the filter starts with MOVE_ID and adds
                // LPN_ID only when it is non-empty.
                Expression<Func<inv_move_detail, bool>> where = CommonMethod.ScreenListWhere<inv_move_detail>(null, new List<object[]>() { new object[] { "MOVE_ID", MOVE_ID } });
                if (!string.IsNullOrEmpty(CommonMethod.GetRealString(LPN_ID)))
                {
                    where = CommonMethod.ScreenListWhere<inv_move_detail>(where, new List<object[]>() { new object[] { "LPN_ID", LPN_ID } });
                }
                list = commonDao.GetByQuery<inv_move_detail>(p => p.MOVE_ID == MOVE_ID);
                // The LPN condition is applied in memory to the rows already loaded for the move
                // id.
                list = list.Where(where.Compile()).ToList();
                if (list.Count == 0)
                {
                    // This message lists only the keys and has no not-found text, but it is
                    // non-empty, so callers still see a failure.
                    result = "移动单号" + MOVE_ID + ",LPN_ID:" + LPN_ID;
                    return result;
                }
                foreach (var item in list)
                {
                    // Every matching move detail row receives the same RESULT_MSG in MOVED_UDF1.
                    item.MOVED_UDF1 = RESULT_MSG;
                    commonDao.Update(item);
                }
                _unitofWork.Commit(true);
            }
            catch (Exception ex)
            {
                // The result starts empty, so this message is the only output on failure.
                result = "移动单号" + MOVE_ID + ",LPN_ID:" + LPN_ID + "异常:" + ex.GetBaseException().Message;
            }
            return result;
        }

        /// <summary>
        /// 根据ID查询入库单商品数据
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<ReceiptDetailQueryDTO> SearchReceiptDetail(SearchParameters search, bool includeDistribute = false, bool isConvertSkuBarcode = true)
        {
            //判断是否查询为空
            if (search == null)
            {
                // A null search becomes an empty parameter set, so the query runs without any
                // filters.
                search = new SearchParameters();
            }

            IReceiptService receiptService = unity.Resolve<IReceiptService>();
            if (isConvertSkuBarcode)
            {
                // Runs on the search parameters before the receipt query and is skipped when
                // isConvertSkuBarcode is false.
                GetSkuIdBySkuBarcode(search);
            }
            var list = receiptService.SearchReceiptDetail(search);
            if (includeDistribute)
            {
                // ReceiptDetailData is read from the same receiptService instance after its
                // SearchReceiptDetail call, so this step has to follow that query on that
                // instance.
                var distributeQty = unity.Resolve<DistributeService>().SearchDistributedQty(receiptService.ReceiptDetailData);
                if (distributeQty.Count > 0)
                {
                    foreach (var dict in distributeQty)
                    {
                        // Each distributed quantity is keyed by receipt id and line id and written
                        // onto the list row with the same pair.
                        list.FirstOrDefault(n => n.RECEIPT_ID == dict.Key.RECEIPT_ID && n.LINE_ID == dict.Key.LINE_ID).DISTRIBUTED_QTY = dict.Value;
                    }
                }
            }

            // Without includeDistribute, the list is returned exactly as the receipt service built
            // it.
            return list;
        }

        /// <summary>
        /// 获取DTO扩展交换数据接口工厂
        /// </summary>
        /// <typeparam name="TModel"></typeparam>
        /// <returns></returns>
        public IDTOExtensionFactory<TModel> GetExtensionFactory<TModel>()
        {
            // A new default factory is created on each call; no instance is cached or shared.
            return new DTOExtensionDefaultFactory<TModel>();
        }
        /// <summary>
        /// 获取DTO扩展交换数据接口工厂
        /// </summary>
        /// <typeparam name="TModel"></typeparam>
        /// <returns></returns>
        public IDTOExtensionFactory GetExtensionFactory()
        {
            // The non-generic overload likewise returns a fresh default factory.
            return new DTOExtensionDefaultFactory();
        }

        /// <summary>
        /// 获取入库预约明细
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<ReceiptAppointmentDetailQueryDTO> SearchReceiptAppointmentDetail(SearchParameters search)
        {
            //判断是否查询为空
            if (search == null)
            {
                // Same null handling as SearchReceiptDetail, so the query always gets a parameter
                // object.
                search = new SearchParameters();
            }

            // No SKU barcode conversion happens here; the parameters go to the receipt service
            // unchanged.
            IReceiptService receiptService = unity.Resolve<IReceiptService>();
            //进行数据查询
            return receiptService.SearchReceiptAppointmentDetail(search);
        }
    }
}
