/*
 * Matches a shipping order line to rows of the bottle_manage table according to its packaging
 * class: preform (瓶坯), cap (瓶盖) or polydextrose (聚葡萄糖). The production line comes from SOD_UDF4
 * and the flavor from SOD_UDF5 of the line's shipping_detail_udf row. SKU, vendor, target SKU or
 * flavor come from the pick list or the order's SKU master data. CheckBottleManage wraps
 * GetBottleManage as a yes/no test. SearchPpWhere turns matching preform rows into extra SQL
 * conditions on lot attributes and copies the newest pick task into a DTO.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.EFEx;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.Extension;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using Dapper;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using AutoMapper;
using Quantum.FrameWorkCore.QueryParams;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class TelvovikService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, ITelvovikService
    {

        /// <summary>
        /// Answers whether any bottle_manage row fits the picks by running GetBottleManage and
        /// reporting whether its result passes the IsEmpty guard.
        /// </summary>
        public bool CheckBottleManage(string PskuClassId, string shippingorderid,string lined , List<ShippingPickDetailQueryDTO> shippingpicklist)
        {
            bool strFlag = false;
            // The guard also matters because GetBottleManage reads shippingpicklist[0] for the
            // owner.
            if (!StringHelper.IsEmpty(shippingpicklist))
            {
                if (!StringHelper.IsEmpty(GetBottleManage(PskuClassId, shippingorderid, lined, shippingpicklist)))
                {
                    strFlag = true;
                }
            }
            return strFlag;
        }

        /// <summary>
        /// Returns the order's detail lines whose SKU class matches the class being allocated. With
        /// margSku set, cap and preform lines are returned together; a class other than the three
        /// known values yields an empty list.
        /// </summary>
        public List<shipping_order_detail> GetOrderAllocation(string shippingorderid, string lined, string pskuClassId, bool margSku)
        {
            // decimal.Parse throws FormatException when lined is not numeric. The line must also
            // exist in the order, or reading OWNER_ID below throws.
            decimal lineidDec=decimal.Parse(lined);
            //获取所有出库订单明细
            var shippingorderdetailinfo = _repo.GetByQuery<shipping_order_detail>(s => s.SHIPPING_ORDER_ID == shippingorderid,true);
            //查询当前正在分配的订单明细
            var shippingorderdetail = shippingorderdetailinfo.Where(s => s.LINE_ID == lineidDec).FirstOrDefault();
            //获取货主id
            var ownerId = shippingorderdetail.OWNER_ID;
            //获取订单明细中出现的所有sku
            var skuIds = shippingorderdetailinfo.Select(s => s.SKU_ID).Distinct().ToList();
            //获取所有出库订单明细对应的sku数据
            var skulist = _repo.GetByQuery<sku>(s => s.OWNER_ID == ownerId && skuIds.Contains(s.SKU_ID));
            //返回的订单结果
            var shippingorderdetailouts = new List<shipping_order_detail>();
            //判断当前分配的物料类别是聚葡萄糖
            if (pskuClassId == "聚葡萄糖")
            {
                //筛选出聚葡萄糖的物料
                var skuids = skulist.Where(q => q.SKU_CLASS_ID2 == "聚葡萄糖").Select(s => s.SKU_ID).Distinct().ToList();
                // The polydextrose test comes first, so margSku has no effect for that class.
                shippingorderdetailouts = shippingorderdetailinfo.Where(q => skuids.Contains(q.SKU_ID)).ToList();
            }
            else if (margSku)
            {
                //筛选出瓶盖的物料
                var skuids = skulist.Where(q => q.SKU_CLASS_ID2 == "瓶盖"|| q.SKU_CLASS_ID2 == "瓶坯").Select(s => s.SKU_ID).Distinct().ToList();
                shippingorderdetailouts = shippingorderdetailinfo.Where(q => skuids.Contains(q.SKU_ID)).ToList();
            }
            else
            {
                // Exact-class selection; for example pskuClassId "瓶盖" with margSku false returns
                // only the cap lines of the order.
                if (pskuClassId == "瓶盖")
                {
                    //筛选出瓶盖的物料
                    var skuids = skulist.Where(q => q.SKU_CLASS_ID2 == "瓶盖").Select(s => s.SKU_ID).Distinct().ToList();
                    shippingorderdetailouts = shippingorderdetailinfo.Where(q => skuids.Contains(q.SKU_ID)).ToList();
                }
                //判断当前分配的物料类别是瓶坯
                if (pskuClassId == "瓶坯")
                {
                    //筛选出瓶坯的物料
                    var skuids = skulist.Where(q => q.SKU_CLASS_ID2 == "瓶坯").Select(s => s.SKU_ID).Distinct().ToList();
                    shippingorderdetailouts = shippingorderdetailinfo.Where(q => skuids.Contains(q.SKU_ID)).ToList();
                }
            }

            return shippingorderdetailouts;
        }


        /// <summary>
        /// Finds bottle_manage rows for one order line by pairing it with its counterpart in the
        /// same order. The preform SKU always goes into SKU_ID and the cap SKU into TARGET_SKU_ID.
        /// </summary>
        public List<bottle_manage> GetBottleManageBybm(string PskuClassId, string shippingorderid, string lined, List<ShippingPickDetailQueryDTO> shippingpicklist)
        {
            List<bottle_manage> bottlemanagelist = new List<bottle_manage>();
            decimal lineidDec = decimal.Parse(lined);
            // The shipping_detail_udf row for (order, line) must exist, or reading SOD_UDF4
            // throws.
            var shippingdetailuid = _repo.GetByID<shipping_detail_udf>(shippingorderid,lineidDec);
            var proLineId = shippingdetailuid.SOD_UDF4;
            var strFlavor= shippingdetailuid.SOD_UDF5;
            //获取货主id
            string ownerId = shippingpicklist[0].OWNER_ID;
            //获取所有出库订单明细
            var shippingorderdetailinfo = _repo.GetByQuery<shipping_order_detail>(s => s.SHIPPING_ORDER_ID == shippingorderid,true);
            //查询当前正在分配的订单明细
            var shippingorderdetail = shippingorderdetailinfo.Where(s => s.LINE_ID == lineidDec).FirstOrDefault();
            //获取当前订单skuid
            var skuId = shippingorderdetail.SKU_ID;
            //获取订单明细中出现的所有sku
            var skuIds = shippingorderdetailinfo.Select(s => s.SKU_ID).Distinct().ToList();
            //获取所有出库订单明细对应的sku数据
            var skulist = _repo.GetByQuery<sku>(s => s.OWNER_ID == ownerId && skuIds.Contains(s.SKU_ID));
            // Class of the line being allocated; it stays null when the SKU has no master record
            // for this owner, and then neither branch below runs.
            var skuClassId = skulist.Where(q => q.SKU_ID == skuId)?.FirstOrDefault()?.SKU_CLASS_ID2;
            var skupg= string.Empty;
            //获取当前订单明细中的瓶盖
            if (skuClassId == "瓶坯")
            {
                // For a preform line, the first cap SKU of the order becomes the target; with no
                // cap, skupg stays an empty string.
                var margInfo= skulist.Where(q => q.SKU_CLASS_ID2 == "瓶盖").ToList();
                if (!StringHelper.IsEmpty(margInfo))
                {
                    skupg = margInfo.FirstOrDefault().SKU_ID;
                }
            }
            // For a cap line, the two SKUs are swapped. With a cap C and a preform P in the order,
            // skuId becomes P and skupg C, matching the preform-line case.
            if (skuClassId == "瓶盖")
            {
                skupg = skuId;
                //获取当前订单明细中的瓶坯
                var margInfo = skulist.Where(q => q.SKU_CLASS_ID2 == "瓶坯").ToList();
                if (!StringHelper.IsEmpty(margInfo))
                {
                    skuId = margInfo.FirstOrDefault().SKU_ID;
                }
            }


            //获取当前订单中的瓶坯供应商
            var ppvendorIds = shippingpicklist.Where(s => s.P_SKU_CLASS_SC == "瓶坯").Select(q => q.VENDOR_ID).Distinct().ToList();
            // Classes other than the three known values skip both queries and return the empty
            // list.
            if (PskuClassId == "瓶坯" || PskuClassId == "瓶盖")
            {
                //瓶管理表跟生产线、供应商、sku、包材SKU一致
                bottlemanagelist = _repo.GetByQuery<bottle_manage>(s => s.OWNER_ID == ownerId && s.PRODUCTION_LINE_ID == proLineId&& s.SKU_ID == skuId && ppvendorIds.Contains(s.VENDORID) && s.TARGET_SKU_ID == skupg,true).ToList();
            }
            else if (PskuClassId == "聚葡萄糖")
            {
                //瓶管理表跟供应商、sku、香型一致
                bottlemanagelist = _repo.GetByQuery<bottle_manage>(s => s.OWNER_ID == ownerId && s.SKU_ID == skuId && ppvendorIds.Contains(s.VENDORID) && s.FLAVOR== strFlavor,true).ToList();
            }
            return bottlemanagelist;
        }

        /// <summary>
        /// Same lookup as GetBottleManageBybm, but candidate SKUs and vendors come from the pick
        /// list, grouped by P_SKU_CLASS_SC, not from the order details.
        /// </summary>
        public List<bottle_manage> GetBottleManage(string PskuClassId, string shippingorderid, string lined, List<ShippingPickDetailQueryDTO> shippingpicklist)
        {

            List<bottle_manage> bottlemanagelist=new List<bottle_manage>();
            decimal lineidDec = decimal.Parse(lined);
            //获取当前订单明细
            var shippingdetailuid = _repo.GetByID<shipping_detail_udf>(shippingorderid, lineidDec);
            //获取当前订单生产线
            var proLineId = shippingdetailuid.SOD_UDF4;
            var strFlavor = shippingdetailuid.SOD_UDF5;
            //获取货主id
            string ownerId = shippingpicklist[0].OWNER_ID;
            //获取当前订单中的瓶坯idlist
            var ppskuids = shippingpicklist.Where(s => s.P_SKU_CLASS_SC == "瓶坯").Select(q=>q.SKU_ID).Distinct().ToList();
            //获取当前订单中的瓶坯供应商
            var ppvendorIds = shippingpicklist.Where(s => s.P_SKU_CLASS_SC == "瓶坯").Select(q => q.VENDOR_ID).Distinct().ToList();
            //获取当前订单中的瓶盖idlist
            var pgskuids = shippingpicklist.Where(s => s.P_SKU_CLASS_SC == "瓶盖").Select(q => q.SKU_ID).Distinct().ToList();
            //获取当前订单中的瓶盖供应商
            var pgvendorIds = shippingpicklist.Where(s => s.P_SKU_CLASS_SC == "瓶盖").Select(q => q.VENDOR_ID).Distinct().ToList();
            //获取当前订单中聚葡萄糖idlist
            var pttskuids = shippingpicklist.Where(s => s.P_SKU_CLASS_SC == "聚葡萄糖").Select(q => q.SKU_ID).Distinct().ToList();
            // Vendors of polydextrose picks; these are used only by the polydextrose query.
            var pttvendorIds = shippingpicklist.Where(s=>s.P_SKU_CLASS_SC== "聚葡萄糖").Select(q => q.VENDOR_ID).Distinct().ToList();
            // A preform or cap allocation needs both preform and cap picks, because SKU_ID and
            // VENDORID are tested against the preform lists and TARGET_SKU_ID and TARGET_VENDORID
            // against the cap lists.
            if (PskuClassId == "瓶坯" || PskuClassId == "瓶盖")
            {
                //瓶管理表跟生产线、供应商、sku、包材SKU一致
                bottlemanagelist = _repo.GetByQuery<bottle_manage>(s => s.OWNER_ID == ownerId && s.PRODUCTION_LINE_ID == proLineId && ppskuids.Contains(s.SKU_ID)&& ppvendorIds.Contains(s.VENDORID)&& pgskuids.Contains(s.TARGET_SKU_ID)&& pgvendorIds.Contains(s.TARGET_VENDORID),true).ToList();
            }
            else if (PskuClassId == "聚葡萄糖")
            {
                //瓶管理表跟供应商、sku、香型一致
                bottlemanagelist = _repo.GetByQuery<bottle_manage>(s => s.OWNER_ID == ownerId && pttskuids.Contains(s.SKU_ID) && pttvendorIds.Contains(s.VENDORID)&& s.FLAVOR== strFlavor,true).ToList();
            }
            return bottlemanagelist;
        }

        /// <summary>
        /// Does work only when PskuClassId is preform; any other class leaves strWhere unchanged.
        /// It appends IN filters to strWhere, which the caller passes by ref.
        /// </summary>
        private void SearchPpWhere(string PskuClassId, string ownerId, string skuId, string proLineId, List<sku> skuList, ShippingPickDetailEditDTO ShippingPickDTO, ref string strWhere)
        {
            List<bottle_manage> bottleManageInfo = new List<bottle_manage>();
            var pgSkuid = string.Empty;
            if (PskuClassId == "瓶坯")
            {


                // The first cap SKU in skuList is the target; without one, allocation stops with a
                // BusinessException.
                pgSkuid = skuList.Where(q=>q.SKU_CLASS_ID2== "瓶盖")?.FirstOrDefault()?.SKU_ID;
                if (string.IsNullOrEmpty(pgSkuid))
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("订单无瓶盖商品不允许分配"));
                }

                //获取瓶管理表
                bottleManageInfo = _repo.GetByQuery<bottle_manage>(s => s.OWNER_ID == ownerId && s.SKU_ID == skuId && s.PRODUCTION_LINE_ID == proLineId&& s.TARGET_SKU_ID== pgSkuid,true).ToList();
                if (!StringHelper.IsEmpty(bottleManageInfo))
                {
                    // Module numbers restrict LOT_ATTR11 and vendor ids restrict VENDOR_ID, each
                    // as a distinct set.
                    var strBottleCodes = bottleManageInfo.Select(s => s.MODULE_NUMBER).Distinct().ToArray();
                    var strVendorCodes = bottleManageInfo.Select(s => s.VENDORID).Distinct().ToArray();

                    if (!StringHelper.IsEmpty(strBottleCodes))
                    {
                        // Single quotes are doubled inside the literals. For modules A and O'K
                        // this appends " and LOT_ATTRIBUTE.LOT_ATTR11 IN ('A','O''K') ".
                        strWhere = strWhere + " and LOT_ATTRIBUTE.LOT_ATTR11 IN ('" + String.Join("','", strBottleCodes.Select(v => v?.Replace("'", "''"))) + "') ";
                    }
                    if (!StringHelper.IsEmpty(strVendorCodes))
                    {
                        strWhere = strWhere + " and LOT_ATTRIBUTE.VENDOR_ID IN ('" + String.Join("','", strVendorCodes.Select(v => v?.Replace("'", "''"))) + "') ";
                    }
                }
                // Pick tasks for the same owner, SKU and production line (PICK_UDF4), newest
                // CREATED_DATE first.
                var strShippingPick = _repo.GetQueryableByQuery<v_shipping_pick_list>(s => s.OWNER_ID == ownerId && s.SKU_ID == skuId && s.PICK_UDF4 == proLineId,false).OrderByDescending(q=>q.CREATED_DATE);
                v_shipping_pick_list pickInfo = null;
                var strShippingPickNewInfo = strShippingPick.ToList();
                //拿最新创建的分配任务去下发
                if (!StringHelper.IsEmpty(strShippingPickNewInfo))
                {
                    pickInfo = strShippingPickNewInfo.FirstOrDefault();
                }
                if (ShippingPickDTO == null)
                {
                    ShippingPickDTO = new ShippingPickDetailEditDTO();

                }
                // Copies the newest task's owner, SKU and external lot into the DTO; with no task
                // the DTO fields are left as they were.
                if (pickInfo != null)
                {
                    ShippingPickDTO.OWNER_ID = pickInfo.OWNER_ID;
                    ShippingPickDTO.SKU_ID = pickInfo.SKU_ID;
                    ShippingPickDTO.EXTERNAL_LOT = pickInfo.EXTERNAL_LOT;
                }
            }

        }



    }
}
