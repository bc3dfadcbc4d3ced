/*
 * Rolls lpn_detail box-code rows back when shipments are cancelled. SetShippingHistorys must be
 * called first: it rejects an empty list, loads every lpn_detail whose TO_LPN_ID and
 * PRODUCT_LOT_NO appear among the histories, and caches those rows grouped by pallet in
 * _lpnDetailsGroup. Exceute then reads that cache. It skips promotion SKUs, and for each pallet it
 * either adds the shipped quantity back to a single flagged row or returns that many 完成 box codes
 * to 收货.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.Processor;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria
{
    public class CancelShippingPreProcess : IDataProcessor<shipping_detail_history>
    {
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private CacheOwnerInfo _ownerInfo;


        public CancelShippingPreProcess(IWmsWorkContext unity)
        {
            this._unity = unity;
            this._repo = unity.Resolve<CrudRepositoryBase>();
            this._ownerInfo = unity.Resolve<CacheOwnerInfo>();
        }
        private Dictionary<string, List<lpn_detail>> _lpnDetailsGroup;

        private List<shipping_detail_history> _shippingHistorys;

        public void SetShippingHistorys(List<shipping_detail_history> shippingHistorys)
        {
            this._shippingHistorys = shippingHistorys;
            LoadingData();
        }

        private void LoadingData()
        {
            this.CheckShippingHistoryIsEmpty(this._shippingHistorys);
            // Null pallets and lots are left out of the lists, and no status filter is applied, so
            // the cache holds details in any status.
            var lpns = this._shippingHistorys.Where(x => !CommonMethod.CheckIsNull(x.LPN_ID)).Select(x => x.LPN_ID).Distinct().ToList();
            var productLots = this._shippingHistorys.Where(x => !CommonMethod.CheckIsNull(x.LOT_ATTR01)).Select(x => x.LOT_ATTR01).Distinct().ToList();
            var cacheData = _repo.GetByQuery<lpn_detail>(x => lpns.Contains(x.TO_LPN_ID) && productLots.Contains(x.PRODUCT_LOT_NO), true, false);
            // Rows are grouped by pallet only; matching by lot happens later in Exceute.
            this._lpnDetailsGroup = cacheData.GroupBy(x => x.TO_LPN_ID).ToDictionary(x => x.Key, y => y.ToList());
        }

        public void Exceute(List<shipping_detail_history> datas)
        {
            // Promotion status is judged only from the first row's owner and SKU, and when no rule
            // is found (sku null) processing goes on.
            var sku = this._ownerInfo.GetSkuRule(datas.FirstOrDefault().OWNER_ID, datas.FirstOrDefault().SKU_ID);
            if (sku?.IS_SALE_PROMPTION == "Y") return;
            foreach (var item in datas.GroupBy(x => x.LPN_ID))
            {
                //校验箱子数据是否存在
                var lpnDetails = GetLpnDetailForLpn(item.Key);
                // A pallet counts as single when its only detail row is flagged LPN_DUDF10 "Y";
                // GetLpnDetailForLpn has already confirmed the key exists.
                if (this.IsSingle(item.Key))
                {
                    var fristLpnDetail = lpnDetails.FirstOrDefault();
                    if (fristLpnDetail.STATUS == LpnDetailStatus.完成.Ordinal())
                    {
                        fristLpnDetail.STATUS = LpnDetailStatus.收货.Ordinal();
                    }
                    // The shipped quantity is added back whatever the status; e.g. QTY 2 plus
                    // shipments of 1 and 2 gives 5.
                    fristLpnDetail.QTY = fristLpnDetail.QTY + item.Sum(x => x.SHIPPED_QTY);
                }
                else
                {
                    //获取lpn是否存在这个批次的箱码数据
                    foreach (var group in item.GroupBy(x => x.LOT_ATTR01))
                    {
                        var shipingQty = group.Sum(x => x.SHIPPED_QTY);
                        // Takes the most recently updated 完成 rows of this lot, one per shipped
                        // unit; e.g. shipping 3 with only 2 such rows yields 2 and throws below.
                        var lpnInfos = lpnDetails.Where(x => x.PRODUCT_LOT_NO == group.Key && x.STATUS == LpnDetailStatus.完成.Ordinal()).OrderByDescending(x => x.UPDATED_DATE).Take(Convert.ToInt32(shipingQty)).ToList();
                        if (Convert.ToDecimal(lpnInfos.Count) < shipingQty)
                        {
                            throw new BusinessException(C.R("LPN" + item.Key + "未收货的箱码数据不足"));
                        }
                        // Statuses change only after the count check, so a failing lot stays
                        // untouched, while earlier lots and pallets keep their changes.
                        lpnInfos.ForEach(l =>
                        {
                            l.STATUS = LpnDetailStatus.收货.Ordinal();
                        });
                    }
                }
            }
        }

        private List<lpn_detail> GetLpnDetailForLpn(string lpn)
        {
            if (!this._lpnDetailsGroup.ContainsKey(lpn))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("LPN" + lpn + "没有查询到符合条件的箱码数据"));
            }
            var cacheLpnDetails = this._lpnDetailsGroup[lpn];
            // ToList copies the list but not the lpn_detail objects, so changes made in Exceute
            // land on the cached rows.
            List<lpn_detail> lpnDetails = cacheLpnDetails.ToList();
            this.CheckLpnDetailsIsEmpty(lpnDetails, lpn);
            return lpnDetails;
        }

        private bool IsSingle(string lpn)
        {
            return this._lpnDetailsGroup[lpn].Count == 1 && this._lpnDetailsGroup[lpn].FirstOrDefault().LPN_DUDF10 == "Y";
        }

        private void CheckLpnDetailsIsEmpty(List<lpn_detail> lpnDetails, string lpn)
        {
            if (StringHelper.IsEmpty(lpnDetails))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("LPN[" + lpn + "]没有查询到符合条件的箱码数据"));
            }
        }

        private void CheckShippingHistoryIsEmpty(List<shipping_detail_history> shippingHistorys)
        {
            if (StringHelper.IsEmpty(shippingHistorys))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("没有查询到符合条件的发货明细"));
            }
        }
    }
}
