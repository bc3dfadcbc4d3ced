/*
 * Caches inventory serial rows keyed by SERIAL_NO, so repeated checks over batches of scanned
 * serials query the database only for numbers not yet loaded. Register and GetSerials grow one
 * dictionary that nothing here clears, and the IsRegistered checks read it without querying. Init
 * separately tracks a single current serial number.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.Configration;
using SCM.WMS7.Common.Cache;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    public class CacheInvSerialData
    {
        private readonly IWmsWorkContext _unity;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public CacheInvSerialData(IWmsWorkContext unity)
        {
            this._unity = unity;
            this._repo = unity.Resolve<CrudRepositoryBase>();
        }
        protected CrudRepositoryBase _repo;
        private inv_serial _invSerial;
        private string serialNo;
        private Dictionary<string, inv_serial> _invSerials;
       
        

        public bool IsRegistered
        {
            get
            {
                return !string.IsNullOrEmpty(serialNo);
            }
        }

       
        #region 批次 多条数据获取

        /// <summary>
        /// 批量获取SERIAL_NO，主要用于对入库前数据的检查
        /// </summary>
        /// <param name="serialNos">指定条码</param>
        public void Register(IEnumerable<string> serialNos)
        {
            // The first batch builds the dictionary directly; ToDictionary needs the SERIAL_NO
            // values in the result to be unique.
            if (_invSerials == null)
            {
                _invSerials = _repo.GetByQuery<inv_serial>(n => serialNos.Contains(n.SERIAL_NO)).ToDictionary(n => n.SERIAL_NO, n => n);
                return;
            }
            
            // Later batches query only numbers not yet stored. Numbers absent from the database
            // are never stored, so they are queried again on every call.
            var newSerialNos = serialNos.Where(n=>!_invSerials.ContainsKey(n)).ToList();
            if(newSerialNos.Count>0)
            {
                var data = _repo.GetByQuery<inv_serial>(n => newSerialNos.Contains(n.SERIAL_NO));
                foreach(var d in data)
                {
                    _invSerials.Add(d.SERIAL_NO, d);
                }
            }
        }
       
        #endregion

        public void Init(string newSerialNo)
        {
            // Switching to another number clears the single cached row; passing the same number
            // keeps it.
            if (string.IsNullOrEmpty(serialNo) || serialNo != newSerialNo)
            {
                serialNo = newSerialNo;
                _invSerial = null;
            }
        }

        /// <summary>
        /// 批量获取INV_SERIAL数据（适用场景：扫描pallet下所有条码）
        /// 根据指定serialNos查询，其中已缓存的数据，将作为查询结果返回
        /// </summary>
        /// <param name="serialNos"></param>
        /// <returns></returns>
        public List<inv_serial> GetSerials(List<string> serialNos)
        {
            Register(serialNos);

            // Keeps input order and drops serials not found: input A, B, A with only A stored
            // gives A, A.
            return serialNos.Where(w=>_invSerials.ContainsKey(w)).Select(n => _invSerials[n]).ToList();
        }

        public bool IsRegisteredSerial(string serialNo)
        {
            return _invSerials != null && _invSerials.ContainsKey(serialNo);
        }

        public bool IsRegisteredSerials(IEnumerable<string> serialNos)
        {
            if (_invSerials == null)
            {
                return false;
            }
            // True only when every given number is stored; an empty input gives true once any
            // batch has been loaded, but false before the first load.
            return !serialNos.Any(n => !_invSerials.ContainsKey(n));
        }

    }
}
