/*
 * Decides whether a shipping order gets an electronic waybill label and, when it does, hands the
 * build to an IPrintLableSource resolved by name from the work context. The name comes through two
 * lookups: first the trade partner's carrier, then the customized_function keyed by that carrier's
 * WAYBILL_CALL_NAME, whose CALL_NAME is the registration name. Orders with no trade partner, or
 * with a carrier not flagged Y, get an empty DTO marked not to print.
 */
namespace SCM.WMS7.Service
{
    using SCM.WMS7.DTO.Print;
    using SCM.WMS7.DTO.Query;
    using Quantum.FrameWorkCore;
    using SCM.Contract.Log;
    using SCM.WMS7.Model.Models;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.Log;
    using Quantum.FrameWorkCore.WebUI;
    using System;
    using System.Linq;
    using Quantum.Framework;
    using Newtonsoft.Json;
    using SCM.WMS7.DTO.Other;
    using Microsoft.EntityFrameworkCore;
    using SCM.WMS7.Service.IService;
    using SCM.WMS7.Service.Common;
    using SCM.RoleManage.DTO;

    public class PrintLableService : BaseService, IPrintLableService
    {
        private CrudRepositoryBase _crud;
        /// <summary>
        /// Supplies both the context for model filling and the named resolution of label sources.
        /// </summary>
        private IWmsWorkContext _unity;
        public PrintLableService(CrudRepositoryBase crud, IWmsWorkContext unity)
        {
            _crud = crud;
            _unity = unity;
        }

        /// <summary>
        /// Runs the shared fill with this service's work context first, then the base class fill,
        /// on the same model instance.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData(oraModel, _unity, false, true, null);
            base.AutoFillModelData(oraModel);
        }

        public PrintLableDTO GetPrintLableDTO(PrintLableQueryDTO printLableDTO)
        {
            PrintLableDTO printLabelDTO = null;
            try
            {
                shipping_trade_partner shippingTradePartner = _crud.GetByID<shipping_trade_partner>(printLableDTO.ShippingOrderId);
                if (shippingTradePartner != null)
                {
                    carrier carrier = _crud.GetByID<carrier>(shippingTradePartner.CARRIER_ID);
                    // A missing carrier, or one not flagged Y, is not an error; it falls through
                    // to a DTO with IS_PRINT_LABLE false.
                    if (carrier != null && carrier.IS_ELECTRO_WAYBILL == "Y")
                    {
                        customized_function customizedFunction = _crud.GetByID<customized_function>(carrier.WAYBILL_CALL_NAME);
                        if (customizedFunction != null)
                        {
                            string resolveName = customizedFunction.CALL_NAME;
                            printLabelDTO = _unity.Resolve<IPrintLableSource>(resolveName).GetPrintSource(printLableDTO, shippingTradePartner, carrier);
                            // The flag is set after the source returns, so it also applies to a
                            // DTO that carries only URLs.
                            printLabelDTO.IS_PRINT_LABLE = true;
                        }
                        else
                        {
                            // An electronic-waybill carrier with no matching customized function
                            // throws instead of skipping the label.
                            throw new Exception(C.R("Outbound_000539") + carrier.CARRIER_NAME + C.R("Print_000548"));
                        }
                    }
                    else
                    {
                        printLabelDTO = new PrintLableDTO();
                        printLabelDTO.IS_PRINT_LABLE = false;
                    }
                }
                else
                {
                    printLabelDTO = new PrintLableDTO();
                    printLabelDTO.IS_PRINT_LABLE = false;
                }


            }
            catch (Exception ex)
            {
                // Errors from the lookups, the resolution or the source are logged and rethrown
                // with the inner message and the current transaction id, so the log entry and the
                // caller's message can be matched.
                LogEx.LogError(C.R("Print_000549") + ex.Message + " GetTransactionId" + LogEx.GetTransactionId());
                throw new Exception(C.R("Print_000549") + ex.Message + " GetTransactionId" + LogEx.GetTransactionId());
            }
            return printLabelDTO;
        }
        /// <summary>
        /// Picks a printer for the carton. The first packing detail with this carton number gives
        /// the order, and the first packing row of that order gives the carrier. The first active
        /// print point detail of the given type at that print point is then chosen, restricted to
        /// that carrier only when the packing row has one.
        /// </summary>
        private PrintExpressDTO GetPrintExpress(string cartonNo, string shippingOrderId, string printPointId, string printTypeSC)
        {
            PrintExpressDTO printExpress = new PrintExpressDTO();

            shipping_packing_detail packingDetailModel = _crud.GetByQuery<shipping_packing_detail>(q => q.CARTON_NO == cartonNo, true, false).FirstOrDefault();
            shipping_packing packingModel = _crud.GetByQuery<shipping_packing>(q => q.SHIPPING_ORDER_ID == packingDetailModel.SHIPPING_ORDER_ID, true, false).FirstOrDefault();
            print_point_detail printPoint1 = null;
            if (string.IsNullOrEmpty(packingModel.CARRIER_ID))
            {
                printPoint1 = _crud.GetByQuery<print_point_detail>(q => q.PRINT_POINT_ID == printPointId && q.IS_ACTIVE == "Y" && q.PRINT_TYPE_SC == printTypeSC, true, false).FirstOrDefault();
            }
            else
            {
                printPoint1 = _crud.GetByQuery<print_point_detail>(q => q.PRINT_POINT_ID == printPointId && q.CARRIER_ID == packingModel.CARRIER_ID && q.IS_ACTIVE == "Y" && q.PRINT_TYPE_SC == printTypeSC, true, false).FirstOrDefault();
            }
            // A blank PRINT_FUNCTION defaults to the other-label source name on the loaded entity.
            // The DTO is filled only when a printer name is set; otherwise it is returned empty.
            if (printPoint1 != null && string.IsNullOrEmpty(printPoint1.PRINT_FUNCTION))
            {
                printPoint1.PRINT_FUNCTION = ResolveName.PrintLableSource_OTHER;
            }
            if (printPoint1 != null && !string.IsNullOrEmpty(printPoint1.PRINTER_NAME))
            {
                printExpress.PRINTER_NAME = printPoint1.PRINTER_NAME;
                printExpress.SHIPPING_ORDER_ID = packingDetailModel.SHIPPING_ORDER_ID;
                printExpress.EXTERNAL_ORDER_ID = packingDetailModel.EXTERNAL_ORDER_ID;
                printExpress.WAYBILL_NO = packingDetailModel.WAYBILL_NO;
                printExpress.PRINT_FUNCTION = printPoint1.PRINT_FUNCTION;

            }
            return printExpress;
        }
    }
}
