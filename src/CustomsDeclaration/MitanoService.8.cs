/*
 * The partial MitanoService handles a project-specific receiving flow: it works out expiry dates
 * from shelf-life settings, checks a submitted version against receiving history, and posts
 * receipts either by a chosen pack and UOM (NoCodeReceiving) or by the receipt line's own pack
 * quantity (CodeReceiving). Both receiving methods take a NoWait lock keyed on the LPN and reject
 * an LPN that still holds inventory. They pass lot attributes through SetLotAttrValue, build
 * receipt detail history rows with ReceivingProcessor, and post them through
 * ReceiptAppService.ReceivingAsPossible. Afterwards they start UploadFieldToSku through RunAsync,
 * which copies the newest receipt attachment onto the item when the item has none. The constructor
 * resolves all dependencies once, and every method shares them.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.FileEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Models.BaseClass;
using SCM.Configration.DTO.Query;
using SCM.Configration.DTO.Edit;
using SCM.Contract.WebWork;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Entity;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.ExpressionProvider;
using SCM.WMS7.ExpressionProvider.Condition;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.TimerEvents;
using SCM.WMS7.Service.ValidatorExtend;
using SCM.WMS7.Threads;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using SCM.Contract.Log;
using SCM.WMS7.DTO.Entity.Project.MITANO;
using SCM.WMS7.DTO.Other.ED;
using CommonMethod = SCM.WMS7.Service.Common.CommonMethod;
using SCM.WMS7.Service.Common.WarehouseMonitoring;
using SCM.WMS7.Model.Custom;
using SCM.WMS7.Model.Custom.WarehouseMonitoring;
using SCM.WMS7.Model.Custom.WarehouseMonitoring.Basic;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common.WarehouseMonitoring.Inventory;
using SCM.WMS7.Service.Common.Export;
using SCM.WMS7.Service.Common.Export.Model;
using SCM.WMS7.Service.Common.WarehouseMonitoring.Inventory.SnRule;
using SCM.WMS7.Service.Common.WarehouseMonitoring.Strategy;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MitanoService : BaseService, IMitanoService
    {

        /// <summary>
        /// Work context that resolves every other dependency; it is also passed to the setting
        /// cache, the warehouse id lookup and the background task context.
        /// </summary>
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private UnitOfWork<scmwmsContext> _unitOfWork;
        /// <summary>
        /// Warehouse configuration; its WH_ID is part of the receipt attachment key built in
        /// UploadFieldToSku.
        /// </summary>
        private WHConfigQueryDTO _whModel;
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;
        private BaseInfoService _baseInfoService;
        private InboundFunction _inboundFunction;
        private InboundCommonMethod _inboundCommonMethod;
        private InvInfoService _invInfoService;
        private CacheOwnerInfo _cacheOwnerInfo;
        private CacheLocationData _cacheLocationData;
        /// <summary>
        /// Resolves each dependency from the work context once, so every method on this instance
        /// works with the same resolved objects.
        /// </summary>
        public MitanoService(IWmsWorkContext unity)
        {
            this._unity = unity;
            this._repo = this._unity.Resolve<CrudRepositoryBase>();
            this._unitOfWork = this._unity.Resolve<UnitOfWork<scmwmsContext>>();
            this._whModel = this._unity.Resolve<WHConfigQueryDTO>();
            this._unitOfWorkWrap = this._unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this._baseInfoService = this._unity.Resolve<BaseInfoService>();
            this._inboundFunction = this._unity.Resolve<InboundFunction>();
            this._inboundCommonMethod = this._unity.Resolve<InboundCommonMethod>();
            this._invInfoService = this._unity.Resolve<InvInfoService>();
            this._cacheOwnerInfo = this._unity.Resolve<CacheOwnerInfo>();
            this._cacheLocationData = this._unity.Resolve<CacheLocationData>();
        }

        /// <summary>
        /// A vendor-specific shelf life in sku_related_vendor.SRV_UDF1 takes precedence over
        /// sku_rule.SHELF_LIFE_DAYS. One day is subtracted, so the produce date counts as day one:
        /// 30 days of shelf life gives produceDate plus 29 days. The result is null when no days
        /// are found.
        /// </summary>
        public DateTime? GetExpiredDate(string skuId, string venderId, DateTime produceDate)
        {
            DateTime? retDate;
            retDate=null;
            var relatedSkuDatas = this._repo.GetByQuery<sku_related_vendor>(p => p.SKU_ID == skuId && p.VENDOR_ID == venderId);
            // The sku_rule fallback is used only when no vendor row exists. A vendor row with an
            // empty SRV_UDF1 returns null without consulting sku_rule.
            if (relatedSkuDatas.Count == 0)
            {
                var checkMCs = this._repo.GetByQuery<sku_rule>(p => p.SKU_ID == skuId);
                if (checkMCs.Count > 0)
                {
                    var mySkuData = checkMCs.First();
                    var days = mySkuData.SHELF_LIFE_DAYS;
                    if (days != null)
                    {
                        int checkDays = Convert.ToInt32(days) - 1;
                        retDate = produceDate.AddDays(checkDays);
                    }
                }
            }
            else
            {
                // Only the first matching row is read when several exist; a non-numeric SRV_UDF1
                // makes Convert.ToInt32 throw.
                var relatedSkuData = relatedSkuDatas.First();
                string days = relatedSkuData.SRV_UDF1;
                if (!string.IsNullOrEmpty(days))
                {
                    int checkDays = Convert.ToInt32(days) - 1;
                    retDate = produceDate.AddDays(checkDays);
                }

            }
            return retDate;
        }



        /// <summary>
        /// The result starts as success with data true. It is returned unchanged when the switch
        /// setting is off, no version is given, or no history with a version exists.
        /// </summary>
        public ApiResult ReceivingCheckVersion(string skuId, string ownerId, string version)
        {
            ApiResult result = new ApiResult
            {
                flag = true,
                resultCode = 0,
                msg = string.Empty,
                data=true
            };
            if (!CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-Mitano-10001", null, false))
            {
                return result;
            }
            if (string.IsNullOrWhiteSpace(version))
            {
                return result;
            }
            // Ordering by length before text makes numeric strings compare as numbers, so "10"
            // outranks "9" (length 2 beats length 1). A null LOT_ATTR06 ranks as -1 and sorts
            // last.
            var lastReceipts=_repo.GetByQuery<receipt_detail_history>(c => c.OWNER_ID == ownerId&& c.SKU_ID== skuId).OrderByDescending(c=>c.LOT_ATTR06 == null ? -1 : c.LOT_ATTR06.Length).ThenByDescending(c=>c.LOT_ATTR06).FirstOrDefault();
            if(lastReceipts==null|| string.IsNullOrWhiteSpace(lastReceipts.LOT_ATTR06))
            {
                return result;
            }
            int intTest;
            // A latest stored version that is not an integer is reported as a failure with
            // resultCode 99, as is a non-integer input below.
            if(!int.TryParse(lastReceipts.LOT_ATTR06,out intTest))
            {
                result.flag = false;
                result.resultCode = 99;
                result.msg = "最新版本号格式错误";
                return result;
            }
            int inputVersion;
            if (!int.TryParse(version, out inputVersion))
            {
                result.flag = false;
                result.resultCode = 99;
                result.msg = "版本号格式错误";
                return result;
            }
            // A lower version is not a failure: flag stays true and data becomes false with a
            // confirmation message. An equal or higher version keeps data true.
            if (inputVersion < intTest)
            {
                result.data = false;
                result.msg = "版本号低于历史最新版本，是否继续收货";
            }
            return result;

        }

        public void NoCodeReceiving(string receiptId, decimal lineId, decimal receivedQty, string lpnId, string packId,string uomId, LotAttributeDTO skuLot)
        {
            // Concurrent receiving on the same LPN is guarded by a lock opened with the NoWait
            // condition. The LPN check and the posting below both run while it is held.
            using (var curLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving", lpnId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                curLock.SetWhId(CommonMethod.GetWhGid(_unity));
                curLock.Lock();
                // Runs inside the lock, so no other receive can put stock on the LPN between this
                // check and the posting.
                CheckLpnInv(lpnId);
                receipt_detail receiptDetail = this._repo.GetByID<receipt_detail>(receiptId, lineId);
                if (receiptDetail == null)
                {
                    throw new BusinessException("入库明细不存在");
                }
                if(skuLot==null)
                {
                    skuLot = new LotAttributeDTO();
                }
                SetLotAttrValue(receiptId, receiptDetail, skuLot);
                if (skuLot != null)
                {
                    if (skuLot.PRODUCE_DATE != null)
                    {
                        // Runs after SetLotAttrValue, so it uses the PRODUCE_DATE that skuLot
                        // holds at that point. It overwrites EXPIRE_DATE, with null when no shelf
                        // life is configured.
                        skuLot.EXPIRE_DATE= GetExpiredDate(receiptDetail.SKU_ID, receiptDetail.VENDOR_ID, (DateTime)skuLot.PRODUCE_DATE);
                    }
                }


                //根据SKU_ID和PACK_ID查询出SKU的主单位
                pack_detail packDetail = this._repo.GetByQuery<pack_detail>(x => x.PACK_ID == packId && x.UOM_ID == uomId).FirstOrDefault();
                //根据包装得到收货的数量
                var skuQty = (decimal)packDetail.PACK_QTY * receivedQty;
                // skuQty is in base units: receiving 3 of a UOM whose PACK_QTY is 12 gives 36. A
                // missing pack_detail row makes the multiplication above throw.
                ReceivingProcessor receivingProcessor = this._unity.Resolve<ReceivingProcessor>();
                // No LPN or location is passed here; the LPN is stamped onto every row afterwards,
                // and only when one was supplied.
                List<ReceiptDetailHistoryEditDTO> allRDHs = receivingProcessor.GenerateRDH(receiptDetail, skuQty, null, null);



                if (!string.IsNullOrWhiteSpace(lpnId))
                {
                    allRDHs.ForEach(x => x.LPN_ID = lpnId);
                }

                // Every generated row is overwritten with the scanned pack, UOM and pack quantity,
                // whatever GenerateRDH copied from the receipt line.
                foreach (ReceiptDetailHistoryEditDTO RDH in allRDHs)
                {
                    RDH.PACK_ID = packId;
                    RDH.PACK_QTY =(decimal) packDetail.PACK_QTY;
                    RDH.UOM_ID = uomId;
                }

                ReceiptAppService receiptAppService = this._unity.Resolve<ReceiptAppService>();
                // A single lot object is applied to all rows and no per-line lot map is given,
                // unlike CodeReceiving.
                receiptAppService.ReceivingAsPossible(allRDHs, skuLot, null);
                // The attachment copy is started through RunAsync after posting, with a
                // warehouse-bound context. The lambda ignores taskUnity and uses this instance's
                // fields.
                TaskContextExtensions.RunAsync(new TaskContextWithWh(_unity), (taskUnity) =>
                {
                    UploadFieldToSku(receiptId, receiptDetail.SKU_ID, receiptDetail.OWNER_ID);
                }
                );
            }
        }

        public void CodeReceiving(string receiptId, decimal lineId,string skuId, decimal receivedQty, string lpnId, string loc, LotAttributeDTO skuLot)
        {
            using (var curLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving", lpnId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                curLock.SetWhId(CommonMethod.GetWhGid(_unity));
                curLock.Lock();
                CheckLpnInv(lpnId);
                receipt_detail receiptDetail = this._repo.GetByID<receipt_detail>(receiptId, lineId);
                if (receiptDetail == null)
                {
                    throw new BusinessException("入库明细不存在");
                }
                // skuId is optional; when supplied it must equal the line's SKU.
                if (!string.IsNullOrWhiteSpace(skuId) && skuId != receiptDetail.SKU_ID)
                {
                    throw new BusinessException("订单不存在该货品");
                }
                if (skuLot == null)
                {
                    skuLot = new LotAttributeDTO();
                }
                SetLotAttrValue(receiptId, receiptDetail, skuLot);


                // The quantity is counted in the receipt line's packs: 2 received with a line
                // PACK_QTY of 24 gives 48 base units.
                receivedQty = receivedQty * (decimal)receiptDetail.PACK_QTY;
                ReceivingProcessor receivingProcessor = this._unity.Resolve<ReceivingProcessor>();
                // The LPN and location are passed straight into row generation here, instead of
                // being stamped on afterwards.
                List<ReceiptDetailHistoryEditDTO> allRDHs = receivingProcessor.GenerateRDH(receiptDetail, receivedQty, lpnId, loc);

                // Keyed by receipt line id, so each line gets one lot entry even when GenerateRDH
                // returns several rows for it.
                Dictionary<decimal, LotAttributeInfo> lotAttrInfos = new Dictionary<decimal, LotAttributeInfo>();

                foreach (var RDH in allRDHs)
                {
                    if (skuLot != null)
                    {
                        if (!lotAttrInfos.ContainsKey(RDH.RECEIPT_LINE_ID))
                        {
                            if (skuLot.PRODUCE_DATE != null)
                            {
                                // Expiry is recomputed from each new line's own SKU and vendor.
                                // Because skuLot is then mapped into a new LotAttributeEditDTO,
                                // each entry keeps the value computed for its line.
                                skuLot.EXPIRE_DATE = GetExpiredDate(RDH.SKU_ID, RDH.VENDOR_ID, (DateTime)skuLot.PRODUCE_DATE);
                            }
                            LotAttributeInfo lai = new LotAttributeInfo
                            {
                                Lot = WmsAutoMapper.Mapper.Map<LotAttributeDTO, LotAttributeEditDTO>(skuLot),
                                OnlyPartLot = true
                            };
                            lotAttrInfos.Add(RDH.RECEIPT_LINE_ID, lai);
                        }

                    }

                }

                ReceiptAppService receiptAppService = this._unity.Resolve<ReceiptAppService>();
                // Lots travel only through the per-line dictionary; the single-lot argument is
                // null.
                receiptAppService.ReceivingAsPossible(allRDHs, null, lotAttrInfos);
                TaskContextExtensions.RunAsync(new TaskContextWithWh(_unity), (taskUnity) =>
                {
                    UploadFieldToSku(receiptId, receiptDetail.SKU_ID, receiptDetail.OWNER_ID);
                }
                );
            }
        }

        /// <summary>
        /// A blank LPN skips the check. Any inv_lot_loc_lpn_case row with positive INV_QTY on the
        /// LPN rejects the receive.
        /// </summary>
        private void CheckLpnInv(string lpnId)
        {
            if (!string.IsNullOrWhiteSpace(lpnId))
            {
                if (_repo.Get<inv_lot_loc_lpn_case>(x => x.LPN_ID == lpnId && x.INV_QTY > 0, false) != null)
                {
                    throw new BusinessException("托盘号正在使用，请检查");
                }
            }
        }


        /// <summary>
        /// 上传货品图片
        /// </summary>
        private void UploadFieldToSku(string receiptId, string skuId, string ownerId)
        {
            // Receipt attachments are looked up by the key TTID.WH_ID.receiptId with RELATED_TYPE
            // "210". If none exist, the method does nothing.
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
            string re_key = user.TTID + "." + _whModel.WH_ID + "." + receiptId;
            SearchParameters searchParameters = new SearchParameters();
            searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "RELATED_KEY", Method = QueryMethod.EQ, Value = re_key });
            searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "RELATED_TYPE", Method = QueryMethod.EQ, Value = "210" });
            List<AttachmentQueryDTO> attList = SCMConfigrationClinet.GetInstance().GetQueryAttachmentList(searchParameters);
            if (attList.Any())
            {
                searchParameters.QueryModel.Items.Clear();

                searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "ItemID", Method = QueryMethod.EQ, Value = skuId });
                searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "OwnerID", Method = QueryMethod.EQ, Value = ownerId });
                // The item's DomainName comes from the item mode query. If no item matches, it is
                // null and the key gets an empty segment, like T..OWNER.SKU.
                string domainName = SCMConfigrationClinet.GetInstance().GetQueryItemModeList(ref searchParameters).FirstOrDefault()?.DomainName;
                re_key = user.TTID + "." + domainName + "." + ownerId+"."+skuId;
                searchParameters.QueryModel.Items.Clear();

                searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "RELATED_KEY", Method = QueryMethod.EQ, Value = re_key });
                searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "RELATED_TYPE", Method = QueryMethod.EQ, Value = "ITEM" });

                // The copy happens only when the item has no ITEM attachment yet, so repeat
                // receipts of the same SKU do not add more.
                if (!SCMConfigrationClinet.GetInstance().GetQueryAttachmentList(searchParameters).Any())
                {
                    // Only the newest receipt attachment by CREATED_DATE is copied.
                    AttachmentQueryDTO attDTO = attList.OrderByDescending(x => x.CREATED_DATE).First();
                    string attPath = attDTO.FILE_PATH;

                    //从ftp下载图片
                    FtpClient ftpClient = new FtpClient();
                    var attStream = ftpClient.DownLoad("/" + attPath);
                    // The copy goes under SCM_TMS/TTID/yyyyMMdd/. Its name is a GUID in "N" format
                    // (32 hex digits, no hyphens) plus the source extension, and the same GUID is
                    // stored as the record's GUID.
                    string newPath = "SCM_TMS/" + user.TTID + "/" + DateTime.Now.ToString("yyyyMMdd") + "/";
                    string newFileName = Guid.NewGuid().ToString("N");
                    string fileExt = OperImage.GetFileExt(attPath);
                    ftpClient.UpLoad(attStream, newFileName + fileExt, newPath);
                    AttachmentEditDTO attEdit = new AttachmentEditDTO
                    {
                        GUID = newFileName,
                        CREATED_DATE = DateTime.Now,
                        DISPLAY_NAME = attDTO.DISPLAY_NAME,
                        FILE_PATH = newPath + newFileName + fileExt,
                        RELATED_KEY = re_key,
                        RELATED_TYPE = "ITEM",
                        TT_ID = user.TTID
                    };
                    // Saves the attachment record that links the new FTP file to the item key,
                    // which makes the check above true on later receipts.
                    SCM.Contract.Configration.IService.Proxy.BaseInfoServiceProxy.GetInstance().SaveAttachment(attEdit);
                }
            }

        }
        /// <summary>
        /// Spreads receivedQty over the details in list order, filling each to its remaining
        /// quantity. With remaining 5 and 10 and 8 received, it generates 5 on the first line and 3
        /// on the second. Any quantity beyond the total remaining produces no rows.
        /// </summary>
        private List<ReceiptDetailHistoryEditDTO> GenerateRDH(List<receipt_detail> details, decimal receivedQty)
        {
            List<ReceiptDetailHistoryEditDTO> retList = new List<ReceiptDetailHistoryEditDTO>();
            ReceivingProcessor receivingProcessor = this._unity.Resolve<ReceivingProcessor>();
            foreach (var receiptDetail in details)
            {
                // Remaining quantity is the expected quantity reduced by the received quantity
                // through GetDecReduce.
                decimal qtyToReceive = CommonMethod.GetDecReduce(receiptDetail.EXPECTED_QTY, receiptDetail.RECEIVED_QTY);
                
                if (qtyToReceive >= receivedQty)
                {
                    retList.AddRange(receivingProcessor.GenerateRDH(receiptDetail, receivedQty, null, null));
                    break;
                }
                retList.AddRange(receivingProcessor.GenerateRDH(receiptDetail, qtyToReceive, null, null));

                receivedQty = receivedQty - qtyToReceive;

                // Stops once the quantity is used up exactly; otherwise the loop moves on to the
                // next line with the reduced quantity.
                if (receivedQty == 0)
                {
                    break;
                }
            }
            return retList;
        }
    }
}
