/*
 * Stores simulation results in the shared cache under keys built from the work context's
 * warehouse, the simulation id, an optional extra id, the function and the step. Every save first
 * writes an id marker, which IsExist checks. The value itself is then written with a one-hour
 * expiry. Subclasses fix FunctionName and choose the type each value is read back as, since every
 * Save method takes a plain object.
 */
using System;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Cache.Interface;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.DTO;
using Quantum.Framework;
using Quantum.Application.Runtime;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.Respository
{
    public abstract class SimulateFunctionResultRespositoryBase : ISimulateFunctionResultRespository
    {
        private ICache cache;

        private IWmsWorkContext unity;

        /// <summary>
        /// Set by subclasses through SetExtId. While it is null, string.Format leaves its key
        /// segment empty.
        /// </summary>
        private string extId;

        public SimulateFunctionResultRespositoryBase(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.cache = Quantum.FrameWorkCore.Cache.CacheManager.GetCache();
        }

        protected void SetExtId(string extId)
        {
            this.extId = extId;
        }
        public abstract FunctionName FunctionName { get; }

        public bool IsExist(string id)
        {
            // The marker's stored value is its own key, so any stored marker reads as non-empty.
            return !string.IsNullOrEmpty(cache.Get<string>(this.GetIdKey(id)));
        }

        public void SaveResult(string id, SimulateResultDTO result)
        {
            this.SaveId(id);
            cache.Set<SimulateResultDTO>(this.GetResultKey(id), result, GetExpiryDate());
        }

        public void SaveStatisticalResult(string id, object statisticalResult)
        {
            this.SaveId(id);
            cache.Set<object>(this.GetStatisticalResultKey(id), statisticalResult, GetExpiryDate());
        }

        public void SaveStepOutput(string id, string stepName, object output)
        {
            this.SaveId(id);
            cache.Set<object>(this.GetStepOutputResultKey(id, stepName), output, GetExpiryDate());
        }

        public void SaveStepPartError(string id, string stepName, object partError)
        {
            this.SaveId(id);
            cache.Set<object>(this.GetStepPartErrorResultKey(id, stepName), partError, GetExpiryDate());
        }

        public abstract object GetStatisticalResult(string id);

        public abstract object GetStepOutput(string id, string stepName);

        public abstract object GetStepPartErrors(string id, string stepName);

        private void SaveId(string id)
        {
            // The marker is written only once, so it keeps the expiry of the first save. It can
            // lapse while results saved later are still cached, and IsExist then returns false.
            if (this.IsExist(id)) return;
            string key = this.GetIdKey(id);
            cache.Set<string>(key, key, GetExpiryDate());
        }

        private DateTime GetExpiryDate()
        {
            // Local time plus one hour, counted from each save. Saving the same key again pushes
            // its expiry out.
            return DateTime.Now.AddHours(1);
        }

        private string GetKey(string key)
        {
            // Every key is prefixed with the warehouse value of the current work context, so
            // entries of warehouses with different values stay apart.
            return string.Format("{0}.{1}", CommonMethod.GetWhGidNew(unity), key);
        }

        private string GetIdKey(string id)
        {
            // Unlike the other keys, the marker ignores extId and the function. One marker
            // therefore covers every function and wave saved under the same id.
            return this.GetKey("Simulate|" + id);
        }

        protected string GetResultKey(string id)
        {
            return this.GetKey(string.Format("Simulate|{0}|{1}|{2}", id, this.extId, this.FunctionName.Ordinal()));
        }

        protected string GetStatisticalResultKey(string id)
        {
            return this.GetKey(string.Format("Simulate|Statistical|{0}|{1}|{2}", id, this.extId, this.FunctionName.Ordinal()));
        }

        protected string GetStepOutputResultKey(string id, string stepName)
        {
            // Example: id abc, extra id W1 and step Allocate give
            // <warehouse>.Simulate|abc|W1|<function ordinal>|Allocate|Output.
            return this.GetKey(string.Format("Simulate|{0}|{1}|{2}|{3}|Output", id, this.extId, this.FunctionName.Ordinal(), stepName));
        }

        protected string GetStepPartErrorResultKey(string id, string stepName)
        {
            return this.GetKey(string.Format("Simulate|{0}|{1}|{2}|{3}|PartError", id, this.extId, this.FunctionName.Ordinal(), stepName));
        }

        public virtual SimulateResultDTO GetResult(string id)
        {
            return cache.Get<SimulateResultDTO>(this.GetResultKey(id));
        }

        protected T Get<T>(string key)
        {
            return cache.Get<T>(key);
        }
    }
}
