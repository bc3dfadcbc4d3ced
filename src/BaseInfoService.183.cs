/*
 * Handles two areas. The first records receipt quantities that come back for shipping order lines.
 * The second lists, counts, edits, deletes and copies bottle and SKU LPN setting records.
 * ConfirmReceipt first calls ConfirmReceipt_CheckData, which loads the matching order lines and
 * picked details in one query each and rejects input lines that are missing or short of picked
 * quantity. Each accepted line then gets its own transaction, in which pick details summing to the
 * receipt quantity are chosen, one is split if needed, and the choice is handed to
 * ShippingProcessor. Results for every input line collect in one shared BatchResult, and the pick
 * detail list loaded by the check is shared by all lines and changed in place by splits.
 */
using SCM.WMS7.Proxy.ApiDataDTO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

using System.Reflection.Emit;


using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserIdentity;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;


using WmsCommonService.WmsToSapService.Param.Request;

using SCM.Contract.Common;
using SCM.Contract.ConvertValue;

using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Helper;
using SCM.WMS7.Service.Logic.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.DTO; 
 
using SCM.WMS7.DTO.Enum;
using StackExchange.Redis;


using SCM.WMS7.DTO.UserProfile;

using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Condition;
using FensaTo.LogAndLIstener;

using Quantum.FrameWorkCore.WebUI;
using Microsoft.EntityFrameworkCore;

using StackExchange.Redis;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Contract.Message;
using Newtonsoft.Json;
using SCM.Message.DTO;
using SCM.Contract.Cloud;
using SCM.Contract.Cloud.Sap;
using FluentFTP;
using System.IO.Compression;

using System.ServiceModel;
using WmsCommonService.WmsToSapService;
using SCM.Contract.WMS7.IService;
using AliOssSdk.Server.Request;


namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {




        #region 配送清单签收数量回传WMS

        /// <summary>
        /// Returns one BatchDealResult per input line. Rejections come from the check step and
        /// successes or failures from the loop, so one failing line never stops the others.
        /// </summary>
        public BatchResult ConfirmReceipt(List<SCM.WMS7.DTO.Api.ConfirmReceiptDetailses> confirmReceiptDetailseses, string userId)
        {
            LogEx.LogBusiness("[RQ200922025]WMS7-示例客户:SAP配送清单签收数量回传WMS接口-发货开始");
            var result = new BatchResult()
            {
                Result = new List<BatchDealResult>(),
            };
            List<shipping_pick_detail> shippingPickDetails;
            // Only lines that passed the check come back. shippingPickDetails is filled once here
            // and reused for every line.
            var shippingOrderDetails = ConfirmReceipt_CheckData(confirmReceiptDetailseses, result, out shippingPickDetails);
            foreach (var item in shippingOrderDetails)
            {
                // Each order line commits or rolls back on its own, so earlier successful lines
                // stay committed even if a later one fails.
                var transaction = unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.Database.BeginTransaction();
                try
                {
                    // If the input repeats the same order and line, the first entry's ReceiptQty
                    // is used each time.
                    decimal shipingNumber = confirmReceiptDetailseses.First(c => c.ShippingOrderId == item.SHIPPING_ORDER_ID && c.LineId == item.LINE_ID).ReceiptQty;
                    SpiltPickedDetailAndConfirmReceipt(shipingNumber, shippingPickDetails, item);
                    result.Result.Add(new BatchDealResult()
                    {
                        Id = item.SHIPPING_ORDER_ID + "-" + item.LINE_ID.ToString(),
                        Type = true
                    });
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    LogEx.LogBusiness(string.Format("[RQ200922025]WMS7-示例客户发货报错：Id = {0} -  {1}：{2}", item.SHIPPING_ORDER_ID, item.LINE_ID, ex.Message));
                    result.Result.Add(new BatchDealResult()
                    {
                        Id = item.SHIPPING_ORDER_ID + "-" + item.LINE_ID.ToString(),
                        Type = false,
                        Message = ex.Message
                    });

                    // A failing rollback is only logged at debug level, so the loop still moves on
                    // to the next line.
                    try
                    {
                        transaction.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        LogEx.LogDebug(ex2.Message);
                    }
                    continue;
                }
                finally
                {
                    // This runs for every line, so the end log is written once per line with the
                    // results gathered so far.
                    if (transaction != null)
                    {
                        transaction.Dispose();
                    }
                    LogEx.LogBusiness("[RQ200922025]WMS7-示例客户:SAP配送清单签收数量回传WMS接口-发货结束;返回：" + JsonConvert.SerializeObject(result));
                }
            }
            return result;
        }

        /// <summary>
        /// Picks the pick details that together make up the receipt quantity. An exact single match
        /// is preferred. Otherwise details are taken from smallest to largest. For example, with
        /// picked 2, 3 and 5 and a receipt of 6, the totals are 2, then 5, then 10, which is over
        /// 6. The 5 detail is then split to 1, and 2, 3 and 1 are processed. With a receipt of 5,
        /// the single 5 detail is taken directly.
        /// </summary>
        private void SpiltPickedDetailAndConfirmReceipt(decimal shipingNumber, List<shipping_pick_detail> shippingPickDetails, shipping_order_detail item)
        {
            List<shipping_pick_detail> dealData = new List<shipping_pick_detail>();
            // Sorting ascending makes the running total grow from the smallest details, so at most
            // the last taken detail needs splitting.
            var toSplitDatas = shippingPickDetails.Where(c => c.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && c.ORDER_LINE_ID == item.LINE_ID).OrderBy(c => c.PICKED_QTY).ToList();
            var dealDetail = toSplitDatas.FirstOrDefault(c => c.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && c.ORDER_LINE_ID == item.LINE_ID && c.PICKED_QTY == shipingNumber);
            decimal currentTotalPickedQty = 0M;
            if (dealDetail != null)
            {
                dealData.Add(dealDetail);
            }
            else
            {
                foreach (var re in toSplitDatas)
                {
                    // A null PICKED_QTY counts as 0 and adds nothing to the total.
                    currentTotalPickedQty += re.PICKED_QTY.GetValueOrDefault();

                    if (shipingNumber == currentTotalPickedQty)
                    {
                        dealData.Add(re);
                        break;
                    }
                    else if (currentTotalPickedQty > shipingNumber)
                    {
                        // The remainder still needed after the details already taken. It is
                        // positive because the total before this detail was below shipingNumber.
                        decimal lastNumber = shipingNumber - dealData.Sum(c => c.PICKED_QTY.GetValueOrDefault());
                        var updatedPickDetail = SplitPickedDetails(re, lastNumber);
                        dealData.Add(updatedPickDetail);
                        break;
                    }
                    else
                    {
                        dealData.Add(re);
                    }
                }
            }
            LogEx.LogBusiness(string.Format("[RQ200922025]WMS7-示例客户:发货结束;最终操作数据 SHIPPING_ORDER_ID={0}，LINE_ID={1}：{2}", item.SHIPPING_ORDER_ID, item.LINE_ID, JsonConvert.SerializeObject(dealData)));
            var shippingProcessor = unity.Resolve<ShippingProcessor>();
            // The processor is set up with the order line before ManualExceute runs over the
            // chosen details.
            shippingProcessor.SetProcessData(item, true, true, null, true);
            shippingProcessor.ManualExceute(dealData);
        }

        /// <summary>
        /// Splits a pick detail in two. The original keeps spiltNumber and a copy holds the rest.
        /// For example, splitting 5 at 1 leaves the original at 1 and inserts a new detail of 4
        /// with a fresh PICK_ID.
        /// </summary>
        private shipping_pick_detail SplitPickedDetails(shipping_pick_detail detail, decimal spiltNumber)
        {
            // The rest is computed before PICKED_QTY is overwritten below, because afterwards the
            // original value is gone.
            var spiltData = detail.PICKED_QTY - spiltNumber;
            var repository = unity.Resolve<CrudRepositoryBase>();
            //step1. currentPickedQty - spilitQty
            var updatedPickDetail = detail;
            // This is the same object as detail, so the entry in the caller's shared pick detail
            // list changes too.
            updatedPickDetail.PICKED_QTY = spiltNumber;
            repository.Update(updatedPickDetail);

            //step2.insert new detail
            var insertData = WmsAutoMapper.Mapper.Map<shipping_pick_detail, shipping_pick_detail>(detail);
            insertData.PICKED_QTY = spiltData;
            var nextNumService = unity.Resolve<NextNumGenService>();
            // The new row needs its own key, taken from the SHIPPING_PICK_DETAIL number sequence.
            insertData.PICK_ID = nextNumService.GenNextNumStr("SHIPPING_PICK_DETAIL", null);
            repository.Insert(insertData);

            // Commits the update and the insert through the class's unit of work before the kept
            // part is returned for processing.
            _unitofWork.Commit(true);
            return updatedPickDetail;

        }

        /// <summary>
        /// Order IDs and line IDs are filtered separately, so rows that match only across different
        /// input pairs can load. The per-item lookup below matches on both. Order lines must be
        /// Picked, PartPicked or PartShipped, while pick details must be Picked.
        /// </summary>
        public List<shipping_order_detail> ConfirmReceipt_CheckData(List<SCM.WMS7.DTO.Api.ConfirmReceiptDetailses> confirmReceiptDetailseses, SCM.Message.DTO.BatchResult batchResult, out List<shipping_pick_detail> shippingPickDetails)
        {
            var repository = unity.Resolve<CrudRepositoryBase>();
            var shippingOrderIds = confirmReceiptDetailseses.Select(c => c.ShippingOrderId);
            var lineIds = confirmReceiptDetailseses.Select(c => c.LineId).ToList();

            List<shipping_order_detail> shippingOrderDetails;
            shippingOrderDetails = repository.GetQueryableByQuery<shipping_order_detail>(c => shippingOrderIds.Contains(c.SHIPPING_ORDER_ID) && lineIds.Contains(c.LINE_ID) && (c.ORDER_STATUS_SC == OrderStatus.Picked || c.ORDER_STATUS_SC == OrderStatus.PartPicked || c.ORDER_STATUS_SC == OrderStatus.PartShipped)).ToList();

            // ORDER_LINE_ID is nullable, so it is coalesced to 0 for the Contains test.
            shippingPickDetails = repository.GetQueryableByQuery<shipping_pick_detail>(c => shippingOrderIds.Contains(c.SHIPPING_ORDER_ID) && lineIds.Contains(c.ORDER_LINE_ID ?? 0M) && c.ORDER_STATUS_SC == OrderStatus.Picked).ToList();

            List<shipping_order_detail> returnDatas = new List<shipping_order_detail>();

            foreach (var item in confirmReceiptDetailseses)
            {
                var shippingOrderDetail = shippingOrderDetails.FirstOrDefault(c => c.SHIPPING_ORDER_ID == item.ShippingOrderId && c.LINE_ID == item.LineId);
                // The failure Id holds only the order ID, not the line.
                if (shippingOrderDetail == null)
                {
                    batchResult.Result.Add(new SCM.Message.DTO.BatchDealResult()
                    {
                        Type = false,
                        Id = item.ShippingOrderId,
                        Message = C.R("未查询到该记录或着 不存已经拣货或者部分拣货的数据")
                    }); continue;
                }
                // Sum skips nulls and gives 0 when there are no pick details, so any positive
                // receipt is then rejected.
                var spickedNumberArrived = shippingPickDetails.Where(c => c.SHIPPING_ORDER_ID == item.ShippingOrderId && c.ORDER_LINE_ID == item.LineId).Sum(c => c.PICKED_QTY);

                // For example, picked details of 2 and 3 give 5. A receipt of 6 is rejected and a
                // receipt of 5 passes.
                if (spickedNumberArrived < item.ReceiptQty)
                {
                    batchResult.Result.Add(new SCM.Message.DTO.BatchDealResult()
                    {
                        Type = false,
                        Id = item.ShippingOrderId,
                        Message = C.R("拣货量不足,无法发货")
                    });
                    continue;
                }
                returnDatas.Add(shippingOrderDetail);
            }
            return returnDatas;
        }


        #endregion

        #region 瓶子台账管理

        public List<SkuLpnSettingDto> GetSkuLpnSettingDtoList(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            List<sku_lpn_setting> returndata = null;
            // The container is chosen per warehouse, and wh is passed by ref so the helper can
            // change it.
            IWmsWorkContext unityLocal = UnityTool.GetUnityContainer(ref wh);
            var unit = unityLocal.Resolve<CrudRepository<sku_lpn_setting>>();

            // Returns only the page selected by queryparameters, mapped to DTOs.
            returndata = unit.GetByPage(queryparameters, "").ToList();

            return AutoMapperTool.Map<List<sku_lpn_setting>, List<SkuLpnSettingDto>>(returndata);
        }

        public List<BottleManageDto> SearchBottle(SearchParameters searchParameter, WHConfigQueryDTO wh)
        {
            List<bottle_manage> returndata = null;
            IWmsWorkContext unityLocal = UnityTool.GetUnityContainer(ref wh);
            var unit = unityLocal.Resolve<CrudRepository<bottle_manage>>();

            returndata = unit.GetByPage(searchParameter, "").ToList();

            return AutoMapperTool.Map<List<bottle_manage>, List<BottleManageDto>>(returndata);
        }


        /// <summary>
        /// Runs the filtered and paged query only to get the total through the out argument. The
        /// page data is thrown away and the count is written back into PageInfo.
        /// </summary>
        public SearchParameters GetQueryBottleModeListCount(SearchParameters searchParameter, WHConfigQueryDTO wh)
        {

            IWmsWorkContext unityLocal = UnityTool.GetUnityContainer(ref wh);
            var daPackRepository = unityLocal.Resolve<CrudRepository<bottle_manage>>();
            var pager = 0;

            // GUID == GUID matches every row as a base for the dynamic filter. The skip count is
            // (CurrentPage - 1) * PageSize, so page 3 of size 20 skips 40 rows.
            var data = Pagination<bottle_manage>.PageList(daPackRepository.GetQueryableByQuery(x => x.GUID == x.GUID).Where(searchParameter.QueryModel), (searchParameter.PageInfo.CurrentPage - 1) * searchParameter.PageInfo.PageSize, searchParameter.PageInfo.PageSize, searchParameter.PageInfo.SortField, searchParameter.PageInfo.SortDirection, out pager, true).ToList();
            searchParameter.PageInfo.TotalCount = pager;
            return searchParameter;
        }


        public SearchParameters GetQuerySkuLpnSettingsListCount(SearchParameters searchParameter, WHConfigQueryDTO wh)
        {
            IWmsWorkContext unityLocal = UnityTool.GetUnityContainer(ref wh);
            var daPackRepository = unityLocal.Resolve<CrudRepository<sku_lpn_setting>>();
            var pager = 0;

            // Same counting approach as the bottle query, using ID as the match-all base.
            var data = Pagination<sku_lpn_setting>.PageList(daPackRepository.GetQueryableByQuery(x => x.ID == x.ID).Where(searchParameter.QueryModel), (searchParameter.PageInfo.CurrentPage - 1) * searchParameter.PageInfo.PageSize, searchParameter.PageInfo.PageSize, searchParameter.PageInfo.SortField, searchParameter.PageInfo.SortDirection, out pager, true).ToList();
            searchParameter.PageInfo.TotalCount = pager;
            return searchParameter;
        }



        /// <summary>
        /// unity here is the parameter passed in, not the class member used by the receipt methods.
        /// </summary>
        public SkuLpnSettingEditDTO GetSkuLpnSettingEditDTO(string id, IWmsWorkContext unity)
        {

            var repository = unity.Resolve<CrudRepository<sku_lpn_setting>>();
            var queryResult = repository.Get(c => c.ID == id);
            return AutoMapperTool.Map<sku_lpn_setting, SkuLpnSettingEditDTO>(queryResult);
        }

        public BottleManageEditDTO GetBottleManageEditDTO(string guid, IWmsWorkContext unity)
        {

            var repository = unity.Resolve<CrudRepository<bottle_manage>>();
            var queryResult = repository.Get(c => c.GUID == guid);
            return AutoMapperTool.Map<bottle_manage, BottleManageEditDTO>(queryResult);
        }

        public bool DeleteSkuLpnSettings(List<string> ids, IWmsWorkContext unity)
        {
            var skuLpnSettingsRepository = unity.Resolve<CrudRepository<sku_lpn_setting>>();
            // All settings whose ID is in the list are deleted in one batch, and the change is
            // committed through _unitofWork.
            skuLpnSettingsRepository.BatchDelete(c => ids.Contains(c.ID));
            _unitofWork.Commit(true);
            return true;
        }

        public bool DeleteBottleManages(string id, IWmsWorkContext unity)
        {
            // id is a comma-separated list. "a,b" gives "a" and "b", and parts are not trimmed.
            var ids = id.Split(',').ToList();
            var bottleManagesRepository = unity.Resolve<CrudRepository<bottle_manage>>();
            bottleManagesRepository.BatchDelete(c => ids.Contains(c.GUID));
            _unitofWork.Commit(true);
            return true;
        }

        /// <summary>
        /// ids holds a single GUID. The record is read without tracking, so giving it a new GUID
        /// and inserting it adds a new row while leaving the source unchanged. Production line,
        /// module number, target module number and covering material are cleared on the copy. A
        /// missing source throws a BusinessException.
        /// </summary>
        public bool CopyBottleManages(string ids, IWmsWorkContext unity)
        {
            var bottleManagesRepository = unity.Resolve<CrudRepository<bottle_manage>>();
            var dbData = bottleManagesRepository.GetQueryableByQuery(p => p.GUID == ids).AsNoTracking().ToList().FirstOrDefault();

            if (dbData == null)
            {
                throw new BusinessException(C.R($@"未获取到GUID{ids}的数据"));
            }

            dbData.GUID = Guid.NewGuid().ToString();
            dbData.PRODUCTION_LINE_ID = null;
            dbData.MODULE_NUMBER = null;
            dbData.TARGET_MODULENUMBER = null;
            dbData.COVERING_MATERIAL = null;
            bottleManagesRepository.Insert(dbData);

            _unitofWork.Commit(true);
            return true;
        }

        #endregion

    }
}
