/*
 * Handles warehouse receiving and shipping helpers. It works out a product's expiry date from
 * vendor-specific or SKU-default shelf life. It checks an incoming version number against receipt
 * history when a system setting is on. It copies the newest receipt attachment onto the SKU as an
 * item attachment through FTP. It also dispatches staged pallets to WCS after updating wave or
 * shipping order counters and pick flags, and ranks pick lines by wave line order. The methods
 * share the _repo, _unitOfWork, _unity and _whModel fields, and PushTaskToWCS writes only once it
 * calls _unitOfWork.Commit.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.FileEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utils;
using SCM.Configration.DTO.Edit;
using SCM.Configration.DTO.Query;
using SCM.Contract.Configration.IService.Proxy;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Log;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.PostBody;
using SCM.WMS7.DTO.PostBody.RF;
using SCM.WMS7.DTO.PreProductStore;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Cache.CacheDTO;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Helper;
using SCM.WMS7.Service.Common.Helpers;
using SCM.WMS7.Service.Common.Thread;
using SCM.WMS7.Service.Driver;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WCS;
using SCM.WMS7.Service.WCS.LocationNode;
using SCM.WMS7.Service.WCS.Other;
using SCM.WMS7.Service.WCS.Receiving;
using SCM.WMS7.Service.WCS.Shipping;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MitanoService:BaseService,IMitanoService
    {
        /// <summary>
        /// Resolves the system-setting switch read by ReceivingCheckVersion and the MessageTool
        /// that PushTaskToWCS uses to send its WCS event.
        /// </summary>
        private IWmsWorkContext _unity;
        /// <summary>
        /// Every entity read and update here goes through this repository; in PushTaskToWCS the
        /// updates are saved by the later _unitOfWork.Commit call.
        /// </summary>
        private CrudRepositoryBase _repo;
        private UnitOfWork<Model.Models.scmwmsContext> _unitOfWork;
        /// <summary>
        /// Supplies WH_ID for the receipt attachment key and WH_GID for the WCS event message.
        /// </summary>
        private WHConfigQueryDTO _whModel;
        private UnitOfWorkWrap<Model.Models.scmwmsContext> _unitOfWorkWrap = null;
        private BaseInfoService _baseInfoService;
        private InboundFunction _inboundFunction;
        private InboundCommonMethod _inboundCommonMethod;
        private InvInfoService _invInfoService;
        private CacheOwnerInfo _cacheOwnerInfo;
        private CacheLocationData _cacheLocationData;


        /// <summary>
        /// 获取过期时间
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="venderId"></param>
        /// <param name="produceDate"></param>
        /// <returns></returns>
        public DateTime? GetExpiredDate(string skuId,string venderId, DateTime produceDate)
        {
            // Stays null when no shelf life is found, so callers must handle a missing expiry
            // date.
            DateTime? date = null;

            //优先用供应商货品的保质时间
            List<sku_related_vendor> skuRelatedVendors = _repo.GetByQuery<sku_related_vendor>(p=>p.SKU_ID == skuId&&p.VENDOR_ID== venderId);
            // A vendor-specific record takes priority, and only the first match is read; sku_rule
            // is consulted only when no vendor record exists.
            if (skuRelatedVendors.Count == 0)
            {
                //没有对应供应商的，用货品默认保质时间

                List<sku_rule> skuRuleList= _repo.GetByQuery<sku_rule>(p => p.SKU_ID == skuId);
                if (skuRuleList.Count > 0)
                {
                    // A null SHELF_LIFE_DAYS on the first rule leaves the result null.
                    decimal? shlifLifeDays = skuRuleList.First().SHELF_LIFE_DAYS;
                    if (shlifLifeDays != null)
                    {
                        // The production day counts as day one, so a 30-day shelf life gives
                        // produceDate plus 29 days; Convert.ToInt32 rounds a decimal to the
                        // nearest even integer, so 30.5 becomes 30.
                        int days = Convert.ToInt32(shlifLifeDays)-1;
                        date = produceDate.AddDays(days);
                    }
                }
            }
            else
            {
                //根据供应商计算保质期
                
                string srvUdf1=skuRelatedVendors.First().SRV_UDF1;
                // SRV_UDF1 carries the vendor shelf life as text; an empty value leaves the date
                // null.
                if (!string.IsNullOrEmpty(srvUdf1))
                {
                    // Same minus-one rule as the SKU path, so "180" gives produceDate plus 179
                    // days; Convert.ToInt32 throws FormatException on non-numeric text.
                    int days = Convert.ToInt32(srvUdf1)-1;
                    date = produceDate.AddDays(days);
                }
                
            }

            return date;
        }

        /// <summary>
        /// 检查货品版本号
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="ownerId"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public ApiResult ReceivingCheckVersion(string skuId,string ownerId, string version)
        {
            // Passes by default; flag false with code 99 blocks on a format error, while flag true
            // with data false asks the operator to confirm a lower version.
            ApiResult result = new ApiResult() { flag = true, resultCode = 0, msg = string.Empty, data = true };

            // The whole check is skipped unless switch SYS-Mitano-10001 is on.
            bool isSettingOn = CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-Mitano-10001");

            if (!isSettingOn)//系统参数内没开启配置则跳过
            {
                return result;
            }

            // A blank incoming version is not checked and passes.
            if (String.IsNullOrWhiteSpace(version))
            {
                return result;
            }            

            // Ordering by LOT_ATTR06 length first and then by text keeps "10" above "9", so the
            // record picked is the highest numeric version.
            receipt_detail_history historyDetail = _repo.GetByQuery<receipt_detail_history>(c => c.OWNER_ID == ownerId && c.SKU_ID == skuId).OrderByDescending(c => (c.LOT_ATTR06 ?? string.Empty).Length).ThenByDescending(c => c.LOT_ATTR06).FirstOrDefault();

            // With no history, or a blank latest version, there is nothing to compare and the
            // receipt passes.
            if (historyDetail == null || String.IsNullOrWhiteSpace(historyDetail.LOT_ATTR06))
            {
                return result;
            }

            
            int historyVersion = 0;
            // A stored version that is not an integer blocks receiving, even though the incoming
            // version may be valid.
            if (!Int32.TryParse(historyDetail.LOT_ATTR06,out historyVersion))
            {
                result.flag = false;
                result.resultCode = 99;
                result.msg = "最新版本号格式错误";
                return result;
            }

            // A non-numeric incoming version blocks with code 99 as well.
            int inputVersion = 0;
            if (!Int32.TryParse(version, out inputVersion))
            {
                result.flag = false;
                result.resultCode = 99;
                result.msg = "版本号格式错误";
                return result;
            }

            // Equal or higher versions pass silently; for example, a history of 10 and an input of
            // 9 returns data false with the confirmation message.
            if (inputVersion < historyVersion)
            {
                result.data = false;
                result.msg = "版本号低于历史最新版本，是否继续收货";
            }

            return result;
        }

        /// <summary>
        /// 上传温湿度要求文本到货品
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="skuId"></param>
        /// <param name="ownerId"></param>
        private void UploadFieldToSku(string receiptId,string skuId,string ownerId)
        {
            //获取入库单上的附件
            DTO_LOGIN_USER_INFO user= UserContext.GetLoginUser();
            // The receipt attachment key is tenant, warehouse and receipt joined by dots, filtered
            // to related type 210.
            string key = $"{user.TTID}.{_whModel.WH_ID}.{receiptId}";
            SearchParameters search = new SearchParameters();
            search.QueryModel.Items.Add(new ConditionItem() { Field = "RELATED_KEY", Method = QueryMethod.EqualTo, Value = key });
            search.QueryModel.Items.Add(new ConditionItem() { Field = "RELATED_TYPE", Method = QueryMethod.EqualTo, Value = "210" });

            List<SCM.Configration.DTO.Query.AttachmentQueryDTO> attach = SCMConfigrationClinet.GetInstance().GetQueryAttachmentList(search);


            // Without receipt attachments nothing is copied.
            if (attach.Any())
            {
                //获取入库单上对应的货品
                search.QueryModel.Items.Clear();
                search.QueryModel.Items.Add(new ConditionItem() { Field = "ItemID", Method = QueryMethod.EqualTo, Value = skuId });
                search.QueryModel.Items.Add(new ConditionItem() { Field = "OwnerID", Method = QueryMethod.EqualTo, Value = ownerId });
                // If no item matches, DomainName is null and the interpolated key below gets an
                // empty segment.
                string skuDomain = SCMConfigrationClinet.GetInstance().GetQueryItemModeList(ref search).FirstOrDefault()?.DomainName;

                //判断货品上是否存在温度需求文本
                key = $"{user.TTID}.{skuDomain}.{ownerId}.{skuId}";
                search.QueryModel.Items.Clear();
                search.QueryModel.Items.Add(new ConditionItem() { Field = "RELATED_KEY", Method = QueryMethod.EqualTo, Value = key });
                search.QueryModel.Items.Add(new ConditionItem() { Field = "RELATED_TYPE", Method = QueryMethod.EqualTo, Value = "ITEM" });
                // A copy is made only when the SKU has no ITEM attachment yet, so repeated calls
                // do not add duplicates.
                if (!SCMConfigrationClinet.GetInstance().GetQueryAttachmentList(search).Any())
                {
                    // Only the most recently created receipt attachment is copied.
                    AttachmentQueryDTO item = attach.OrderByDescending(x => x.CREATED_DATE).First();
                    string filePath = item.FILE_PATH;


                    //获取当前附件
                    FtpClient ftpClient = new FtpClient();

                    // The file is downloaded and uploaded again under a tenant and day folder with
                    // a new GUID name that keeps the extension, so the item attachment points to
                    // its own file.
                    Stream stream= ftpClient.DownLoad("/"+filePath);
                    string ftpPath = "SCM_TMS/" + user.TTID + "/" + DateTime.Now.ToString("yyyyMMdd") + "/";
                    string guid = Guid.NewGuid().ToString("N");
                    //上传FTP文件服务器
                    string ext = OperImage.GetFileExt(filePath);
                    ftpClient.UpLoad(stream,  guid + ext, ftpPath);
                    
                    // Links the new file to the item key so the check above finds it on later
                    // calls.
                    AttachmentEditDTO dto = new AttachmentEditDTO()
                    {
                        GUID = guid,
                        CREATED_DATE = DateTime.Now,
                        DISPLAY_NAME = item.DISPLAY_NAME,
                        FILE_PATH = ftpPath + guid + ext,
                        RELATED_KEY = key,
                        RELATED_TYPE = "ITEM",
                        TT_ID = user.TTID,
                    };
                    BaseInfoServiceProxy.GetInstance().SaveAttachment(dto);
                }
            }
                
        }

        /// <summary>
        /// 推送WCS任务下发
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="shippingOrderId"></param>
        /// <returns></returns>
        public List<SyncResult> PushTaskToWCS(string waveId, string shippingOrderId,List<string> Locs,string dock,string priority, string destination)
        {
            //检查混杂出库口
            var locs = _repo.GetByIDs<location>(x => x.LOC, Locs);
            // Mixed outlet usage types are rejected only when at least one outlet is automatic.
            if (locs.Any(x => x.LOC_USAGE_SC == LocationType.AutoCKK.Code()))
            {
                if (locs.GroupBy(x => x.LOC_USAGE_SC).Count() > 1)
                {
                    throw new BusinessException("常规出库口与自动出库口不能同时设置");
                }
            }

            //分配托盘
            var lpnIds = GetTaskLpnIds(waveId, shippingOrderId);

            // An empty pallet set is an error, not an empty result.
            if (!lpnIds.Any())
            {
                throw new BusinessException("没有可以下发的托盘");
            }
            var syncResult = new List<SyncResult>();

            var lpnLocationAll = (from lpn in _repo.GetQueryableByQuery<lpn>(x => lpnIds.Contains(x.LPN_ID), false)
                               select new { lpn.LPN_ID, lpn.LPN_LOCATION }).ToList();
            // Only pallets whose location is StageInLoc or empty are dispatched; the rest are
            // reported as failures below.
            var lpnIdList = lpnLocationAll.Where(x => x.LPN_LOCATION == LpnLocation.StageInLoc.Code() || string.IsNullOrEmpty(x.LPN_LOCATION)).Select(x => x.LPN_ID).ToList();
            if (lpnIdList.Any())
            {
                //更新波次信息
                if (!string.IsNullOrWhiteSpace(waveId))
                {
                    wave wave = _repo.GetByID<wave>(waveId);
                    if (wave != null)
                    {
                        // UDF2 counts dispatches, for example "2" becomes "3", and UDF1 keeps the
                        // comma-joined outlet list.
                        wave.WAVE_UDF2 = Convert.ToString(wave.WAVE_UDF2.ToDecimal() + 1);
                        wave.WAVE_UDF1 = string.Join(",", Locs);
                        _repo.Update(wave);
                    }

                }
                else if (!string.IsNullOrWhiteSpace(shippingOrderId))
                {
                    // The shipping order path runs only when no wave id is given.
                    shipping_udf shippingUdf = _repo.GetByID<shipping_udf>(shippingOrderId);
                    if (shippingUdf != null)
                    {
                        shippingUdf.SO_UDF2 = Convert.ToString(shippingUdf.SO_UDF2.ToDecimal() + 1);
                        shippingUdf.SO_UDF1 = string.Join(",", Locs);
                        _repo.Update(shippingUdf);
                    }
                }

                //更新自动出库口标识，处理完成后变为Y，下发后变为N
                //检查混杂出库口
                if (locs.Any(x => x.LOC_USAGE_SC == LocationType.AutoCKK.Code()))
                {
                    // Pick details come from the wave's pick ids, or from the shipping order when
                    // there is no wave.
                    List<shipping_pick_detail> shippingPickDetailList = new List<shipping_pick_detail>();
                    if (!string.IsNullOrWhiteSpace(waveId))
                    {
                        var pickIdList = _repo.GetQueryableByQuery<v_shipping_pick_list>(x => x.WAVE_ID == waveId).Select(x => x.PICK_ID).ToList();
                        if (pickIdList.Any())
                        {
                            shippingPickDetailList  = _repo.GetByIDs<shipping_pick_detail>(x => x.PICK_ID, pickIdList);
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(shippingOrderId))
                    {
                        shippingPickDetailList = _repo.GetByQuery<shipping_pick_detail>(x => x.SHIPPING_ORDER_ID == shippingOrderId);
                    }

                    foreach (shipping_pick_detail shippingPickDetail in shippingPickDetailList)
                    {
                        shippingPickDetail.PICK_UDF2 = "N";
                        _repo.Update(shippingPickDetail);
                    }
                }
                    // Saves the counter and flag changes before the WCS event is sent.
                    _unitOfWork.Commit(true);
                //任务
                _unity.Resolve<MessageTool>().SendEventMessage(MessageTool.EventMessageType.WCS任务下发, new
                {
                    WAVE_ID= waveId,
                    SHIPPING_ORDER_ID = shippingOrderId,
                    PRIORITY=priority,
                    DOCK= dock,
                    DESTINATION= destination,
                    LPN_IDS = string.Join(",", lpnIdList),
                    WH_GID = _whModel.WH_GID
                });
                // One success entry holds all dispatched pallet ids, comma-joined.
                syncResult.Add(new SyncResult { IS_OK = "Y", DATA_ID = string.Join(",", lpnIdList) });
            }
            // The result can hold both a success entry and a failure entry for the same call.
            var errorLpnIds = lpnIds.Except(lpnIdList);
            if (errorLpnIds.Any())
            {
                syncResult.Add(new SyncResult { IS_OK = "N", DATA_ID = string.Join(",", errorLpnIds),ERROR_MSG= string.Join(",", errorLpnIds)+"不在库内" });
            }
            return syncResult;
        }
        /// <summary>
        /// 按单支持
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="vPickDetailList"></param>
        /// <returns></returns>
        private List<v_shipping_pick_list> SortByShippingOrder(string waveId,List<v_shipping_pick_list> vPickDetailList)
        {
            // Maps each shipping order in the wave to its LINE_ID as its rank for sorting by
            // SHIPPING_ORDER_ID; ToDictionary throws if an order appears twice in the wave, and
            // LINE_ID.Value throws when a line id is null.
            var soPriority = _repo.GetQueryableByQuery<wave_detail>(p => p.WAVE_ID == waveId).OrderBy(o => o.LINE_ID).ToDictionary(k => k.SHIPPING_ORDER_ID, v => Convert.ToInt32(v.LINE_ID.Value));
            vPickDetailList = vPickDetailList.Sort("SHIPPING_ORDER_ID", soPriority).ToList();
            return vPickDetailList;
        }

    }
}
