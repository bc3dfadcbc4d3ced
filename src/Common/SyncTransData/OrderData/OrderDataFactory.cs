/*
 * Maps a transaction-type code to its order-data class by name, so supporting a new type only
 * takes a class named OrderData plus the code in the same namespace. The factory keeps only the
 * work context and passes it to each class it builds. SyncTransDataProcessor calls Create, then
 * Init, then GetOrderData on the result.
 */
using System.Dynamic;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.DataBase;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.kernel;
using Quantum.FrameWorkCore.EFEx.LFT;
using Quantum.Framework.kernel.TimeExecution;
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

namespace SCM.WMS7.Service.Common.SyncTransData.OrderData
{
    public class OrderDataFactory
    {
        /// <summary>
        /// Passed unchanged to each created order-data object, which resolves its own repository
        /// from it.
        /// </summary>
        protected IWmsWorkContext unity;

        public OrderDataFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// The order data of the transaction type: the class beside this one named after it (OrderData + type, e.g. TR gives
        /// OrderDataTR), built with the work context; null for a type that has none.
        /// </summary>
        public OrderDataBase Create(string transType)
        {
            // Type.GetType with a name that has no assembly part searches only the calling
            // assembly and the core library. throwOnError false gives null instead of an exception
            // for an unknown type. ignoreCase true lets "tr" or "vas" find OrderDataTR or
            // OrderDataVAS.
            var type = global::System.Type.GetType(typeof(OrderDataBase).Namespace + ".OrderData" + transType, false, true);
            // The IsAssignableFrom check turns a same-named class outside the OrderDataBase
            // hierarchy into null. CreateInstance then calls the constructor that takes the work
            // context, and each shown subclass declares one.
            return type == null || !typeof(OrderDataBase).IsAssignableFrom(type) ? null : (OrderDataBase)global::System.Activator.CreateInstance(type, unity);
        }
    }
}
