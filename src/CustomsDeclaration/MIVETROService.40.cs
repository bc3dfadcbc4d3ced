/*
 * Marks shipping orders as released by setting a user-defined flag on their shipping_udf rows
 * inside one database transaction. It also holds private helpers for filling detail DTOs, running
 * raw SQL and recomputing a stockup line's status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.IService;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Model.Models;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common;
using AutoMapper;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.AdjustList;
using SCM.WMS7.DTO.Common;
using Quantum.FrameWorkCore;
using DTO = Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.ClientInterface;
using Quantum.Framework.WebApp;
using SCM.WMS7.Service.SystemSetting.VasSetting;
using SCM.WMS7.Service.InboundManagement;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// MLILY相关的业务实现
    /// </summary>
    public partial class MIVETROService : BaseService, IMLILYService
    {
        /// <summary>
        /// 更新货物放行
        /// </summary>
        /// <param name="Id"></param>
        public void UpdateShippingAllocateFlg(List<string> Id)
        {
            // The explicit transaction wraps the unit-of-work commit, so the flags on all matched
            // rows are kept or discarded together.
            var transaction = ((DbContext)_unitofWork.DataContext).Database.BeginTransaction();
            try
            {
                // Id.Contains filters rows to the given order IDs; an empty list matches nothing
                // and the commit then saves no changes.
                _repo.GetByQuery<shipping_udf>(s=>Id.Contains(s.SHIPPING_ORDER_ID), true, false).ForEach(data=> {
                    // Each matched row gets SO_UDF10 set to "Y", whatever it held before.
                    data.SO_UDF10 = "Y";
                    _repo.Update(data);
                });
                // The unit of work saves the pending updates before the outer database transaction
                // is committed.
                _unitofWork.Commit(true);
                transaction.Commit();
            }
            catch (Exception Ex)
            {
                try
                {
                    // A failed rollback is only logged, so the exception from the update or commit
                    // is the one rethrown.
                    transaction.Rollback();
                }
                catch (Exception RollbackEx)
                {
                    LogEx.LogDebug(RollbackEx.Message);
                }
                throw Ex;
            }
            finally
            {
                transaction.Dispose();
            }
        }

        #region  私有函数

        /// <summary>
        /// 明细对象自动填充基本信息
        /// </summary>
        /// <param name="model"></param>
        private void FillDetailBaseInfo(ShippingOrderDetailEditDTO model)
        {
            CommonMethod.AutoFillModelData(model, _unity, true,true);
        }

        /// <summary>
        /// 执行一个sql指令
        /// </summary>
        /// <param name="sql"></param>
        private void ExecuteSql(string sql)
        {
            _repo.ExecuteSqlCommand(sql);
        }

        /// <summary>
        /// 更新状态
        /// </summary>
        /// <param name="stockup"></param>
        private void UpdateStockupStatus(shipping_stockup_detail stockup)
        {
            // Example: stocked 10, picked 10 gives 0, so Stockup; picked 4 leaves 6, so
            // PartStockup; picking more than stocked also counts as Stockup.
            stockup.STOCKUP_STATUS_SC = (stockup.STOCKUP_QTY - stockup.PICKED_QTY) <= 0 ? OrderStockupStatus.Stockup : OrderStockupStatus.PartStockup;
            stockup.UPDATED_DATE = DateTime.Now;
            stockup.UPDATED_BY = LoginUser.UserID;
            _repo.Update<shipping_stockup_detail>(stockup);
        }
        
        #endregion
    }
}
