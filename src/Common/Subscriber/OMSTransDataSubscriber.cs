/*
 * Hands inv_trans records to a handler class chosen by TRANS_TYPE. Handlers are created by
 * reflection from the type name and kept per request in a call-context dictionary under one key.
 * Repeated records of the same type in one request therefore reuse one handler. ISubscriber must
 * be called first to set unity; SetNewUnitOfWork supplies the unit of work that each notification
 * passes on before the handler's Insert runs.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.UserSession;
using SCM.Contract.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.OMSTransData;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Subscriber
{
    public class OMSTransDataSubscriber : ISubscriber<inv_trans>
    {
        private IWmsWorkContext unity;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;

        public void ISubscriber(IWmsWorkContext _unity)
        {
            unity = _unity;
        }

        /// <summary>
        /// An object that is not an inv_trans becomes null here and so raises ArgumentNullException
        /// in the typed overload.
        /// </summary>
        public void Notify(object obj)
        {
            this.Notify(obj as inv_trans);
        }

        public void Notify(inv_trans data)
        {
            if (unity == null)
            {
                throw new ArgumentNullException(nameof(unity));
            }
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // When the call context holds no map, a new one is made; it is stored back at the end
            // so later calls in the same request find it.
            var OMSTransSubscriberMap = PerRequestData.GetCallContextValue("OMSTransDataSubscriberMap") as Dictionary<string, OMSTransDataBase>;
            if (OMSTransSubscriberMap == null)
            {
                OMSTransSubscriberMap = new Dictionary<string, OMSTransDataBase>();
            }
            OMSTransDataBase transdataBase = null;
            if (!OMSTransSubscriberMap.ContainsKey(data.TRANS_TYPE))
            {
                // Create may return null, and that null is cached too, so a TRANS_TYPE without a
                // handler class is looked up once per request and then skipped.
                transdataBase = Create(data.TRANS_TYPE);
                OMSTransSubscriberMap.Add(data.TRANS_TYPE, transdataBase);
            }
            else
            {
                transdataBase = OMSTransSubscriberMap[data.TRANS_TYPE];
            }

            if (transdataBase != null)
            {
                // Unity and the unit of work are set again on each call because a cached handler
                // outlives the call that created it.
                transdataBase.SetUnity(unity);
                transdataBase.SetNewUnitOfWork(unitOfWork);
                transdataBase.Insert(data);
            }
            PerRequestData.SetCallContextValue("OMSTransDataSubscriberMap", OMSTransSubscriberMap);
        }

        public void SetNewUnitOfWork(UnitOfWorkWrap<scmwmsContext> unitOfWork)
        {
            this.unitOfWork = unitOfWork;
        }

        public void NotifyArray(List<object> objs)
        {
            NotifyArray(objs.Cast<inv_trans>().ToList());
        }

        public void NotifyArray(List<inv_trans> objs)
        {
            if (objs == null || objs.Count == 0)
            {
                return;
            }
            // The whole list goes to the handler of the first record's TRANS_TYPE.
            OMSTransDataBase transdataBase = GetOMSTransDataBase(objs.First().TRANS_TYPE);
            if (transdataBase != null)
            {
                transdataBase.SetUnity(unity);
                transdataBase.SetNewUnitOfWork(unitOfWork);
                transdataBase.Insert(objs);
            }
        }

        private OMSTransDataBase GetOMSTransDataBase(string transType)
        {
            if (unity == null)
            {
                throw new ArgumentNullException(nameof(unity));
            }

            if (string.IsNullOrEmpty(transType))
            {
                throw new ArgumentNullException(nameof(transType));
            }

            var OMSTransSubscriberMap = PerRequestData.GetCallContextValue("OMSTransDataSubscriberMap") as Dictionary<string, OMSTransDataBase>;
            if (OMSTransSubscriberMap == null)
            {
                OMSTransSubscriberMap = new Dictionary<string, OMSTransDataBase>();
            }
            OMSTransDataBase transdataBase = null;
            if (!OMSTransSubscriberMap.ContainsKey(transType))
            {
                transdataBase = Create(transType);
                OMSTransSubscriberMap.Add(transType, transdataBase);
            }
            else
            {
                transdataBase = OMSTransSubscriberMap[transType];
            }

            PerRequestData.SetCallContextValue("OMSTransDataSubscriberMap", OMSTransSubscriberMap);
            return transdataBase;
        }

        private OMSTransDataBase Create(string type)
        {
            var baseType = typeof(OMSTransDataBase);
            // Looks for a class named OMSTransData plus the upper-cased TRANS_TYPE in
            // OMSTransDataBase's namespace, e.g. "ab" gives OMSTransDataAB. The lookup ignores
            // case and returns null instead of throwing when nothing is found. Without an assembly
            // name, Type.GetType searches only the calling assembly and the core library.
            var tp = Type.GetType(string.Format("{0}.OMSTransData{1}", baseType.Namespace, type.ToUpper()), false, true);
            if (tp != null)
            {
                // The handler class needs a constructor that takes the work context; an instance
                // not derived from OMSTransDataBase becomes null through as.
                return Activator.CreateInstance(tp, new object[] { unity }) as OMSTransDataBase;
            }
            return null;
        }
    }
}
