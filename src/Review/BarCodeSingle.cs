/*
 * Keeps process-wide, in-memory lookups for the outbound review workflow: scan records, shipping
 * orders, their detail lines, owners, wave details and pick details, each in its own dictionary on
 * one lazily created instance. Every method first prefixes the caller's key with the warehouse GID
 * from the current session, or with nothing when no warehouse is in session, so the same order ID
 * in two warehouses maps to two separate entries. All dictionary reads and writes go through one
 * shared lock. Entries stay for the life of the process unless a Remove method deletes them or a
 * replacing add overwrites them. The wave and sowing-wave methods share a single dictionary.
 */
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.UserSession;
using SCM.Contract.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Review
{
    /// <summary>
    /// 单例模式实现的分享类，实际是应该自行实现分享缓存，这里为了方便就用单例实现了
    /// </summary>
    public class BarCodeSingle
    {
        /// <summary>
        /// Guards the creation of the single instance and every access to the dictionaries
        /// below, so concurrent adds and reads from different requests are serialized.
        /// </summary>
        static readonly object LockObj = new object();

        /// <summary>
        /// Created on the first call to GetInstance and never replaced afterwards, so every caller
        /// in the process shares the same dictionaries.
        /// </summary>
        private static BarCodeSingle barCodeInstance;

        /// <summary>
        /// 记录除过了复核区的单据ID的扫描记录
        /// </summary>
        Dictionary<string, List<string>> barCodeDic = new Dictionary<string, List<string>>();
        /// <summary>
        /// 所有的出库单中的明细记录
        /// </summary>
        Dictionary<string, List<shipping_order_detail>> orderDetailDic = new Dictionary<string, List<shipping_order_detail>>();

        /// <summary>
        /// 记录的所有的出库单
        /// </summary>
        Dictionary<string, ShippingOrderEditDTO> orderDic = new Dictionary<string, ShippingOrderEditDTO>();

        /// <summary>
        /// 所有的订单的货主记录
        /// </summary>
        Dictionary<string, owner> ownerDic = new Dictionary<string, owner>();

        /// <summary>
        /// 记录波次详情
        /// </summary>
        Dictionary<string, List<WaveDetailQueryDTO>> dicWaveDetail = new Dictionary<string, List<WaveDetailQueryDTO>>();

        /// <summary>
        /// 记录拣货详情
        /// </summary>
        Dictionary<string, List<shipping_pick_detail>> dicPickDetail = new Dictionary<string, List<shipping_pick_detail>>();

        /// <summary>
        /// Private so that GetInstance is the only way to obtain an instance.
        /// </summary>
        private BarCodeSingle()
        {
        }

        /// <summary>
        /// 单例实现获取分享缓存
        /// </summary>
        /// <returns></returns>
        public static BarCodeSingle GetInstance()
        {
            // This check runs without the lock, so every call after the first returns without
            // waiting on LockObj.
            if (barCodeInstance == null)
            {
                lock (LockObj)
                {
                    // Checked again under the lock because another thread may have created the
                    // instance between the outer check and acquiring the lock. Without this check,
                    // two threads that both saw null would each create an instance.
                    if (barCodeInstance == null)
                    {
                        barCodeInstance = new BarCodeSingle();
                    }
                }
            }

            return barCodeInstance;
        }

        #region  记录除过了复核区的单据ID的扫描记录
        /// <summary>
        /// 添加单据扫描内存
        /// </summary>
        /// <param name="key">订单ID</param>
        /// <param name="value">扫描记录</param>
        public void AddBarCodeDic(string key, List<string> value)
        {
            var user = UserContext.GetLoginUser();
            var cache = CacheManager.GetCache();

            var wh = CommonHelper.GetWarehouseFromSession();

            // Example: with session warehouse GID "W01" and key "SO123", the stored key is
            // "W01SO123". Without a session warehouse it is just "SO123", shared by every caller
            // that also has no session warehouse.
            key = ((wh != null) ? wh.WH_GID : string.Empty) + key;

            // The lock covers the whole if/else that follows, so the existence check and the add
            // or replace happen as one step. An existing entry is replaced, so the latest scan
            // list for an order wins.
            lock (LockObj)
            if (!barCodeDic.ContainsKey(key))
            {
                barCodeDic.Add(key, value);
            }
            else
            {
                barCodeDic.Remove(key);
                barCodeDic.Add(key, value);
            }
        }

        /// <summary>
        /// 获取当前订单的扫描记录
        /// </summary>
        /// <param name="key">订单ID</param>
        /// <returns></returns>
        public List<string> GetBarCodeList(string key)
        {
            var user = UserContext.GetLoginUser();
            var cache = CacheManager.GetCache();

            var wh = CommonHelper.GetWarehouseFromSession();

            key = ((wh != null) ? wh.WH_GID : string.Empty) + key;

            // Stays null when nothing is stored for the key, so callers get null rather than an
            // empty list.
            List<string> value = null;
            lock (LockObj)
            if (barCodeDic.ContainsKey(key))
            {
                barCodeDic.TryGetValue(key, out value);
            }

            // The stored list itself is returned, so a caller that changes it changes what later
            // GetBarCodeList calls see. No method in this class removes scan entries; only a later
            // AddBarCodeDic with the same key replaces them.
            return value;
        }

        #endregion

        #region 订单的详细信息
        /// <summary>
        /// 添加订单信息
        /// </summary>
        /// <param name="key">订单ID</param>
        /// <param name="value">订单信息</param>
        public void AddOrderDic(string key, ShippingOrderEditDTO value)
        {
            var cache = CacheManager.GetCache();
            var wh = CommonHelper.GetWarehouseFromSession();
            key = ((wh != null) ? wh.WH_GID : string.Empty) + key;
            // Unlike most adds here, this keeps the first order stored for a key and silently
            // ignores later values. RemoveOrder must run before a changed order can be stored
            // under the same key.
            lock (LockObj)
            if (!orderDic.ContainsKey(key))
            {
                orderDic.Add(key, value);
            }
        }

        /// <summary>
        /// The optional warehouse lets callers supply the prefix directly. When wh is given, its
        /// WH_GID replaces the session warehouse's GID.
        /// </summary>
        public void RemoveOrder(string key, WHConfigQueryDTO wh = null)
        {
            if (wh == null)
            {
                var cache = CacheManager.GetCache();
                var wh1 = CommonHelper.GetWarehouseFromSession();
                key = ((wh1 != null) ? wh1.WH_GID : string.Empty) + key;
            }
            else
            {
                // The prefix must match the one used when the order was added, or the lookup below
                // finds nothing and no entry is removed.
                key = wh.WH_GID + key;

            }

            lock (LockObj)
            if (orderDic.ContainsKey(key))
            {
                orderDic.Remove(key);
            }
        }

        /// <summary>
        /// 获取订单信息
        /// </summary>
        /// <param name="key">订单ID</param>
        /// <returns></returns>
        public ShippingOrderEditDTO GetOrder(string key)
        {
            var cache = CacheManager.GetCache();
            var wh = CommonHelper.GetWarehouseFromSession();
            key = ((wh != null) ? wh.WH_GID : string.Empty) + key;
            // Returns null when no order is stored for the key.
            ShippingOrderEditDTO value = null;
            lock (LockObj)
            if (orderDic.ContainsKey(key))
            {
                orderDic.TryGetValue(key, out value);
            }

            return value;
        }

        #endregion

        #region 记录订单的明细表

        /// <summary>
        /// 添加订单的明细表数据
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void AddOrderDetailDic(string key, List<shipping_order_detail> value)
        {
            var cache = CacheManager.GetCache();
            var wh = CommonHelper.GetWarehouseFromSession();
            key = ((wh != null) ? wh.WH_GID : string.Empty) + key;
            // An existing entry for the key is replaced, so the latest detail list wins.
            lock (LockObj)
            if (!orderDetailDic.ContainsKey(key))
            {
                orderDetailDic.Add(key, value);
            }
            else
            {
                orderDetailDic.Remove(key);
                orderDetailDic.Add(key, value);
            }
        }

        /// <summary>
        /// 删除订单的详细信息
        /// </summary>
        /// <param name="key">订单Id</param>
        public void RemoveOrderDetailDic(string key)
        {
            var cache = CacheManager.GetCache();
            var wh = CommonHelper.GetWarehouseFromSession();
            key = ((wh != null) ? wh.WH_GID : string.Empty) + key;
            // Removing a key that is not present does nothing.
            lock (LockObj)
            if (orderDetailDic.ContainsKey(key))
            {
                orderDetailDic.Remove(key);
            }
        }

        /// <summary>
        /// 根据订单ID, 获取订单下的详细信息
        /// </summary>
        /// <param name="key">订单ID</param>
        /// <returns></returns>
        public List<shipping_order_detail> GetOrderDetailList(string key)
        {
            var cache = CacheManager.GetCache();
            var wh = CommonHelper.GetWarehouseFromSession();
            key = ((wh != null) ? wh.WH_GID : string.Empty) + key;
            // Returns null when no detail list is stored for the key.
            List<shipping_order_detail> value = null;
            lock (LockObj)
            if (orderDetailDic.ContainsKey(key))
            {
                orderDetailDic.TryGetValue(key, out value);
            }

            return value;
        }
        #endregion

        #region 记录订单的货主信息
        /// <summary>
        /// 添加货主信息
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void AddOwnerDic(string key, owner value)
        {
            var user = UserContext.GetLoginUser();
            var cache = CacheManager.GetCache();
            var wh = CommonHelper.GetWarehouseFromSession();
            key = ((wh != null) ? wh.WH_GID : string.Empty) + key;

            // An existing owner for the key is replaced by the new one.
            lock (LockObj)
            if (!ownerDic.ContainsKey(key))
            {
                ownerDic.Add(key, value);
            }
            else
            {
                ownerDic.Remove(key);
                ownerDic.Add(key, value);
            }
        }

        /// <summary>
        /// 移除货主信息
        /// </summary>
        /// <param name="key"></param>
        public void RemoveOwner(string key)
        {
            var user = UserContext.GetLoginUser();
            var cache = CacheManager.GetCache();
            var wh = CommonHelper.GetWarehouseFromSession();

            key = ((wh != null) ? wh.WH_GID : string.Empty) + key;

            lock (LockObj)
            if (ownerDic.ContainsKey(key))
            {
                ownerDic.Remove(key);
            }
        }

        /// <summary>
        /// 获取货主信息
        /// </summary>
        /// <param name="key"></param>
        public owner GetOwner(string key)
        {
            var user = UserContext.GetLoginUser();
            var cache = CacheManager.GetCache();
            var wh = CommonHelper.GetWarehouseFromSession();

            key = ((wh != null) ? wh.WH_GID : string.Empty) + key;

            // Returns null when no owner is stored for the key.
            owner owner = null;

            lock (LockObj)
            if (ownerDic.ContainsKey(key))
            {
                ownerDic.TryGetValue(key, out owner);
            }

            return owner;
        }
        #endregion

        #region 波次单
        /// <summary>
        /// 添加波次订单信息
        /// </summary>
        /// <param name="key"></param>
        /// <param name="waveList"></param>
        public void AddWaveOrderDic(string key, List<WaveDetailQueryDTO> waveList)
        {
            var cache = CacheManager.GetCache();
            var wh = CommonHelper.GetWarehouseFromSession();
            key = ((wh != null) ? wh.WH_GID : string.Empty) + key;
            // This keeps the first list stored for a key. AddSowingWaveOrderDic writes to the same
            // dictionary but replaces existing entries, so a sowing add under the same key
            // overwrites what this method stored.
            lock (LockObj)
            if (!dicWaveDetail.ContainsKey(key))
            {
                dicWaveDetail.Add(key, waveList);
            }
        }

        /// <summary>
        /// 获取波次订单详情
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public List<WaveDetailQueryDTO> GetWaveOrder(string key)
        {
            var cache = CacheManager.GetCache();
            var wh = CommonHelper.GetWarehouseFromSession();
            key = ((wh != null) ? wh.WH_GID : string.Empty) + key;
            // Returns null when no wave list is stored for the key.
            List<WaveDetailQueryDTO> waveList = null;
            lock (LockObj)
            if (dicWaveDetail.ContainsKey(key))
            {
                dicWaveDetail.TryGetValue(key, out waveList);
            }

            return waveList;
        }

        /// <summary>
        /// 添加拣货详情信息
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void AddPickDetailDic(string key, List<shipping_pick_detail> value)
        {
            var cache = CacheManager.GetCache();
            var wh = CommonHelper.GetWarehouseFromSession();
            key = ((wh != null) ? wh.WH_GID : string.Empty) + key;
            // An existing pick list for the key is replaced, so the latest one wins.
            lock (LockObj)
            if (!dicPickDetail.ContainsKey(key))
            {
                dicPickDetail.Add(key, value);
            }
            else
            {
                dicPickDetail.Remove(key);
                dicPickDetail.Add(key, value);
            }
        }

        /// <summary>
        /// 获取拣货详情信息
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public List<shipping_pick_detail> GetPickDetailList(string key)
        {
            var cache = CacheManager.GetCache();
            var wh = CommonHelper.GetWarehouseFromSession();
            key = ((wh != null) ? wh.WH_GID : string.Empty) + key;
            // Returns null when no pick list is stored for the key.
            List<shipping_pick_detail> pickDetailList = null;
            lock (LockObj)
            if (dicPickDetail.ContainsKey(key))
            {
                dicPickDetail.TryGetValue(key, out pickDetailList);
            }

            return pickDetailList;
        }
        #endregion

        #region 播种波次单

        /// <summary>
        /// 添加波次订单信息
        /// </summary>
        /// <param name="key"></param>
        /// <param name="waveList"></param>
        public void AddSowingWaveOrderDic(string key, List<WaveDetailQueryDTO> waveList)
        {
            var cache = CacheManager.GetCache();
            var wh = CommonHelper.GetWarehouseFromSession();
            key = ((wh != null) ? wh.WH_GID : string.Empty) + key;
            // This uses the same dictionary as AddWaveOrderDic but replaces an existing entry.
            // Wave and sowing-wave lists must use different keys to be kept apart.
            lock (LockObj)
            if (!dicWaveDetail.ContainsKey(key))
            {
                dicWaveDetail.Add(key, waveList);
            }
            else
            {
                dicWaveDetail.Remove(key);
                dicWaveDetail.Add(key, waveList);
            }
        }

        /// <summary>
        /// 获取播种波次订单详情
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public List<WaveDetailQueryDTO> GetSowingWaveOrder(string key)
        {
            var cache = CacheManager.GetCache();
            var wh = CommonHelper.GetWarehouseFromSession();
            key = ((wh != null) ? wh.WH_GID : string.Empty) + key;
            // This reads the same store as GetWaveOrder, so either getter returns a list added by
            // either add method.
            List<WaveDetailQueryDTO> waveList = null;
            lock (LockObj)
            if (dicWaveDetail.ContainsKey(key))
            {
                dicWaveDetail.TryGetValue(key, out waveList);
            }

            return waveList;
        }
        #endregion
    }
}
