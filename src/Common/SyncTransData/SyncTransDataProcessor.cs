/*
 * Pushes the pending oms_trans_data rows of one document to OMS and then deletes them. After Init
 * sets the transaction type, source types, order id and module, Execute loads the document's
 * OrderInfo through OrderDataFactory. It checks whether the owner syncs by API and reads the
 * matching rows. It sends them, stamped with the warehouse, to the OMS
 * SyncGlobalInventoryDetailByTransData service, and deletes the rows it sent. OrderInfo and the
 * row list are loaded once per object and shared by every later step.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.DataBase;
using Quantum.FrameWorkCore.EFEx.LFT;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.kernel;
using Quantum.Framework.kernel.TimeExecution;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.BasicData.Enum;
using SCM.WMS7.DTO.BasicData.Sys;
using SCM.WMS7.DTO.Event;
using SCM.WMS7.DTO.Integration.WaveProcess;
using SCM.WMS7.DTO.Operation;
using SCM.WMS7.DTO.Operation.AbnReceipt;
using SCM.WMS7.DTO.Operation.Assembly;
using SCM.WMS7.DTO.Operation.Assembly.Enum;
using SCM.WMS7.DTO.Operation.Duty;
using SCM.WMS7.DTO.Operation.MoveTask.Enum;
using SCM.WMS7.DTO.Operation.ShippingOrder;
using SCM.WMS7.DTO.Operation.Wave;
using SCM.WMS7.DTO.Operation.Wave.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.DTO.WebApi;
using SCM.WMS7.Failure;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common.Integration.EdiMessage;
using SCM.WMS7.Service.IServices.Operation.Receipt;
using SCM.WMS7.Service.IServices.Synchronize;
using SCM.WMS7.Integration.Log;
using SCM.WMS7.Log;
using SCM.WMS7.Log.Enum;
using SCM.WMS7.DTO.Integration.OMS;
using SCM.WMS7.DTO.Operation.Pallet;
using SCM.WMS7.DTO.Operation.PutOn;
using SCM.WMS7.DTO.Operation.Receipt;
using SCM.WMS7.DTO.Operation.Receipt.Status;
using SCM.WMS7.Enums;
using SCM.WMS7.Integration.Log;
using SCM.WMS7.Log.Enum;
using SCM.WMS7.Log.Extentions;
using SCM.WMS7.Log.Factory;
using SCM.WMS7.Log.Message;
using SCM.WMS7.DTO.Operation.StockTakeSheetSource;
using SCM.WMS7.DTO.Operation.VasOrder;
using SCM.WMS7.DTO.Operation.VasOrder.Status;
using SCM.WMS7.DTO.Operation.VasOrder.VasAdapter;
using SCM.WMS7.DTO.Operation.MoveTask;
using SCM.WMS7.DTO.Operation.Adjustment;
using SCM.WMS7.DTO.Operation.NaturalOrder;
using SCM.WMS7.DTO.Operation.ShipAppoint;
using SCM.WMS7.Service.Common.Rule;
using SCM.WMS7.DTO.Operation.Wave;
using SCM.WMS7.Service.Common.PutOn;
using SCM.WMS7.DTO.Operation.Receipt;
using SCM.WMS7.DTO.Operation.DispatchExecuteParallel;
using SCM.WMS7.Service.Common.WorkQueue;

namespace SCM.WMS7.Service.Common.SyncTransData
{
    public partial class SyncTransDataProcessor
    {
        IWmsWorkContext unity;
        Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;

        private string orderId;
        private string transType;
        private List<string> sourceTransTypes;
        private string fromModule;
        /// <summary>
        /// Cached by the OrderData property. A null result is not cached, so a missing document is
        /// looked up again on each access.
        /// </summary>
        private OrderData.OrderInfo orderData;
        /// <summary>
        /// Cached by the OmsTransData property. Because the same list is used to build the request
        /// and to choose what to delete, rows written after the first read are neither sent nor
        /// deleted.
        /// </summary>
        private List<oms_trans_data> omsTransData;

        public SyncTransDataProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
        }

        /// <summary>The owner and OMS id of the document, by the order data of the transaction type; null when the type has none or the document does not exist.</summary>
        private OrderData.OrderInfo GetOrderData()
        {
            // A transaction type with no OrderData class gives null here, and Execute then stops
            // at its first check.
            var data = new OrderData.OrderDataFactory(unity).Create(transType);
            if (data == null)
            {
                return null;
            }
            data.Init(orderId, sourceTransTypes, fromModule);
            return data.GetOrderData();
        }

        private OrderData.OrderInfo OrderData
        {
            get
            {
                if (orderData == null)
                {
                    orderData = GetOrderData();
                }
                return orderData;
            }
        }

        /// <summary>
        /// The query result is never null, so an empty list is cached too and Execute returns on
        /// it.
        /// </summary>
        private List<oms_trans_data> OmsTransData
        {
            get
            {
                if (omsTransData == null)
                {
                    omsTransData = GetOmsTransData();
                }
                return omsTransData;
            }
        }

        /// <summary>
        /// Reads OrderData.OwnerId, so it is only safe to evaluate once OrderData is known to be
        /// non-null.
        /// </summary>
        private bool IsNeedSync
        {
            get
            {
                return CommonMethod.IsApiSyncTransData(unity, OrderData.OwnerId);
            }
        }

        /// <summary>
        /// Must be called before Execute. sourceTransTypes is used in the row query, so a null list
        /// there would reach that query.
        /// </summary>
        public void Init(string transType, List<string> sourceTransTypes, string orderId, string fromModule)
        {
            this.transType = transType;
            this.sourceTransTypes = sourceTransTypes;
            this.orderId = orderId;
            this.fromModule = fromModule;
        }

        public void Execute()
        {
            // The checks run in order and short-circuit: the null check keeps IsNeedSync from
            // reading the owner of a missing document, and the row query only runs for owners that
            // sync.
            if (OrderData == null || !IsNeedSync || !OmsTransData.Any())
            {
                return;
            }
            // The delete comes only after the OMS call has returned. When the call throws, the
            // rows stay and can be sent on a later run.
            SyncTransData();
            DeleteTransData();
        }

        private void SyncTransData()
        {
            // GenerateOmsTransData runs here, outside the try below, so a failure in the warehouse
            // lookup or in mapping reaches the caller unwrapped.
            var reqObj = new
            {
                orderId,
                transType,
                omsOrderId = OrderData.OMSOrderId,
                omsTransData = GenerateOmsTransData()
            };
            // The login user, the proxy built with that user's TTID, and the OMS call are all
            // inside the try, so a failure in any of them is rethrown as a BusinessException.
            try
            {
                var userContext = UserContext.GetLoginUser();
                var omsApi = new OMSAPIServiceProxy(userContext.TTID);
                omsApi.Call<object, object>("SCMOMSService/SyncGlobalInventoryDetailByTransData", reqObj);
            }
            catch (Exception ex)
            {
                // The new message is a fixed text passed through C.R, followed by the original
                // exception's message.
                throw new BusinessException(C.R("调用OMS接口出错") + ex.Message);
            }
        }

        private void DeleteTransData()
        {
            // Deletes by the TRANS_IDs of the cached rows, exactly the rows that were sent.
            var transIds = OmsTransData.Select(x => x.TRANS_ID).ToList();
            repo.BatchDelete<oms_trans_data>(x => transIds.Contains(x.TRANS_ID));
        }

        private List<oms_trans_data> GetOmsTransData()
        {
            // Rows must match both the transaction type and one of the source types. For example,
            // transType "OT" with sourceTransTypes ["A", "B"] keeps only OT rows whose
            // SOURCE_TRANS_TYPE is A or B.
            var q = repo.GetQueryableByQuery<oms_trans_data>(x => x.TRANS_TYPE == transType && sourceTransTypes.Contains(x.SOURCE_TRANS_TYPE));
            // Receipts are keyed by RECEIPT_ID in oms_trans_data; every other document is keyed by
            // ORDER_ID. For example, OrderDataIN sets "RECEIPT_ID", so a receipt R1 selects rows
            // with RECEIPT_ID R1.
            if (OrderData.BusinessField == "RECEIPT_ID")
            {
                q = q.Where(x => x.RECEIPT_ID == orderId);
            }
            else
            {
                q = q.Where(x => x.ORDER_ID == orderId);
            }
            return q.ToList();
        }

        private object GenerateOmsTransData()
        {
            var wh = CommonMethod.GetWh(unity);
            // Each row is mapped to an OmsTransDataDTO, and every DTO gets the same warehouse GID
            // and ID from the current work context.
            var result = OmsTransData.Map<oms_trans_data, OmsTransDataDTO>();
            foreach (var x in result)
            {
                x.WhGid = wh.WH_GID;
                x.WhId = wh.WH_ID;
            }
            return result;
        }
    }
}
