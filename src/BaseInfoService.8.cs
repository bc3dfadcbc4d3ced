/*
 * Part of the base-information service: it reports a success counter, routes delete requests by an
 * operation code, and hands import saves to a threaded import routine. Delete matches the code
 * against fixed strings. It then either deletes through a rule or setting method of this class, or
 * forwards the same key list to the inbound, outbound or inventory info service. Callers choose
 * the target only by the code they pass. SaveImport adds no logic and returns what ThreadImport
 * produces.
 */
using SCM.Contract.WMS7.DTOs;
using System.Collections.Generic;
using SCM.WMS7.Service.IService;
using SCM.Contract.Common.DTOs;
using Quantum.FrameWorkCore.BaseClass.Service;
using QuantumDataAccess.Entity.Core;
using SCM.Contract.WMS7.DTOs.Report;
using SCM.Contract.WMS7.Model;
using SCM.Contract.TMS7.DTOs;
using SCM.Contract.WMS7.Model.AnalysisDTO;
using SCM.Contract.Common.IService;
using SCM.Contract.ConvertValue;
using Dapper;
using SCM.Contract.WebApi;
using SCM.Contract.ConvertValue.Base;
using QuantumDataAccess.Entity.Util;
using SCM.Contract.Common.Constant;
using SCM.WMS7.Service.Common;
using SCM.Contract.Configration.DTOs;
using OfficeOpenXml;
using Quantum.FrameWork.Utility;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 统计方法
        /// </summary>
        public int GetSonySuccessCount() {
            // Returns the getsuccesscount field as it stands; nothing here resets or changes it,
            // so the value is whatever was last written to that field.
            return getsuccesscount;
        }


        /// <summary>
        /// 删除
        /// </summary>
        public void Delete(string operation, List<object[]> keyValues)
        {
            // Matching is exact and case-sensitive, so "area" falls to default rather than
            // reaching DeleteArea; the chosen handler receives the same keyValues list unchanged.
            switch (operation)
            {
                case "ROTATION_RULE":
                    DeleteRotationRule(keyValues);
                    break;
                case "PREALLOCATE_RULE":
                    DeletePreallocateRule(keyValues);
                    break;
                case "ALLOCATE_RULE":
                    DeleteAllocateRule(keyValues);
                    break;
                case "VALIDATION_OT_RULE":
                    DeleteValidationOtRule(keyValues);
                    break;
                case "QC_RULE":
                    DeleteQcRule(keyValues);
                    break;
                case "AREA":
                    DeleteArea(keyValues);
                    break;
                case "RECEIPT":
                    // Receipt, receipt detail, QC and QC detail deletions are delegated to the
                    // inbound info service rather than handled in this class.
                    _inboundInfoService.DeleteReceipt(keyValues);
                    break;
                case "RECEIPTDETAIL":
                    _inboundInfoService.DeleteReceiptDetail(keyValues);
                    break;
                case "QC":
                    _inboundInfoService.DeleteQc(keyValues);
                    break;
                case "QC_DETAIL":
                    _inboundInfoService.DeleteQcDetail(keyValues);
                    break;
                case "OWNERRPSETTING":
                    OwnerDelRpSetting(keyValues);
                    break;
                case "OWNEROPSETTING":
                    OwnerDelOpSetting(keyValues);
                    break;
                case "SHIPPING_ORDER":
                    _outboundInfoService.DeleteShippingOrder(keyValues);
                    break;
                case "SHIPPING_ORDER_DETAIL":
                    _outboundInfoService.DeleteShippingOrderDetail(keyValues);
                    break;
                case "INV_MOVE":
                    // Inventory move deletion takes a second argument that is passed as null here;
                    // INV_OTRANSFER below does the same.
                    _invInfoService.DeleteInvMove(keyValues, null);
                    break;
                case "INV_TRANSFER":
                    _invInfoService.DeleteInvTransfer(keyValues);
                    break;
                case "IMPORT_SETTING":
                    DeleteImportSetting(keyValues);
                    break;
                case "INV_OTRANSFER":
                    _invInfoService.DeleteInvOtransfer(keyValues, null);
                    break;
                case "STOCKUP_RULE":
                    DeleteStockupRule(keyValues);
                    break;
                case "OWNERINVSETTING":
                    OwnerDelInvSetting(keyValues);
                    break;
                case "LPN_DETAIL":
                    _invInfoService.DeleteLpnDetail(keyValues);
                    break;
                // An unknown or null operation matches no case and does nothing, without an error,
                // so a mistyped code is silently ignored.
                default:
                    break;
            }
        }




        public List<object> SaveImport(string id, string operation, List<object> objectList)
        {
            // The result list from ThreadImport is returned directly for the given id, operation
            // and object list.
            return ThreadImport(id, operation, objectList);
        }
    }
}
