/*
 * Copies inventory transactions (inv_trans) into oms_trans_data rows. Each subclass names the
 * source types it handles, and Insert drops any record with another source type. The remaining
 * records are mapped through GenerateDate. They are then written either into a unit-of-work wrap
 * supplied by SetNewUnitOfWork, which leaves the write to whoever commits that wrap, or straight
 * into the context's unit of work with an immediate commit. SetUnity binds the context's unit of
 * work and owner cache.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.OMSTransData
{
    public abstract partial class OMSTransDataBase
    {
        private UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// Null unless SetNewUnitOfWork was called; when set, both Insert overloads hand their rows
        /// to it instead of committing themselves.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> _newUnitofWork;
        private CacheOwnerInfo _cacheOwnerInfo;
        /// <summary>
        /// 事务
        /// </summary>
        private IWmsWorkContext _unity;

        protected OMSTransDataBase(IWmsWorkContext unity)
        {
            SetUnity(unity);
        }

        /// <summary>
        /// Makes the processor work in the given context: its unit of work and owner cache.
        /// </summary>
        public void SetUnity(IWmsWorkContext unity)
        {
            // Rebinds the unit of work and the owner cache; a wrap set earlier by SetNewUnitOfWork
            // stays in place.
            _unity = unity;
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
        }

        /// <summary>
        /// 交易类型
        /// </summary>
        protected abstract string TransType { get; }

        /// <summary>
        /// 需要交易消息的源交易类型
        /// </summary>
        protected abstract string[] NeedTransSourceType { get; }

        public void Insert(inv_trans data)
        {
            if (data == null) return;
            if (!IsTransSourceType(data.SOURCE_TRANS_TYPE)) return;      //无需处理交易类型
            var newData = GenerateDate(data);
            if (_newUnitofWork != null)
            {
                _newUnitofWork.Insert(newData);
            }
            else
            {
                _unitofWork.DataContext.oms_trans_data.Add(newData);
                _unitofWork.Commit(true);
            }
        }

        /// <summary>
        /// Records with a source type that is not handled are skipped; the other records in the
        /// batch are inserted.
        /// </summary>
        public void Insert(List<inv_trans> datas)
        {
            if (datas == null || datas.Count == 0) return;
            var newDatas = new List<oms_trans_data>();
            foreach (var data in datas)
            {
                if (!IsTransSourceType(data.SOURCE_TRANS_TYPE)) continue;      //无需处理交易类型
                newDatas.Add(GenerateDate(data));
            }
            // A batch in which every record was filtered out still reaches the insert or the
            // add-and-commit, with an empty list.
            if (_newUnitofWork != null)
            {
                _newUnitofWork.Insert(newDatas);
            }
            else
            {
                _unitofWork.DataContext.oms_trans_data.AddRange(newDatas);
                _unitofWork.Commit(true);
            }
        }

        internal void SetNewUnitOfWork(UnitOfWorkWrap<scmwmsContext> unitOfWork)
        {
            _newUnitofWork = unitOfWork;
        }

        protected virtual oms_trans_data GenerateDate(inv_trans data)
        {
            // The SKU is looked up only for its name; when the cache returns none, SKU_NAME keeps
            // whatever the mapper copied.
            var sku = _cacheOwnerInfo.GetSku(data.SKU_OWNER_ID, data.SKU_ID, false);
            var newData = WmsAutoMapper.Mapper.Map<inv_trans, oms_trans_data>(data);
            // The OMS row carries the source lot, starts with READ_FLAG N and has no held
            // quantity.
            newData.LOT = data.FROM_LOT;
            newData.READ_FLAG = "N";
            newData.HOLD_QTY = 0;

            if (sku != null)
                newData.SKU_NAME = sku.SKU_NAME;
            return newData;
        }

        protected bool IsTransSourceType(string sourceTransType)
        {
            // Exact string match against the subclass list, which is built anew on each read.
            return NeedTransSourceType.Contains(sourceTransType);
        }
    }
}
