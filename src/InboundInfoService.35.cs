/*
 * Imports serial-number detail rows for inbound receipts and checks them per receipt and per SKU.
 * Each scanned barcode is expanded into serial numbers, and the expanded rows go to a receipt
 * serial service for saving and receiving only when no row failed. Problems are collected as
 * two-element [row, message] lists in one result list, filled through the two BuildErrorList
 * overloads. Failed input rows are also tracked, so that when anything fails every other row is
 * returned with a success marker message instead of being saved. Owner and SKU data are cached
 * first so the per-receipt checks read from the cache, and an empty returned list means everything
 * was saved without error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.FrameWorkCore.ADOEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ControllerEx;
using Quantum.FrameWorkCore.ControllerEx.Attributes;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Framework.LogEx;
using Quantum.FrameWorkCore.Framework.PrintEx.QiNiuYunEx;
using Quantum.FrameWorkCore.Framework.RedisEx;
using Quantum.FrameWorkCore.PageEx;
using Quantum.FrameWorkCore.QuantumADO;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.Model.BaseClass;
using SCM.WMS7.Model.BaseClass.Model;
using SCM.WMS7.Model.InterfaceEntity;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.SYS;
using SCM.WMS7.Model.SYSEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.OperationCheck;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Common.Processor.SerialSelector;
using SCM.WMS7.Service.Common.Selector;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Login;
using SCM.WMS7.Service.Tools;
using SyncResult = SCM.WMS7.DTO.Other.SyncResult;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 入库service
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {

        /// <summary>
        /// 保存入库单明细(SKU入库写条码明细)
        /// </summary>
        /// <param name="objectList">入库单明细</param>
        /// <returns></returns>
        public List<object> SaveImportReceiptSerialDetailHistory(List<ReceiptSerialDetailHistoryEditDTO> objectList)
        {
            IWmsWorkContext workContext = UnityTool.GetUnityContainer();
            WorkContextCoreResloveExtensions.Resolve<UnitOfWork<scmwmsContext>>((IWorkContext)workContext);
            InboundFunction service = WorkContextCoreResloveExtensions.Resolve<InboundFunction>((IWorkContext)workContext);
            IBaseInfoService baseInfoService = WorkContextCoreResloveExtensions.Resolve<IBaseInfoService>((IWorkContext)workContext);
            CacheOwnerInfo cacheOwnerInfo = WorkContextCoreResloveExtensions.Resolve<CacheOwnerInfo>((IWorkContext)workContext);
            CrudRepositoryBase crudRepo = WorkContextCoreResloveExtensions.Resolve<CrudRepositoryBase>((IWorkContext)workContext);
            List<object> errorResult = new List<object>();

            // Any repeated SERIAL_NO aborts the whole import with a BusinessException before any
            // other check; for example serials A, A, B give 2 distinct values against 3 rows.
            if (objectList.Select((n) => { return n.SERIAL_NO; }).Distinct().ToList().Count != objectList.Count)
            {
                // Every group holds at least one row, so each input row is paired with the
                // duplicate message.
                foreach (var g in objectList.GroupBy((n) => { return n.SERIAL_NO; }).ToDictionary((p) => { return p.Key; }, (p) => { return p.ToList(); }).Where((n) => { return n.Value.Count > 0; }))
                {
                    BuildErrorList(g.Value, string.Format(Quantum.FrameWorkCore.WebUI.C.R("InboundInfoService_000065"), new object[] { }), ref errorResult);
                }
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("InboundInfoService_000065"));
            }
            //缓存所有相关的货主信息
            cacheOwnerInfo.AddOwners(objectList.Select((x) => { return x.OWNER_ID; }).Distinct().ToArray(), true);
            //缓存入库单下货主所有相关货品信息
            foreach (var items in objectList.GroupBy((x) => { return x.OWNER_ID; }))
            {
                cacheOwnerInfo.CacheOutboundSkuInfos(items.Key, items.Select((x) => { return x.SKU_ID; }).Distinct().ToArray());
            }

            List<string> receiptids = objectList.Select((n) => { return n.RECEIPT_ID; }).Distinct().ToList();
            // All receipts named in the batch are loaded in one query and then looked up in memory
            // inside the loop.
            List<receipt> receipt = crudRepo.GetByQuery<receipt>((n) => receiptids.Contains(n.RECEIPT_ID), true, true);

            // Holds the rows to save, one per resolved serial number, which can be more than the
            // number of input rows.
            List<ReceiptSerialDetailHistoryEditDTO> isExistsList = new List<ReceiptSerialDetailHistoryEditDTO>();
            // Input rows that failed any check; used at the end to work out which rows count as
            // successful.
            List<ReceiptSerialDetailHistoryEditDTO> errorDtoList = new List<ReceiptSerialDetailHistoryEditDTO>();
            OperationCheckRuleService ruleService = WorkContextCoreResloveExtensions.Resolve<OperationCheckRuleService>((IWorkContext)workContext);

            foreach (string receiptid in receiptids)
            {
                IEnumerable<ReceiptSerialDetailHistoryEditDTO> receiptInfoList = objectList.Where((c) => c.RECEIPT_ID.Equals(receiptid));
                receipt receiptInfo = receipt.FirstOrDefault((x) => x.RECEIPT_ID == receiptid);
                if (receiptInfo == null)
                {
                    BuildErrorList(receiptInfoList, C.R("入库订单") + "[" + receiptid + "]" + C.R("数据不存在或已删除"), ref errorResult);
                    errorDtoList.AddRange(receiptInfoList);
                    continue;
                }

                // Unlike the rule check below, nothing here catches a failure, so an exception
                // from this status check ends the whole import.
                service.CheckReceiptStatus(workContext, receiptid, ReceiptStep.Receiving);
                // The receipt's owner is taken from its first imported row; the per-row check
                // further down compares every row against this value.
                string receiptOwner = receiptInfoList.FirstOrDefault().OWNER_ID;

                // This comparison ignores case, while the per-row owner check below is exact, so a
                // row differing only in case passes here but fails there.
                if (!receiptInfo.OWNER_ID.Equals(receiptOwner, StringComparison.OrdinalIgnoreCase))
                {
                    BuildErrorList(receiptInfoList, C.R(string.Format("入库单[{0}]货主[{1}]与导入数据货主[{2}]不一致", receiptid, receiptInfo.OWNER_ID, receiptOwner)), ref errorResult);
                    errorDtoList.AddRange(receiptInfoList);
                    continue;
                }
                owner owner = cacheOwnerInfo.GetOwner(receiptOwner, true);
                if (owner == null)
                {
                    BuildErrorList(receiptInfoList, C.R("货主") + "[" + receiptOwner + "]" + C.R("在系统中不存在"), ref errorResult);
                    errorDtoList.AddRange(receiptInfoList);
                    continue;
                }

                var checkRessult = receiptid;
                try
                {
                    // A rule failure is turned into an error for all of this receipt's rows, and
                    // the receipt is skipped.
                    ruleService.OperationRuleCheck("ReceiptList", "RECEIPT_IMPORT", checkRessult, "Receipt", out checkRessult);
                }
                catch (Exception ex)
                {

                    BuildErrorList(receiptInfoList, C.R(ex.Message), ref errorResult);
                    errorDtoList.AddRange(receiptInfoList);
                    continue;
                }

                // Checks run once per distinct SKU, and the skuid overload of BuildErrorList marks
                // only that SKU's rows.
                foreach (var skuid in receiptInfoList.Select((n) => { return n.SKU_ID; }).Distinct())
                {
                    var skuInfo = cacheOwnerInfo.GetSku(receiptOwner, skuid, false);
                    if (skuInfo == null)
                    {
                        BuildErrorList(receiptInfoList, skuid,
                            C.R("货主") + "[" + receiptOwner + "]" + C.R("货品") + "[" + skuid + "]" + C.R("不存在"),
                            ref errorResult, ref errorDtoList);
                        continue;
                    }
                    sku_rule skuRule = cacheOwnerInfo.GetSkuRule(receiptOwner, skuid);
                    if (skuRule == null)
                    {
                        BuildErrorList(receiptInfoList, skuid, string.Format(C.R("BaseInfoService_000028"), receiptOwner, skuid), ref errorResult, ref errorDtoList);
                        continue;
                    }

                    if (skuRule.IS_SERIAL != "Y")
                    {
                        BuildErrorList(receiptInfoList, skuid, string.Format(C.R("BaseInfoService_000029"), receiptOwner, skuid), ref errorResult, ref errorDtoList);
                        continue;
                    }

                    // At least one of the SKU rule and the owner must name a serial rule.
                    if (string.IsNullOrEmpty(skuRule.SERIAL_RULE_ID) && string.IsNullOrEmpty(owner.SERIAL_RULE_ID))
                    {
                        BuildErrorList(receiptInfoList, skuid,
                            string.Format(C.R("InboundInfoService_000069"), receiptOwner, skuid),
                            ref errorResult, ref errorDtoList);
                        continue;
                    }

                    // The SKU's rule wins over the owner's; for example an empty SKU rule and
                    // owner rule R1 give R1.
                    var serialRuleId = string.IsNullOrEmpty(skuRule.SERIAL_RULE_ID) ? owner.SERIAL_RULE_ID : skuRule.SERIAL_RULE_ID;
                    var receiptType = receipt.FirstOrDefault((n) => n.RECEIPT_ID.Equals(receiptid)).RECEIPT_TYPE_SC;
                    // The rule is mapped to its edit DTO because the receipt type check below
                    // takes that form.
                    serial_rule serialRule = crudRepo.GetByID<serial_rule>(serialRuleId);
                    SerialRuleEditDTO serialRuleEditDTO = new SerialRuleEditDTO();
                    WmsAutoMapper.Mapper.Map(serialRule, serialRuleEditDTO);

                    var receiptSerialDetails = receiptInfoList.Where(n => n.SKU_ID.Equals(skuid));
                    List<string> barCodes = new List<string>();
                    foreach (ReceiptSerialDetailHistoryEditDTO receiptSerialDetailHistoryEditDTO in receiptSerialDetails)
                    {
                        // A zero pack quantity defaults to 1 on the input row before it is copied,
                        // so every expanded row carries the 1.
                        if (receiptSerialDetailHistoryEditDTO.PACK_QTY == 0)
                        {
                            receiptSerialDetailHistoryEditDTO.PACK_QTY = 1;
                        }

                        if (!receiptSerialDetailHistoryEditDTO.OWNER_ID.Equals(receiptOwner))
                        {
                            errorResult.Add(new List<object>() { receiptSerialDetailHistoryEditDTO, string.Format(C.R("InboundInfoService_000071"), receiptSerialDetailHistoryEditDTO.OWNER_ID, receiptOwner) });
                            errorDtoList.Add(receiptSerialDetailHistoryEditDTO);
                            continue;
                        }
                        // One scanned barcode can resolve to several serial numbers; a barcode
                        // giving three serials produces three rows to save.
                        var serialno = baseInfoService.GetSerialByBarcode(receiptOwner, skuid, receiptSerialDetailHistoryEditDTO.SERIAL_NO).SERIAL_NO_LIST;
                        if (serialno.Count() == 0)
                        {
                            errorResult.Add(new List<object>() { receiptSerialDetailHistoryEditDTO, string.Format(C.R("InboundInfoService_000072"), receiptSerialDetailHistoryEditDTO.SERIAL_NO) });
                            errorDtoList.Add(receiptSerialDetailHistoryEditDTO);
                            continue;
                        }
                        // Every serial for this SKU is gathered so the receipt type check sees the
                        // full set at once.
                        barCodes.AddRange(serialno);

                        foreach (string serial in serialno)
                        {
                            ReceiptSerialDetailHistoryEditDTO _receiptSerialDetailHistoryEditDTO = new ReceiptSerialDetailHistoryEditDTO();
                            receipt_serial_detail_history receiptSerialDetailHistory = new receipt_serial_detail_history();
                            // Mapping into a new entity and back into a new DTO gives each serial
                            // its own row object, holding the fields the entity mapping carries.
                            WmsAutoMapper.Mapper.Map(receiptSerialDetailHistoryEditDTO, receiptSerialDetailHistory);
                            WmsAutoMapper.Mapper.Map(receiptSerialDetailHistory, _receiptSerialDetailHistoryEditDTO);
                            _receiptSerialDetailHistoryEditDTO.SERIAL_NO = serial;
                            // The QR code is set equal to the serial number.
                            _receiptSerialDetailHistoryEditDTO.SERIAL_QR_CODE = _receiptSerialDetailHistoryEditDTO.SERIAL_NO;
                            _receiptSerialDetailHistoryEditDTO.RECEIPT_SERIAL_STATUS = CommonStatus.New;
                            isExistsList.Add(_receiptSerialDetailHistoryEditDTO);
                        }
                    }
                    //波次,周转箱存在性和绑定，出库单绑定性的校验
                    var strErrMsg = baseInfoService.checkedReceiptType(receiptOwner, skuid, barCodes, serialRuleEditDTO, receiptType, receiptSerialDetails.First().SKU_PROPERTY, receiptid, workContext, "PC");
                    if (!string.IsNullOrEmpty(strErrMsg))
                    {
                        BuildErrorList(receiptInfoList, skuid, strErrMsg, ref errorResult, ref errorDtoList);
                    }
                }
            }

            // Rows that never failed get the success marker, so the returned list covers every
            // input row.
            if (errorResult.Count > 0)
            {
                var successfulList = objectList.Except(errorDtoList);
                //再次标记导入成功行数
                BuildErrorList(successfulList, C.R("InboundInfoService_000074"), ref errorResult);
            }

            // This is true only when no check failed at all, which makes the save all-or-nothing
            // across every receipt.
            if (errorResult.Count == 0)
            {
                var skuAttrService = WorkContextCoreResloveExtensions.Resolve<ReceiptSerialService>((IWorkContext)workContext);
                skuAttrService.SetReceivingMothed("Import");
                skuAttrService.SetProcessData(isExistsList);
                // Only failed results (IS_OK "N") are kept.
                var syncResult = skuAttrService.SaveReceiptSerialAndReceivingNew().Where((w) => { return w.IS_OK == "N"; }).ToList();
                if (syncResult.Any())
                {
                    foreach (var item in syncResult)
                    {
                        // DATA_ID is matched against RECEIPT_ID, so a failure is reported on every
                        // expanded row of that receipt.
                        BuildErrorList(isExistsList.Where((w) => { return w.RECEIPT_ID == item.DATA_ID; }).ToList(), item.ERROR_MSG, ref errorResult);
                    }
                }
            }
            // Each entry is a two-element list: the row and its message.
            return errorResult;
        }

        /// <summary>
        /// Adds the same message for every given row and does not record them as failed rows.
        /// </summary>
        private void BuildErrorList(IEnumerable<ReceiptSerialDetailHistoryEditDTO> objectList, string msg, ref List<object> errorList)
        {
            foreach (var byproduct in objectList)
            {
                errorList.Add(new List<object>() { byproduct, msg });
            }
        }

        /// <summary>
        /// Filters to the rows of one SKU, records them as failed, and pairs each one with the
        /// message.
        /// </summary>
        private void BuildErrorList(IEnumerable<ReceiptSerialDetailHistoryEditDTO> objectList, string skuid, string msg, ref List<object> errorList, ref List<ReceiptSerialDetailHistoryEditDTO> errorDtoList)
        {
            var items = objectList.Where((n) => n.SKU_ID.Equals(skuid));
            errorDtoList.AddRange(items);
            foreach (var item in items)
            {
                errorList.Add(new List<object>() { item, msg });
            }
        }
    }
}
