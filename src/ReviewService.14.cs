/*
 * Serves goods review and wave sowing: it resolves scanned barcodes to SKU ids, finds pick lines
 * still awaiting review, and manages packing cartons. Barcodes are looked up first in the
 * sku_barcode table and then in the sku master table, and the result narrows pick-detail or sowing
 * queries. Carton methods load packing rows through _unity repositories, change them, and persist
 * with a single Commit on _unitOfWork. The sowing-wall reads build a WHERE fragment from escaped
 * values and pass it to DBSql.GetWaveSowingSql under a template key, mapping the rows to
 * WaveSowing through the _punitOfWork data context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using AutoMapper;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.MapperEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
using SCM.Contract.WMS7.Common.ConvertHepler;
using Quantum.FrameWorkCore.BaseClass.Contract.Entity;
using SCM.Contract.WMS7.Common.GenNextNo;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Enum;
using SCM.Contract.Common.ConvertHepler;
using SCM.Contract.Common.GenNextNo;
using Quantum.Framework.CodeGenerator;
using SCM.WMS7.DTO.Dto;
using SCM.WMS7.Service.Common.OtherApi;
using SCM.WMS7.DTO.Other;
using Quantum.Framework.WebApp.Model;
using Newtonsoft.Json;
using Quantum.Applications;
using System.Security.Cryptography;
using System.ServiceModel.Channels;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 审货
    /// </summary>
    public partial class ReviewService : BaseService, IReviewService
    {
        #region 根据扫描条码抓取拣货数据
        /// <summary>
        /// 根据扫描条码抓取拣货数据
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="id"></param>
        /// <param name="ordreid"></param>
        /// <param name="ownerId"></param>
        /// <param name="skuBarCode"></param>
        /// <returns></returns>
        private List<shipping_pick_detail> GetPickDetailByBarCode(IWmsWorkContext unity, string id, List<string> ordreid, string ownerId, string skuBarCode)
        {
            // Starts as null and is returned as null when no SKU can be resolved, so callers must
            // handle null as well as an empty list.
            List<shipping_pick_detail> pickdetaillist = null;
            var _skuId = string.Empty;
            //扫描到的条码，也有可能是UPC码，或者货品编码
            if (!string.IsNullOrEmpty(ownerId))
            {
                // A scanned code matches when it equals the SKU_ID or any of B_UDF1 to B_UDF10 for
                // this owner. For example, scanning "123" when B_UDF3 of SKU "S1" is "123" gives
                // "S1". Distinct then FirstOrDefault keeps a single SKU if several rows match.
                _skuId = unity.CR<CrudRepository<sku_barcode>>(_skuBarcodeCrud).GetByQuery(q => q.OWNER_ID == ownerId && (q.SKU_ID == skuBarCode || q.B_UDF1 == skuBarCode || q.B_UDF2 == skuBarCode || q.B_UDF3 == skuBarCode || q.B_UDF4 == skuBarCode || q.B_UDF5 == skuBarCode || q.B_UDF6 == skuBarCode || q.B_UDF7 == skuBarCode || q.B_UDF8 == skuBarCode || q.B_UDF9 == skuBarCode || q.B_UDF10 == skuBarCode)).Select(s => s.SKU_ID).Distinct().FirstOrDefault();
                //从货品表读取，输入的如果是货品编码，理论上可以从这里读取出来
                if (_skuId == null || string.IsNullOrEmpty(_skuId))
                {
                    // Fallback for a code that is itself a SKU code with no barcode row. It still
                    // has to belong to the same owner.
                    var sku = unity.CR<CrudRepository<sku>>(_skuCrud).GetByQuery(q => q.OWNER_ID == ownerId && q.SKU_ID == skuBarCode).FirstOrDefault();
                    if (sku != null)
                    {
                        _skuId = sku.SKU_ID;
                    }
                }
            }
            // With no owner id, or a code found in neither table, no pick query runs.
            if (!string.IsNullOrEmpty(_skuId))
            {
                #region 优先找有波次订单的商品播种位
                //找到属于这个货主、属于这次扫描的SKU、拣货数量大于审货数量的拣货记录
                if (StringHelper.IsEmpty(pickdetaillist))
                {
                    // Keeps only lines with quantity left to review. For example, picked 5 and
                    // reviewed 3 is kept with 2 left, while picked 5 and reviewed 5 is dropped.
                    pickdetaillist = unity.CR<CrudRepository<shipping_pick_detail>>(_shippingPickDetailCrud).GetByQuery(q => ordreid.Contains(q.SHIPPING_ORDER_ID)).Where(q => q.OWNER_ID == ownerId && q.SKU_ID == _skuId && ((q.PICKED_QTY - q.REVIEWED_QTY) > 0)).ToList();
                }
                else
                {
                    // Re-filters an already loaded list by the same owner, SKU and
                    // remaining-quantity rules, and queries again only if nothing survives.
                    pickdetaillist = pickdetaillist.Where(s => s.OWNER_ID == ownerId && s.SKU_ID == _skuId && ((s.PICKED_QTY - s.REVIEWED_QTY) > 0)).ToList();
                    if (StringHelper.IsEmpty(pickdetaillist))
                    {
                        pickdetaillist = unity.CR<CrudRepository<shipping_pick_detail>>(_shippingPickDetailCrud).GetByQuery(q => ordreid.Contains(q.SHIPPING_ORDER_ID)).Where(q => q.OWNER_ID == ownerId && q.SKU_ID == _skuId && ((q.PICKED_QTY - q.REVIEWED_QTY) > 0)).ToList(); 
                    }
                }
                #endregion
            }

            return pickdetaillist;
        }

        #endregion

        #region 判断订单是否有装箱信息，如果有返回箱号
        /// <summary>
        /// Returns the carton number of the first packing detail for the given orders whose status
        /// string is "10" or "20" and whose carton number is non-empty. It returns an empty string
        /// when none qualify.
        /// </summary>
        public string GetshippingPacking(List<string> shippingid)
        {
            string carNo = string.Empty;
            List<string> carStatus = new List<string>() { "10", "20" };
            var packlist = _unity.CR<CrudRepository<shipping_packing_detail>>(_shippingPackingDetailCrud)
                .GetByQuery(q => shippingid.Contains(q.SHIPPING_ORDER_ID)&& carStatus.Contains(q.CARTON_STATUS.ToString()))
                .Where(s=>!string.IsNullOrEmpty(s.CARTON_NO)&& s.CARTON_NO != "").ToList();
            // When several cartons qualify, the one returned depends on the order the repository
            // yields rows.
            if(packlist.Count> 0)
            {
                carNo = packlist[0].CARTON_NO;
            }
            return carNo;
        }
        #endregion

        #region 分门，再手工创建一个新箱号，装箱明细、装箱头表数量加1
        /// <summary>
        /// Closes the scanned carton and opens a new empty carton on the same packing header. The
        /// header's carton count is raised to match, and everything is committed together.
        /// </summary>
        public shipping_packing_detail SeparateWavePacking(string packingId, string cartonNo,string newCartonNo)
        {
            int count = 1;
            // Loads the detail by the pair of packing id and carton number.
            var packingDetail = _unity.CR<CrudRepository<shipping_packing_detail>>(_shippingPackingDetailCrud).GetByID(packingId, cartonNo);

            // Marks the current carton Complete before the new one is created, so only the new
            // carton is left open for further packing.
            packingDetail.CARTON_STATUS = CartonStatus.Complete;

            shipping_packing_detail shippingPackingDetail = new shipping_packing_detail();
            shippingPackingDetail.SHIPPING_PACKING_ID = packingDetail.SHIPPING_PACKING_ID;
            // When the caller supplies no carton number, one is generated from the shipping order
            // id.
            if (string.IsNullOrEmpty(newCartonNo))
            {
                newCartonNo = CustomerGenNext_CartonNo("", packingDetail.SHIPPING_ORDER_ID, _unity, _unitOfWork);
            }
            shippingPackingDetail.CARTON_NO = newCartonNo;
            // The new carton copies the order, external order, waybill and carton type of the
            // closed carton. It starts with quantity 0 and New status.
            shippingPackingDetail.SHIPPING_ORDER_ID = packingDetail.SHIPPING_ORDER_ID;
            shippingPackingDetail.EXTERNAL_ORDER_ID = packingDetail.EXTERNAL_ORDER_ID;
            shippingPackingDetail.WAYBILL_NO = packingDetail.WAYBILL_NO;
            shippingPackingDetail.CARTON_TYPE = packingDetail.CARTON_TYPE;
            shippingPackingDetail.CARTON_QTY = 0;
            shippingPackingDetail.IS_ACTIVE = "Y";
            shippingPackingDetail.CARTON_STATUS = CartonStatus.New;
            AutoFillModelData(shippingPackingDetail);
            _unity.CR<CrudRepository<shipping_packing_detail>>(_shippingPackingDetailCrud).Insert(shippingPackingDetail);
            var shipping = _unity.CR<CrudRepository<shipping_packing>>(_shippingPackingCrud).GetByID(packingId);
            // count is 1, so a header showing 3 cartons becomes 4.
            shipping.TOTAL_CARTON_COUNT = shipping.TOTAL_CARTON_COUNT + count;

            // A single commit covers the status change, the new detail row and the header count.
            _unity.CR<UnitOfWork<scmwmsContext>>(_unitOfWork).Commit();
            return shippingPackingDetail;
        }

        #endregion

        #region 刷新整箱完成时间

        /// <summary>
        /// Does nothing when the order list is null or empty, or when the carton number is empty.
        /// </summary>
        public void RefreshCartonReviewDate(List<string> orderids, string cartonNo)
        {
            if (orderids != null && orderids.Count > 0 && !string.IsNullOrEmpty(cartonNo))
            {
                var cartons = _unity.CR<CrudRepository<shipping_packing_detail>>(
                    _shippingPackingDetailCrud).GetByQuery(
                    q => orderids.Contains(q.SHIPPING_ORDER_ID) && q.CARTON_NO == cartonNo).ToList();
                if (cartons != null && cartons.Count > 0)
                {
                    // Takes the latest review date among all rows of this carton number across the
                    // orders.
                    var reviewdate = cartons.Max(s => s.REVIEW_DATE);
                    // If no row has a date yet (null or MinValue), the current time is used
                    // instead.
                    if (reviewdate == null || reviewdate == DateTime.MinValue)
                    {
                        reviewdate = DateTime.Now;
                    }

                    // Every row gets the same date, so rows dated 09:00 and 09:30 both end as
                    // 09:30 and the carton shares one completion time.
                    foreach (var cdetail in cartons)
                    {
                        cdetail.REVIEW_DATE = reviewdate;
                        _unity.CR<CrudRepository<shipping_packing_detail>>(_shippingPackingDetailCrud).Update(cdetail);
                    }

                    _unity.CR<UnitOfWork<scmwmsContext>>(_unitOfWork).Commit();

                }
            }
        }

        #endregion

        #region 波次播种
        #region 获取播种墙数据
        /// <summary>
        /// 获取播种墙数据
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public List<WaveSowing> GetWaveSowingCountList(List<string> id)
        {
            // With no ids the fragment stays empty, and the template runs without an order filter.
            string sqlWhere = string.Empty;
            if (id != null && id.Count > 0)
            {
                // Joining escaped ids with "','" inside the outer quotes gives, for ids a and b'c,
                // IN ('a','b''c').
                string stringid = string.Join("','", id.Select(s => EscapeSowingSqlValue(s)).ToArray());
                sqlWhere += @"  AND so.SHIPPING_ORDER_ID IN ('" + stringid + "')";
            }

            string sql = DBSql.GetWaveSowingSql("SOWING_COUNT", _punitOfWork.DataContext.Database,
                new string[] { sqlWhere });
            List<WaveSowing> pickList = CommonMethod.GetDataObjectList<WaveSowing>(_punitOfWork.DataContext, sql);
            #region 唛头处理
            if (pickList != null && pickList.Count > 0)
            {
                // Selects rows whose CASE_MARKING equals the empty string; rows with a null
                // marking are not picked up here.
                List<WaveSowing> surepickList = pickList.Where(s => s.CASE_MARKING == string.Empty || s.CASE_MARKING == "").ToList(); //获取唛头为空的数据
                if (surepickList != null && surepickList.Count > 0)
                {
                    // Case marks are numbered from 1 in result order and padded to two digits: 1
                    // gives "01", 9 gives "09", and 10 gives "10".
                    int mt = 1;
                    // When id is null the list is empty, so no trade partner or pick detail
                    // matches. The returned row is still given its marking.
                    List<string> orderIds = id ?? new List<string>();
                    foreach (var item in surepickList)
                    {
                        string marking = string.Empty;
                        if (mt < 10)
                        {
                            marking = "0" + mt.ToString();
                        }
                        else
                        {
                            marking = mt.ToString();
                        }
                        //根据订单和渠道 设置唛头
                        var tradList = _unity.CR<CrudRepository<shipping_trade_partner>>(
                            _shippingTradePartnerCrud).GetByQuery(s => orderIds.Contains(s.SHIPPING_ORDER_ID) && s.CUSTOMER_ID == item.CUSTOMER_ID).ToList();
                        if (tradList != null && tradList.Count > 0)
                        {
                            List<string> _oId =
                                tradList.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                            var _pickList = _unity.CR<CrudRepository<shipping_pick_detail>>(
                                _shippingPickDetailCrud).GetByQuery(s =>_oId
                                    .Contains(s.SHIPPING_ORDER_ID)).ToList();
                            foreach (var _detail in _pickList)
                            {
                                _detail.CASE_MARKING = marking;
                            }
                        }
                        // The marking is also set on the returned row, so callers see it without
                        // reading again.
                        item.CASE_MARKING = marking;
                        mt++;
                        // Commits after each row, so markings already assigned stay saved even if
                        // a later row fails.
                        _unity.CR<UnitOfWork<scmwmsContext>>(_unitOfWork).Commit();
                    }
                }


            }
            #endregion

            return pickList;

        }
        #endregion

        #region 获取库存播种墙数据
        /// <summary>
        /// 获取库存播种墙数据
        /// </summary>
        /// <param name="id"></param>
        /// <param name="ownerid"></param>
        /// <param name="skuBarCode"></param>
        /// <returns></returns>
        public List<WaveSowing> GetWaveSowingList(List<string> id, string ownerid = "", string skuBarCode = "")
        {
            // The base condition keeps only pick rows with some quantity already sown.
            string sqlWhere = " pick.SOWING_QTY>0  ";
            if (id != null && id.Count > 0)
            {
                string stringid = string.Join("','", id.Select(s => EscapeSowingSqlValue(s)).ToArray());
                sqlWhere += @"  AND pick.SHIPPING_ORDER_ID IN ('" + stringid + "')";
            }
            string sku = string.Empty;
            // The SKU filter applies only when both owner and barcode are given.
            if (!string.IsNullOrEmpty(ownerid) && !string.IsNullOrEmpty(skuBarCode))
            {
                sku = GetSkuID(ownerid, skuBarCode);
                if (!string.IsNullOrEmpty(sku))
                {
                    sqlWhere += @"  AND pick.SKU_ID ='" + EscapeSowingSqlValue(sku) + "'";
                }
                else
                {
                    // An unresolved barcode is used directly as the SKU_ID, so an unknown code
                    // yields no rows rather than all rows.
                    sqlWhere += @"  AND pick.SKU_ID ='" + EscapeSowingSqlValue(skuBarCode) + "'";
                }
            }

            // The "SOWING_SCAN" key selects the template that receives this fragment.
            string sql = DBSql.GetWaveSowingSql("SOWING_SCAN", _punitOfWork.DataContext.Database,
                new string[] { sqlWhere });
            return CommonMethod.GetDataObjectList<WaveSowing>(_punitOfWork.DataContext, sql);
        }
        #endregion

        #region 获取未完成播种墙数据
        /// <summary>
        /// 获取未完成播种墙数据
        /// </summary>
        /// <param name="id"></param>
        /// <param name="ownerid"></param>
        /// <param name="skuBarCode"></param>
        /// <param name="exteLot"></param>
        /// <returns></returns>
        public List<WaveSowing> GetWaveNotSowingList(List<string> id, string ownerid = "", string skuBarCode = "", string exteLot="")
        {
            // Keeps rows with quantity still to sow. For example, picked 10 and sown 4 is
            // included, while picked 10 and sown 10 is not.
            string sqlWhere = " pick.PICKED_QTY>pick.SOWING_QTY ";
            if (id != null && id.Count > 0)
            {
                string stringid = string.Join("','", id.Select(s => EscapeSowingSqlValue(s)).ToArray());
                sqlWhere += @" AND pick.SHIPPING_ORDER_ID IN ('" + stringid + "')";
            }
            // The optional external lot narrows the rows to a single lot value.
            if (!string.IsNullOrEmpty(exteLot))
            {
                sqlWhere += @" AND lot.EXTERNAL_LOT ='" + EscapeSowingSqlValue(exteLot) + "'";
            }
            string sku = string.Empty;
            if (!string.IsNullOrEmpty(ownerid) && !string.IsNullOrEmpty(skuBarCode))
            {
                sku = GetSkuID(ownerid, skuBarCode);
                if (!string.IsNullOrEmpty(sku))
                {
                    sqlWhere += @"  AND pick.SKU_ID ='" + EscapeSowingSqlValue(sku) + "'";
                }
                else
                {
                    sqlWhere += @"  AND pick.SKU_ID ='" + EscapeSowingSqlValue(skuBarCode) + "'";
                }
            }
            // Same filter as GetNotSowingList, but it is passed to the "SOWING_NOTSING" template.
            string sql = DBSql.GetWaveSowingSql("SOWING_NOTSING", _punitOfWork.DataContext.Database,
                new string[] { sqlWhere });
            return CommonMethod.GetDataObjectList<WaveSowing>(_punitOfWork.DataContext, sql);
        }
        #endregion

        #region 获取未播种的数据，不做扫描时，暂时定在这种情况使用。
        /// <summary>
        /// 获取未播种的数据
        /// </summary>
        /// <param name="id"></param>
        /// <param name="ownerid"></param>
        /// <param name="skuBarCode"></param>
        /// <param name="exteLot"></param>
        /// <returns></returns>
        public List<WaveSowing> GetNotSowingList(List<string> id, string ownerid = "", string skuBarCode = "",string exteLot="")
        {
            // Builds the same filters as GetWaveNotSowingList and differs only in the template
            // key.
            string sqlWhere = " pick.PICKED_QTY>pick.SOWING_QTY ";
            if (id != null && id.Count > 0)
            {
                string stringid = string.Join("','", id.Select(s => EscapeSowingSqlValue(s)).ToArray());
                sqlWhere += @" AND pick.SHIPPING_ORDER_ID IN ('" + stringid + "')";
            }
            if (!string.IsNullOrEmpty(exteLot))
            {
                sqlWhere += @" AND lot.EXTERNAL_LOT ='" + EscapeSowingSqlValue(exteLot) + "'";
            }
            string sku = string.Empty;
            if (!string.IsNullOrEmpty(ownerid) && !string.IsNullOrEmpty(skuBarCode))
            {
                sku = GetSkuID(ownerid, skuBarCode);
                if (!string.IsNullOrEmpty(sku))
                {
                    sqlWhere += @"  AND pick.SKU_ID ='" + EscapeSowingSqlValue(sku) + "'";
                }
                else
                {
                    sqlWhere += @"  AND pick.SKU_ID ='" + EscapeSowingSqlValue(skuBarCode) + "'";
                }
            }
            // The "SOWING_NOTSCAN" template is used when no scan drives the sowing.
            string sql = DBSql.GetWaveSowingSql("SOWING_NOTSCAN", _punitOfWork.DataContext.Database,
                new string[] { sqlWhere });
            return CommonMethod.GetDataObjectList<WaveSowing>(_punitOfWork.DataContext, sql);
        }
        #endregion

        #region 获取SKU编码
        /// <summary>
        /// 获取SKU编码
        /// </summary>
        /// <param name="ownerid"></param>
        /// <param name="skuBarCode"></param>
        public string GetSkuID( string ownerid, string skuBarCode)
        {
            // Uses the same barcode and master-table resolution as GetPickDetailByBarCode, but
            // through the service's own _unity.
            var _skuId = _unity.CR<CrudRepository<sku_barcode>>(_skuBarcodeCrud)
                .GetByQuery(q => q.OWNER_ID == ownerid && (q.SKU_ID == skuBarCode || q.B_UDF1 == skuBarCode || q.B_UDF2 == skuBarCode || q.B_UDF3 == skuBarCode || q.B_UDF4 == skuBarCode || q.B_UDF5 == skuBarCode || q.B_UDF6 == skuBarCode || q.B_UDF7 == skuBarCode || q.B_UDF8 == skuBarCode || q.B_UDF9 == skuBarCode || q.B_UDF10 == skuBarCode)).Select(s => s.SKU_ID).Distinct().FirstOrDefault();
            // Falls back to the sku table when no barcode row matches.
            if (string.IsNullOrEmpty(_skuId))
            {
                var sku = _unity.CR<CrudRepository<sku>>(_skuCrud).GetByQuery(q => q.OWNER_ID == ownerid && q.SKU_ID == skuBarCode).FirstOrDefault();
                if (sku != null)
                {
                    _skuId = sku.SKU_ID;
                }
            }
            // Returns null when neither table matches, so callers test with IsNullOrEmpty.
            return _skuId;

        }
        #endregion

        #region 增加播种墙打印拣货数据
        /// <summary>
        /// 增加播种墙打印拣货数据
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public List<WaveSowing> GetWaveSowingPickList(List<string> id)
        {
            // Here the fragment is the whole condition with no leading AND. With no ids it stays
            // empty.
            string sqlWhere= string.Empty;
            if (id != null && id.Count > 0)
            {
                string stringid = string.Join("','", id.Select(s => EscapeSowingSqlValue(s)).ToArray());
                sqlWhere += @"    pick.SHIPPING_ORDER_ID IN ('" + stringid + "')";
            }
     

            // The "SOWING_PICKLIST" template produces the pick data printed for the sowing wall.
            string sql = DBSql.GetWaveSowingSql("SOWING_PICKLIST", _punitOfWork.DataContext.Database,
                new string[] { sqlWhere });
            return CommonMethod.GetDataObjectList<WaveSowing>(_punitOfWork.DataContext, sql);
        }
        #endregion

        #region SQL字符串值转义
        /// <summary>
        /// SQL字符串值转义
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeSowingSqlValue(string value)
        {
            // Null is returned unchanged, and string.Join then treats it as an empty value.
            if (value == null)
            {
                return value;
            }
            // Doubles backslashes and then single quotes, so O'B\1 becomes O''B\\1 inside the
            // quoted literal.
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }
        #endregion
        #endregion

    }
}
