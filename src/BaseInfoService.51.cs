/*
 * Looks up a stored declaration result code and message for an external order or receipt number
 * across the signed-in user's warehouses, and returns them as a serialized Udc_InterfaceResult.
 * Both methods log the incoming number, load the user's warehouses (optionally narrowed to the
 * caller's warehouse IDs), and open a child container per warehouse so the resolved repositories
 * read that warehouse's data. The exit lookup reads shipping orders and their UDF rows, the entry
 * lookup reads receipts and their UDF rows, and any exception is rethrown with a localized prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// result lives outside the warehouse loop, so what one warehouse sets carries into the
        /// next iteration.
        /// </summary>
        public string QueryExitCIQDeclarationResult(string data, List<string> whgids)
        {
            string result = string.Empty;
            try
            {
                // Builds the key for the log entry from a timestamp plus a random suffix; Next(0,
                // 99) yields 0 to 98, padded to two digits, so 7 becomes "07".
                string now = DateTime.Now.ToString("yyyyMMddHHmmssffff") + new Random().Next(0, 99).ToString().PadLeft(2, '0');
                Dictionary<int, List<string>> dicLog1 = new Dictionary<int, List<string>>();
                List<string> lstLog1 = new List<string>();
                int intLog1 = 0;
                // The incoming number is logged before any lookup, so it is recorded even when the
                // query later throws.
                Common.CommonMethod.InsertLog(lstLog1, C.R("CustomizationWebApiService_000129") + "：{0}"
                    , true, data);

                dicLog1.Add(intLog1, lstLog1);

                WriteLogBusiness2(now, dicLog1);

                var loginUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                var lstWh = SCM.Contract.RoleManage.IService.Proxy.UserInfoServiceProxy.GetInstance().GetWmsWareHouses(loginUser.UserID);
                // A null or empty whgids keeps every warehouse the user can access; otherwise only
                // warehouses whose WH_GID is in the list are searched.
                if (whgids != null && whgids.Count > 0)
                {
                    //取前端选择的仓库
                    lstWh = lstWh.Where(w => whgids.Contains(w.WH_GID)).ToList();
                }
                // result is never reset between warehouses: a later warehouse with a match
                // overwrites an earlier one, and if the filtered list is empty the loop never runs
                // and the method returns string.Empty.
                foreach (Quantum.FrameWorkCore.CommonModels.DTO_WMS_WAREHOUSE_INFO wh in lstWh)
                {
                    // Each warehouse gets its own child container, disposed at the end of the
                    // iteration along with the repositories resolved from it.
                    using (var scope = Tools.UnityTool.GetCreateChildContainer(wh))
                    {
                        var cr_shippingorder = scope.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<SCM.WMS7.Model.Models.shipping_order>>();
                        var cr_shippingudf = scope.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<SCM.WMS7.Model.Models.shipping_udf>>();
                        if (!string.IsNullOrEmpty(data))
                        {
                            // If several orders share the external ID, only the first one returned
                            // is used.
                            var billinglist = cr_shippingorder.GetByQuery(s => (s.EXTERNAL_ORDER_ID == data), true, false).ToList();
                            if (billinglist != null && billinglist.Count > 0)
                            {
                                var shippingID = billinglist[0].SHIPPING_ORDER_ID;
                                var shipudf = cr_shippingudf.GetByQuery(s => (s.SHIPPING_ORDER_ID == shippingID), true, false).ToList();
                                // Without a UDF row the result from an earlier warehouse, if any,
                                // stays in place; SO_UDF12 becomes rspCode and SO_UDF13 becomes
                                // rspMsg.
                                if (shipudf.Count > 0)
                                result = Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(new SCM.WMS7.DTO.Other.Udc_InterfaceResult()
                                {
                                    rspCode = shipudf[0].SO_UDF12,
                                    rspMsg = shipudf[0].SO_UDF13
                                }, false);
                            }
                        }
                        // This fallback fires only while result is still empty, which in practice
                        // means the first warehouse found nothing; from then on result is never
                        // empty again, so later iterations skip it.
                        if (string.IsNullOrEmpty(result))
                        {
                            result = Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(new SCM.WMS7.DTO.Other.Udc_InterfaceResult()
                            {
                                rspCode = "",
                                rspMsg = ""
                            }, false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a new exception. It
                // carries only the localized prefix and the original message.
                throw new Exception(C.R("CustomizationWebApiService_000108") + ex.Message.ToString());
            }

            // Returns the last match found, the empty code/message pair, or string.Empty when no
            // warehouse was searched.
            return result;
        }

        /// <summary>
        /// Follows the same steps as the exit lookup, but matches receipts by EXTERNAL_RECEIPT_ID
        /// and reads R_UDF12 and R_UDF13 from the receipt UDF row.
        /// </summary>
        public string QueryEntryCIQDeclarationResult(string data, List<string> whgids)
        {
            string result = string.Empty;
            try
            {
                string now = DateTime.Now.ToString("yyyyMMddHHmmssffff") + new Random().Next(0, 99).ToString().PadLeft(2, '0');
                Dictionary<int, List<string>> dicLog1 = new Dictionary<int, List<string>>();
                List<string> lstLog1 = new List<string>();
                int intLog1 = 0;
                Common.CommonMethod.InsertLog(lstLog1, C.R("CustomizationWebApiService_000130") + "：{0}"
                    , true, data);

                dicLog1.Add(intLog1, lstLog1);

                WriteLogBusiness2(now, dicLog1);

                var loginUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                var lstWh = SCM.Contract.RoleManage.IService.Proxy.UserInfoServiceProxy.GetInstance().GetWmsWareHouses(loginUser.UserID);
                if (whgids != null && whgids.Count > 0)
                {
                    //取前端选择的仓库
                    lstWh = lstWh.Where(w => whgids.Contains(w.WH_GID)).ToList();
                }
                foreach (Quantum.FrameWorkCore.CommonModels.DTO_WMS_WAREHOUSE_INFO wh in lstWh)
                {
                    using (var scope = Tools.UnityTool.GetCreateChildContainer(wh))
                    {
                        var cr_recepit = scope.Resolve<
                            Quantum.FrameWorkCore.EFEx.CrudRepository<SCM.WMS7.Model.Models.receipt>>();
                        var cr_recepitudf = scope.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<SCM.WMS7.Model.Models.receipt_udf>>();
                        if (!string.IsNullOrEmpty(data))
                        {
                            // Only the first receipt with this external ID is used, and an empty
                            // data skips the query and falls through to the empty pair.
                            var receiptlist = cr_recepit.GetByQuery(s => (s.EXTERNAL_RECEIPT_ID == data), true, false).ToList();
                            if (receiptlist != null && receiptlist.Count > 0)
                            {
                                var receipt_id = receiptlist[0].RECEIPT_ID;
                                var receiptudf = cr_recepitudf.GetByQuery(s => (s.RECEIPT_ID == receipt_id), true, false).ToList();
                                if (receiptudf.Count > 0)
                                result = Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(new SCM.WMS7.DTO.Other.Udc_InterfaceResult()
                                {
                                    rspCode = receiptudf[0].R_UDF12,
                                    rspMsg = receiptudf[0].R_UDF13
                                }, false);
                            }
                        }
                        // As in the exit lookup, this pair is written only before any warehouse
                        // has produced a result.
                        if (string.IsNullOrEmpty(result))
                        {
                            result = Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(new SCM.WMS7.DTO.Other.Udc_InterfaceResult()
                            {
                                rspCode = "",
                                rspMsg = ""
                            }, false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(C.R("CustomizationWebApiService_000108") + ex.Message.ToString());
            }

            return result;
        }
    }
}
