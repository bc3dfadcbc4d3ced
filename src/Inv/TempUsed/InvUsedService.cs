/*
 * Keeps a tally of inventory quantity used for the time being, keyed by each row's unique key over
 * the inventory key fields, and applies it to rows' AVAILABLE_QTY. Record adds to the tally,
 * Reduce takes the tally off a row without going below zero, and Reset starts a new empty tally.
 * UsingReduce works apart from the tally and subtracts the quantities of given used rows directly
 * from the matching inventory rows.
 */
using Quantum.Applications.Process.GenerateData;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.SingleInOut.TransferInfoBase;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Inv.TempUsed
{
    /// <summary>
    /// 目前加入此中间服务，主要是为了记录下临时使用的库存数量
    /// 当后续是锁定库存时，执行实际库存更新，才是真正的确认使用
    /// 此类服务不是线程安全
    /// </summary>
    public class InvUsedService: IInvUsedService
    {
        private IDataProcess<IInvUsedService> resetAdditionProcess;
        //key是inv的唯一键
        private Dictionary<string, decimal> usedQty;
        public Dictionary<string,decimal> UsedQty => this.usedQty;
        /// <param name="resetAdditionProcess">用于在重置时，执行的特殊处理</param>
        public void SetResetAdditionProcess(IDataProcess<IInvUsedService> resetAdditionProcess)
        {
            this.resetAdditionProcess = resetAdditionProcess;
        }
        /// <summary>
        /// No reset process is set during construction, so only the empty tally is created.
        /// </summary>
        public InvUsedService()
        {
            this.Reset();
        }
        /// <summary>
        /// 重置所有临时使用的库存数量
        /// </summary>
        public void Reset()
        {
            this.usedQty = new Dictionary<string, decimal>();
            // The extra process runs after the new dictionary is in place, so it sees an empty
            // tally.
            this.resetAdditionProcess?.Process(this);
        }
        /// <summary>
        /// 扣减批量库存
        /// </summary>
        /// <param name="qtyField">扣减的字段名，若为null，则扣减可用数量。若不为null，则该字段类型必须是数字型</param>
        public void UsingReduce(List<vinventory> invs,List<vinventory> used,string qtyField = null)
        {
            // Two inventory rows with the same key make ToDictionary throw ArgumentException.
            var invDic = invs.ToDictionary(n => n.GenerateUniqueKey(ModelMutilKeyFields.InvKeyFields), n => n);
            var propertyField = null as PropertyInfo;
            if (!string.IsNullOrEmpty(qtyField))
            {
                propertyField = typeof(vinventory).GetProperty(qtyField);
                if (propertyField == null)
                {
                    throw new ArgumentException($"vinventory不包含字段{qtyField}");
                }
                if (!propertyField.PropertyType.IsDecimal())
                {
                    throw new ArgumentException($"vinventory字段{qtyField}不是Decimal类型");
                }
            }
            //扣减指定的库存
            foreach (var tran in used)
            {
                var key = tran.GenerateUniqueKey(ModelMutilKeyFields.InvKeyFields);
                if (!invDic.ContainsKey(key))
                {
                    LogEx.LogInfo($"找不到可扣减库存:{key}");
                    continue;
                }
                var inv = invDic[key];
                var availableQty = inv.AVAILABLE_QTY;
                // The amount comes from qtyField when one is given, otherwise from the used row's
                // AVAILABLE_QTY.
                var tranQty = propertyField != null ? Convert.ToDecimal(propertyField.GetValue(tran)) : (decimal)tran.AVAILABLE_QTY;
                // A null AVAILABLE_QTY stays null; for example, 10 available with 4 used leaves 6.
                inv.AVAILABLE_QTY = availableQty == null ? default : (availableQty - tranQty) ;
            }
        }
        public void Record(vinventory inv,decimal qty)
        {
            this.Record(GetUniqueKey(inv), qty);
        }
        public void Record(string invKey,decimal qty)
        {
            if(!this.usedQty.ContainsKey(invKey))
            {
                this.usedQty.Add(invKey, 0);
            }
            // Records for one key add up: 3 and then 2 give 5.
            this.usedQty[invKey] += qty;
        }
        /// <summary>
        /// 扣减已经使用的库存
        /// </summary>
        public void Reduce(vinventory inv)
        {
            var invUniqueKey = GetUniqueKey(inv);
            if (!this.usedQty.ContainsKey(invUniqueKey))
            {
                return;
            }
            var availableQty = this.usedQty[invUniqueKey];
            //保留原始副本，确保不超卖
            var abatementQty = Math.Min(availableQty,inv.AVAILABLE_QTY.Value);
            inv.AVAILABLE_QTY -= abatementQty;
        }
        public string GetUniqueKey(vinventory inv)
        {
            // A null row gets string.Empty as its key.
            return inv == null ? string.Empty : inv.GenerateUniqueKey(ModelMutilKeyFields.InvKeyFields);
        }
    }
}
