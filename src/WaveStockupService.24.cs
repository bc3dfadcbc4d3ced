/*
 * Serves wave stockup work: it recommends a stockup location and quantity for a waybill, sets the
 * converge location on a wave's sampled LPN rows, and reads or deletes wave stockup detail rows.
 * Validation helpers throw BusinessException with localized text when a container, stockup list or
 * wave check fails. Two separate wave states exist: InitWave sets _wave and clears the lazily
 * loaded WaveDetails and WaveTemplate caches, while Init and InitDetail set the wave and detail
 * fields that CheckExist and CheckDetailExist read. WaveDetails, WaveTemplate and
 * CheckStockupDetailExist read _wave.WAVE_ID, so InitWave must run before them.
 */
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common.Models.TableResult;
using SCM.Service.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Stockup;
using SCM.WMS7.DTO.Api.TAD;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Outbound;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class WaveStockupService : BaseService, IWaveStockupService
    {
        /// <summary>
        /// 根据运单号获取推荐备货的库位和数量
        /// </summary>
        /// <param name="waybillNo"></param>
        /// <returns></returns>
        public ShippingOrderStockUpQueryDTO GetStotupResultByWaybillNo(string waybillNo)
        {
            ShippingOrderStockUpQueryDTO result = new ShippingOrderStockUpQueryDTO();

            SearchParameters sp = new SearchParameters();
            // One page of up to 9999 shipping orders matching the waybill is requested, so the
            // page size caps how many orders are searched.
            sp.PageInfo.PageSize = 9999;
            sp.QueryModel.Items.Add(new ConditionItem(nameof(shipping_order.WAYBILL_NO), Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, waybillNo));

            IQueryable<shipping_order> shippingOrderQu = _repo.GetByPage<shipping_order>(sp);

            if (shippingOrderQu != null)
            {
                // Only stockup detail rows whose STOCKUP_STATUS_SC is 10 or 20 are candidates.
                List<int> stockUpStatus = new List<int>() { 10, 20 };

                //根据出库单号查询备货单明细
                IQueryable<string> shippingOrder = shippingOrderQu.Select(o => o.SHIPPING_ORDER_ID);

                // The order-id query is passed straight into the filter, so rows are matched
                // against every order id returned for the waybill.
                List<shipping_stockup_detail> stockupList = _repo.GetByQuery<shipping_stockup_detail>(f => stockUpStatus.Contains(f.STOCKUP_STATUS_SC) && shippingOrder.Contains(f.SHIPPING_ORDER_ID));

                if (stockupList.Count() > 0)
                {
                    List<string> locList = stockupList.Select(o => o.LOC).ToList();

                    // Locations are loaded only for the LOC values that appear in the candidate
                    // stockup rows, to read their LOCATION_UDF1.
                    List<location> locationList = _repo.GetByQuery<location>(f => locList.Contains(f.LOC));

                    if(locationList.Count() > 0)
                    {
                        // An in-memory inner join: a stockup row whose LOC has no location row is
                        // dropped, and each remaining row yields one DTO carrying the waybill
                        // number.
                        var temp1 = from a in stockupList
                                    join b in locationList on a.LOC equals b.LOC
                                    select new ShippingOrderStockUpQueryDTO
                                    {
                                        STOCKUP_QTY=a.STOCKUP_QTY,
                                        WAYBILL_NO=waybillNo,
                                        LOCATION_UDF1=b.LOCATION_UDF1
                                    };
                        // temp1 is a deferred LINQ query, so Count, Max and Where each run the
                        // join again over the same lists.
                        if(temp1.Count() > 0)
                        {

                            // Example: quantities 5, 8 and 8 give a maximum of 8; both rows with 8
                            // are kept, sorted by LOCATION_UDF1 ascending, and the first is
                            // returned.
                            string maxQty = temp1.Max(o => o.STOCKUP_QTY).ToString();

                            result = temp1.Where(o => o.STOCKUP_QTY == Convert.ToDecimal(maxQty)).OrderBy(o => o.LOCATION_UDF1).FirstOrDefault();
                            return result;
                        }
                    }

                }
            }

            // When no order, stockup row or location matches, the caller gets an empty DTO rather
            // than null.
            return result;
        }

        /// <summary>
        /// 集货汇合点修改
        /// </summary>
        /// <param name="toLpnIds"></param>
        /// <param name="locConvergeId"></param>
        public void UpdateLocConverge(string waveId, List<string> toLpnIds, string locConvergeId)
        {
            // Duplicate LPN ids are removed before they are used in the queries.
            toLpnIds = toLpnIds.Distinct().ToList();

            // 已发放计算托
            var issuedList = _repo.GetQueryableByQuery<shipping_container>(n => toLpnIds.Contains(n.SHIPPING_CONTAINER_ID),isTrack:false)
                .AsNoTracking()
                .Select(n => n.SHIPPING_CONTAINER_ID)
                .ToArray();
            // If any of the given LPN ids already exists as a shipping container, the whole call
            // fails and no row is changed.
            if (issuedList.Length > 0)
                throw new BusinessException($"{C.R("TO_LPN_ID")}[{issuedList.Plain()}]已发放!");

            // Only sampled LPN detail rows of this wave whose LPN_ID is in the list are updated;
            // ids with no row are silently ignored.
            var detailsLsit = _repo.GetByQuery<wave_stockup_lpn_sampled_dtl>(n=>n.WAVE_ID== waveId && toLpnIds.Contains(n.LPN_ID));
            if (detailsLsit.Count == 0)
                throw new BusinessException($"{C.R("WAVE_ID")}[{waveId}]没有计算托任务");

            // Every matched row gets the new converge location, and all of them are saved by the
            // single commit that follows.
            foreach (var details in detailsLsit)
            {
                details.LOC_CONVERGE = locConvergeId;
                AutoFillModelData(details);
            }

            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 设置配置项
        /// <para><see cref="WaveStockupOptions.EnableFillLpn"/>是否自动填充容器</para>
        /// <para><see cref="WaveStockupOptions.IgnoreNotEnoughStore"/>是否忽略库存不足</para>
        /// <para><see cref="WaveStockupOptions.IgnoreExceedStockupLimit"/>是否忽略超提</para>
        /// <para><see cref="WaveStockupOptions.IgnoreBoundaryValue"/>是否忽略边界值(如出库单数量为0时不忽略边界值就会报错已完成)</para>
        /// </summary>
        /// <param name="options"></param>
        public void SetOptions(WaveStockupOptions options)
        {
            // Replaces the whole options object; any later step in this instance reads the new
            // settings.
            _options = options;
        }
        /// <summary>
        /// 检查容器失败会引发异常
        /// <para>1. 检查容器是否存在</para>
        /// </summary>
        /// <param name="containerId"></param>
        private void CheckContainerExists(shipping_container container, string containerId)
        {
            if (container == null)
                throw new BusinessException(C.R($"容器[{containerId}]不存在或已删除"));
        }

        /// <summary>
        /// 检查容器失败会引发异常
        /// <para>1. 检查容器是否符合要求</para>
        /// </summary>
        /// <param name="status">要求的状态</param>
        private void CheckShippingContainerStatus(shipping_container container, params int[] status)
        {
            // Passing no statuses accepts any container status.
            if (status.Length == 0)
                return;
            // A container with a null STATUS is compared as 0.
            if (!status.Contains(container.STATUS.GetValueOrDefault()))
            {
                var sys = new SysCodeSetting(SysCodeSetting.SHIPPING_CONTAINER_STATUS, null);
                // The message lists the display names of all required statuses, looked up in the
                // shipping container status code set and joined with commas.
                throw new BusinessException(C.R($"容器不是[{string.Join(",", status.Select(n => sys.GetDetailName(n.ToString())))}]状态"));
            }
        }

        /// <summary>
        /// 检查容器失败会引发异常
        /// <para>1. 检查容器是否不存在</para>
        /// </summary>
        /// <param name="containerList"></param>
        private void CheckContainerExists(List<shipping_container> containerList)
        {
            // Both a null list and an empty list are treated as missing containers.
            if (containerList == null || !containerList.Any())
            {
                throw new BusinessException(C.R("容器不存在或已删除"));
            }
        }

        /// <summary>
        /// 检查出库单备货明细失败会引发异常
        /// <para>1. 检查出库单备货明细是否不存在</para>
        /// </summary>
        /// <param name="stockupList"></param>
        private void CheckStockupDetailExists(List<shipping_stockup_detail> stockupList)
        {
            // The message includes _wave.WAVE_ID, so _wave must already be loaded.
            if (stockupList == null || !stockupList.Any())
                throw new BusinessException($"{C.R("WAVE_ID")}:{_wave.WAVE_ID}{C.R("Outbound_000534")}");
        }

        /// <summary>
        /// 检查子单失败会引发异常
        /// <para>1. 检查子单是否存在</para>
        /// </summary>
        private void CheckWaveExists()
        {
            if (_wave == null)
                throw new BusinessException(C.R("波次单不存在或已删除"));
        }

        private void InitWave(string waveId)
        {
            // Loads the wave into _wave; Reset then drops caches built for an earlier wave so the
            // next read reloads them.
            _wave = _repo.Get<wave>(n => n.WAVE_ID == waveId,false);
            Reset();
        }

        /// <summary>
        /// 清理缓存
        /// </summary>
        private void Reset()
        {
            _waveDetails = null;
            _waveTemplate = null;
        }

        /// <summary>
        /// 缓存波次明细
        /// </summary>
        public List<wave_detail> WaveDetails
        {
            get
            {
                // An empty result is a non-null list and stays cached, so the query runs only once
                // until Reset.
                if (_waveDetails == null)
                {
                    _waveDetails = _repo.GetByQuery<wave_detail>(n => n.WAVE_ID == _wave.WAVE_ID);
                }
                return _waveDetails;
            }
        }

        /// <summary>
        /// 缓存波次模板
        /// </summary>
        public wave_template WaveTemplate
        {
            get
            {
                // If no template is found the field stays null, so each later read queries again.
                if (_waveTemplate == null)
                {
                    _waveTemplate = _repo.Get<wave_template>(n => n.WAVE_TEMPLATE_ID == _wave.WAVE_TEMPLATE_ID);
                }
                return _waveTemplate;
            }
        }


        public List<wave_stockup_detail> GetDetails(string waveId)
        {
            return _repo.GetByQuery<wave_stockup_detail>(n => n.WAVE_ID == waveId);
        }

        public wave_stockup_detail GetDetail(string guid)
        {
            return _repo.GetByID<wave_stockup_detail>(guid);
        }

        public wave Get(string waveId)
        {
            return _repo.GetByID<wave>(waveId);
        }

        /// <summary>
        /// Sets waveId and wave, which CheckExist uses for its message and null check; this is
        /// separate from _wave.
        /// </summary>
        public void Init(string waveId)
        {
            this.waveId = waveId;
            wave = Get(waveId);
        }

        private void InitDetail(string guid)
        {
            detail = GetDetail(guid);
        }

        /// <summary>
        /// Deletes every stockup detail row of the wave, and skips the delete call when there are
        /// none.
        /// </summary>
        public void DeleteDetails(string waveId)
        {
            List<wave_stockup_detail> details = GetDetails(waveId);
            if (details.Count > 0) UnitOfWork.Delete(details);
        }

        public void DeleteDetail(string guid)
        {
            // The detail is loaded first so the existence check can throw before anything is
            // deleted.
            InitDetail(guid);
            CheckDetailExist(guid);
            UnitOfWork.Delete(detail);
        }
        private void CheckExist()
        {
            if (wave == null)
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("WAVE_ID"), waveId));
        }
        private void CheckDetailExist(string guid)
        {
            // The formatted message shows the guid of the missing detail row.
            if (detail == null)
                throw new BusinessException(string.Format(C.R("波次备货明细[{1}]不存在或已删除"), C.R("波次备货明细"), guid));
        }
    }
}
