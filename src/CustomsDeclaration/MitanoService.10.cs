/*
 * Receives goods against one inbound receipt line and answers a few lookups for the receiving side
 * of a partial service. AutoReceiving finds the line, has ReceivingProcessor build history edit
 * rows for the quantity, overlays lot attributes and optional UDF values, inserts one serial row
 * per carton number, and then hands the rows and per-line lot data to
 * ReceiptAppService.ReceivingAsPossible. Errors become a returned message rather than an
 * exception. The other methods read active system codes, a SKU's packs with their details, and
 * compare pushed plus received quantity with the expected quantity.
 */
using AutoMapper;
using SCM.Contract.Common;
using SCM.WMS7.Common;
using SCM.WMS7.Common.Extensions;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.GateHouse;
using SCM.WMS7.DTO.Api.Param;
using SCM.WMS7.DTO.Api.Result;
using SCM.WMS7.DTO.Api.Result.Modle;
using SCM.WMS7.DTO.Api.ShelfUp;
using SCM.WMS7.DTO.Bo;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Resource.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Persistence.DapperEx;
using SCM.WMS7.Proxy.ApiDataDTO;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Resource.Query;
using SCM.WMS7.Service.Tools;
using Dapper;
using Quantum.Framework;
using Quantum.Framework.Enums;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonEnums;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Transactions;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Common.ProcessorDTO;
using SCM.WMS7.DTO.Query.Wave;
using SCM.WMS7.DTO.Resource.Query.Rule;
using SCM.WMS7.Service.IService;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MitanoService:BaseService, IMitanoService
    {
        /// <summary>
        /// Returns an empty string on success and the exception message on any failure, so callers
        /// must test for an empty result rather than catch exceptions.
        /// </summary>
        public String AutoReceiving(String ReceiptId, Decimal LineId, Decimal ExternalLineId,
            Decimal ReceivedQty, Decimal packqty, String LpnId, String SkuLot, List<String> CartonNumber, DateTime ProductDate, Decimal Weight,
            String InNo, String PackId, String UomId, String UDF1, String UDF2, String UDF3, String UDF4, String UDF5,
            String UDF6, String UDF7, String UDF8, String UDF9,String UDF10, String IsStrangeShape, LotAttributeDTO lotAttr = null)
        {
            try
            {
               // Runs before anything is read or written, so if it throws, nothing has been
               // changed and the message goes back through the catch.
               CheckLpnInv(LpnId);
               var detail =this.GetReceiptDetail(ReceiptId, LineId, ExternalLineId);
               // The generated edit rows are the template for everything below: each one is
               // changed in place and then passed whole to ReceivingAsPossible.
               var rdhList = this._unity.Resolve<ReceivingProcessor>().GenerateRDH(detail, ReceivedQty);
               // When a lotAttr is supplied, that caller's object itself gets the lot number,
               // produce date and shape flag written into it.
               var lotAttrInfo =lotAttr ?? new LotAttributeDTO();
               lotAttrInfo.LOT_ATTR05 = SkuLot;
               lotAttrInfo.PRODUCE_DATE = ProductDate;
               lotAttrInfo.LOT_ATTR10 = IsStrangeShape;
               SetLotAttrValue(ReceiptId, detail, lotAttrInfo);
               // Keyed by RECEIPT_LINE_ID, so only the first generated row for a given line builds
               // lot data, and later rows for that line reuse it.
               Dictionary<decimal,LotAttributeInfo> byLineIdLotInfoDic = new Dictionary<decimal, LotAttributeInfo>();
               foreach (var rdhEdit in rdhList)
	            {
		            if(!byLineIdLotInfoDic.ContainsKey(rdhEdit.RECEIPT_LINE_ID))
                    {
                        // The shared lotAttrInfo is updated for each new line. The mapping below
                        // copies its values at that moment, so each line keeps the expiry worked
                        // out from its own SKU and vendor.
                        if (lotAttrInfo.PRODUCE_DATE.HasValue)
                            lotAttrInfo.EXPIRE_DATE = this.GetExpiredDate(rdhEdit.SKU_ID, rdhEdit.VENDOR_ID, lotAttrInfo.PRODUCE_DATE.Value);
                        var lotInfo = new LotAttributeInfo()
                        {
                            Lot =WmsAutoMapper.Mapper.Map<LotAttributeDTO,LotAttributeEditDTO>(lotAttrInfo),
                            OnlyPartLot = true,
                        };
                        byLineIdLotInfoDic.Add(rdhEdit.RECEIPT_LINE_ID, lotInfo);
                    }
                    // A weight of zero or less keeps the gross weight that GenerateRDH produced.
                    if(Weight>0)
                        rdhEdit.GROSS_WGT = Weight;
                    // LpnId is skipped when it is blank or whitespace, but the UDF values below
                    // are skipped only when null or empty, so a single space still overwrites
                    // them.
                    if(!String.IsNullOrWhiteSpace(LpnId))
                        rdhEdit.LPN_ID = LpnId;
                    if (!String.IsNullOrEmpty(UDF1))
                        rdhEdit.RDH_UDF1 = UDF1;// 系统计量单位

                    if (!String.IsNullOrEmpty(PackId))
                        rdhEdit.PACK_ID = PackId;

                    if (!String.IsNullOrEmpty(UomId))
                        rdhEdit.UOM_ID = UomId;

                    // A pack quantity of zero or less keeps the generated PACK_QTY. For example,
                    // packqty 12 sets 12 and packqty 0 leaves it unchanged.
                    rdhEdit.PACK_QTY = packqty > 0 ? packqty : rdhEdit.PACK_QTY;

                    if (!String.IsNullOrEmpty(UDF2))
                        rdhEdit.RDH_UDF2 = UDF2;// 申请加工数量

                    if (!String.IsNullOrEmpty(UDF3))
                        rdhEdit.RDH_UDF3 = UDF3;// 申报单价

                    if (!String.IsNullOrEmpty(UDF4))
                        rdhEdit.RDH_UDF4 = UDF4;// 申报总价

                    if (!String.IsNullOrEmpty(UDF5))
                        rdhEdit.RDH_UDF5 = UDF5;// 是否暂存

                    if (!String.IsNullOrEmpty(UDF6))
                        rdhEdit.RDH_UDF6 = UDF6;//备案商品名称

                    if (!String.IsNullOrEmpty(UDF7))
                        rdhEdit.RDH_UDF7 = UDF7;// 订单号

                    if (!String.IsNullOrEmpty(UDF8))
                        rdhEdit.RDH_UDF8 = UDF8;

                    if (!String.IsNullOrEmpty(UDF9))
                        rdhEdit.RDH_UDF9 = UDF9;//序列号

                    if (!String.IsNullOrEmpty(UDF10))
                        rdhEdit.RDH_UDF10 = UDF10;//计划数量

                }
               //按照SKU+唯一码，生成唯一码明细
                var receipt_serial_list = new List<receipt_serial_detail>();
                // One serial row per carton number. An empty list produces no rows, but receiving
                // still goes ahead.
                foreach (var CartonNumberItem in CartonNumber)
                {
                    var receipt_serial = new receipt_serial_detail();
                    // A new GUID with its hyphens removed gives 32 hex characters. The same text
                    // is used as both the GUID and the serial number.
                    receipt_serial.SERIAL_GUID = Guid.NewGuid().ToString().Replace("-", "");
                    receipt_serial.SERIAL_NO = receipt_serial.SERIAL_GUID;
                    receipt_serial.OWNER_ID = detail.OWNER_ID;
                    receipt_serial.SKU_ID = detail.SKU_ID;
                    // SKU name and property come from the first generated row, because the receipt
                    // detail row itself does not supply them here.
                    receipt_serial.SKU_NAME = rdhList.FirstOrDefault().SKU_NAME;
                    receipt_serial.SKU_PROPERTY = rdhList.FirstOrDefault().SKU_PROPERTY;
                    receipt_serial.RECEIPT_ID = ReceiptId;
                    receipt_serial.CARTON_NUMBER = CartonNumberItem;
                    receipt_serial.LPN_ID = LpnId;
                    receipt_serial.EXTERNAL_LOT = SkuLot;
                    receipt_serial.PRODUCE_DATE = ProductDate;
                    receipt_serial.RECEIPT_SERIAL_UDF1 = UDF1;

                    this.AutoFillModelData(receipt_serial);
                    receipt_serial_list.Add(receipt_serial);
                }

                // Serial rows are written before ReceivingAsPossible runs, so they are already
                // queued if receiving then throws into the catch.
                this._repo.BatchInsert<receipt_serial_detail>(receipt_serial_list.ToArray());
                _unity.Resolve<ReceiptAppService>().ReceivingAsPossible(rdhList, lotInfos: byLineIdLotInfoDic);

                // Only the exact value "Y" triggers this. It then marks every history row of the
                // whole receipt, not just this line, and commits.
                if (UDF8 == "Y")
                {
                    _repo.GetByQuery<receipt_detail_history>(d => d.RECEIPT_ID == ReceiptId).ForEach(d =>
                    {
                        d.RDH_UDF8 = "Y";
                        _repo.Update(d);
                    });

                    _unitOfWork.Commit();
                }

                return "";
            }
            catch (Exception ex)
            {
                // Logs the message and the inner exception before returning the message text to
                // the caller.
                LogEx.LogInfo($"MESSAGE:【{ex.Message}】,InnerException{ex.InnerException}");
                return ex.Message;
            }
        }
        
        /// <summary>
        /// The lookup is chosen in order of priority. LineId above zero reads by key, otherwise
        /// ExternalLineId above zero matches the external line, and otherwise any row of the
        /// receipt is taken. No match throws a BusinessException.
        /// </summary>
        private receipt_detail GetReceiptDetail(String ReceiptId, Decimal LineId, Decimal ExternalLineId)
        {
            var receiptDetail = (receipt_detail)null;
	        if(LineId>0)
	        	receiptDetail =_repo.GetByID<receipt_detail>(ReceiptId, LineId);
	        else if (ExternalLineId >0)
	            receiptDetail =_repo.Get<receipt_detail>(x => x.RECEIPT_ID == ReceiptId  && x.EXTERNAL_LINE_ID == ExternalLineId);
	        else
				receiptDetail =_repo.Get<receipt_detail>(x => x.RECEIPT_ID == ReceiptId);

            if (receiptDetail == null)
	            throw new BusinessException("入库明细不存在");

	        return receiptDetail;
        }
        
        
        /// <summary>
        /// Only rows whose IS_ACTIVE is "Y" are returned. The repository is resolved from the
        /// container on each call.
        /// </summary>
        public List<SysCodeDetailQueryDTO> GetSysCodeDetail(string sysCodeType)
        {
            var retList = new List<SysCodeDetailQueryDTO>();
            var list = UnityTool.GetUnityContainer().Resolve<CrudRepository<sys_code_detail>>().GetByQuery(a => a.SYS_CODE_TYPE == sysCodeType && a.IS_ACTIVE == "Y");
            retList = WmsAutoMapper.Mapper.Map<List<sys_code_detail>, List<SysCodeDetailQueryDTO>>(list, retList);
            return retList;
        }
        
        /// <summary>
        /// Returns an empty list when the SKU has no pack for the owner. Otherwise it loads the
        /// packs and all their details in two queries and groups the details in memory.
        /// </summary>
        public List<PackEditDTO> GetPackListBySkuAndOwnerId(string skuId,string ownerId)
        {
            var result = new List<PackEditDTO>();
            var skuPackList = _repo.GetByQuery<sku_pack>(c => c.SKU_ID == skuId && c.OWNER_ID == ownerId);//货主SKU
            if (skuPackList.Count == 0)
                return result;
            var packids = skuPackList.Select(c => c.PACK_ID).ToList();
            var packList = _repo.GetByQuery<pack>(c => packids.Contains(c.PACK_ID));//包装清单
            var packEditList = WmsAutoMapper.Mapper.Map<List<pack>, List<PackEditDTO>>(packList);             
            var packDetailList = _repo.GetByQuery<pack_detail>(c => packids.Contains(c.PACK_ID));  //包装清单明细
            var packDetailEditList =WmsAutoMapper.Mapper.Map<List<pack_detail>, List<PackDetailEditDTO>>(packDetailList);  //包装清单明细
            foreach (var item in packEditList)
            {
                // For example, packs A and B with details A1, A2 and B1 end up as A holding [A1,
                // A2] and B holding [B1].
                item.PackDetailList = packDetailEditList.Where(c => c.PACK_ID == item.PACK_ID).ToList(); //根据包装清单匹配明细
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// The result starts as flag true and data true. Failure to parse sets flag false with code
        /// 99, and going over the expected quantity leaves flag true but sets data false, which
        /// asks the caller to confirm.
        /// </summary>
        public ApiResult CheckPushOrderCount(string receiptId, string skuId, decimal lineId, decimal receivedQty)
        {
            var apiResult = new ApiResult { flag = true, resultCode = 0, msg = string.Empty, data = true, };
            // Only lines still below the Received status qualify, so a fully received line throws
            // here.
            var receipt_detail = _repo.GetByQuery<receipt_detail>(x => x.RECEIPT_ID == receiptId && x.SKU_ID == skuId && x.LINE_ID == lineId && x.RECEIPT_STATUS_SC < ReceiptStatus.Received).FirstOrDefault();
            if (receipt_detail == null)
                throw new BusinessException("入库明细不存在, 或入库明细已收货完成");

            var receipt_detail_udf = _repo.GetByQuery<receipt_detail_udf>(x => x.RECEIPT_ID == receiptId && x.LINE_ID == lineId).FirstOrDefault();
            if (receipt_detail_udf == null)
                throw new BusinessException("入库明细不存在");

            var sendQty = default(decimal);
            // RD_UDF10 holds the quantity already pushed. If it is empty, sendQty stays 0. If it
            // is present but not a number, the check stops with an error result.
            if (!string.IsNullOrEmpty(receipt_detail_udf.RD_UDF10) && !decimal.TryParse(receipt_detail_udf.RD_UDF10, out sendQty))
            {
                apiResult.flag = false;
                apiResult.resultCode = 99;
                apiResult.msg = "入库明细推送量数据格式错误";
                return apiResult;
            }

            var expectedQty = receipt_detail.EXPECTED_QTY.Value;

            //若入库单明细头推送量+入库单当前收货的数量>明细头计划量时 提示
            if (sendQty + receivedQty > expectedQty)
            {
                apiResult.data = false;
                apiResult.msg = "已超出预期数量，是否继续推送？";
                return apiResult;
            }

            return apiResult;
        }
    }
}
