/*
 * Part of a service class that records LPNs against a receipt in the receipt_udf table and reads
 * them back, and also hands shipping-order checks on to OutBoundCore. GetReceiptVasResisterLpn
 * returns the LPNs already stored for a receipt. SetAssignVasResisterLpn first confirms the
 * receipt exists, then batch-inserts only the input LPNs not yet stored and returns just those.
 * Each method opens and disposes its own Dapper connection in the requested select mode, so no
 * state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Service.OutBoundCore;
using System.Threading.Tasks;
using AutoMapper;
using Autofac.Core;
using Newtonsoft.Json;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.Contract.IRepository;
using SCM.Common.Configrations;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.MIVETRO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.CustomException;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WmsCommon.CustomException;
using Quantum.FrameWorkCore.EFExd.Dapper.Extensions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// WMS7增加拣货逻辑
    /// </summary>
    public partial class MIVETROService : BaseService, IMLILYService
    {
        #region 接口写入和查询

        /// <summary>
        /// 入库单UDF1获取已寄存的LPN列表
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public async Task<MIVETROReceiptListLpnEditDTO> GetReceiptVasResisterLpn(
            MIVETROReceiptDetailLpnEditDTO model,
            DBSqlConnectionFactoryEx.SelectModes mode = DBSqlConnectionFactoryEx.SelectModes.SlaveOne)
        {
            var rs = new MIVETROReceiptListLpnEditDTO();

            using (var connection = this.NewDapperSqlConnectionEx(mode))
            {
                // Looks up receipt_udf rows by the caller's EXTERNAL_RECEIPT_ID; when none exist,
                // LPN_LIST is left as the new DTO's default rather than being set.
                var modru = await connection.FindListAsyncEx<receipt_udf>(x => x.RECEIPT_ID == model.EXTERNAL_RECEIPT_ID);
                var modrp = await connection.FindListAsyncEx<receipt_process>(x => x.RECEIPT_ID == model.EXTERNAL_RECEIPT_ID);
                if (modru != null && modru.Count > 0)
                    rs.LPN_LIST = modru.Select(x => x.LPN_ID).ToList();
            }

            return rs;
        }

        /// <summary>
        /// 入库单UDF1写入待寄存的LPN列表
        /// </summary>
        /// <param name="model"></param>
        /// <param name="mode"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public async Task<MIVETROReceiptListLpnEditDTO> SetAssignVasResisterLpn(
            MIVETROReceiptListLpnEditDTO model,
            DBSqlConnectionFactoryEx.SelectModes mode = DBSqlConnectionFactoryEx.SelectModes.SlaveOne)
        {
            var rs = new MIVETROReceiptListLpnEditDTO();
            #region 入参组建
            // Joins the input LPNs with full-width commas for the log line; for ["A","B"] the loop
            // gives "A，B，" and the trim below leaves "A，B".
            var listlog = "";
            foreach (var l in model.LPN_LIST)
            {
                listlog += l;
                listlog += "，";
            }
            // The length guard skips the trim for an empty input list, which leaves listlog empty;
            // one LPN "A" gives "A，", trimmed to "A".
            if (listlog.Length > 1)
                listlog = listlog.Remove(listlog.Length - 1, 1);
            this.Logger.LogInformation($"【接口】SetAssignVasResisterLpn 寄存入参：{model.EXTERNAL_RECEIPT_ID}@{listlog}");
            #endregion

            using (var connection = this.NewDapperSqlConnectionEx(mode))
            {
                #region 写入之前先检查入库单
                // Reads only the RECEIPT_ID column to prove the receipt exists; a missing receipt
                // throws before anything is written.
                var rp = await connection.FindSelectedColumnsAsyncEx<receipt, string>(
                    x => x.RECEIPT_ID == model.EXTERNAL_RECEIPT_ID,
                    x => x.RECEIPT_ID);

                if (rp is null || rp.Count < 1)
                {
                    throw new Exception("当前入库单无数据！");
                }
                #endregion

                #region 检查当前已存在的条码
                // Only LPN_ID is selected, because the loop below only compares LPN strings.
                var mod = await connection.FindSelectedColumnsAsyncEx<receipt_udf, string>
                    (x => x.RECEIPT_ID == model.EXTERNAL_RECEIPT_ID,
                    x => x.LPN_ID);
                var smod = new List<string>();
                if (mod != null && mod.Count > 0)
                    smod = mod.Select(x => x.LPN_ID).ToList();
                #endregion

                #region 已经寄存过的就不需要二次写入了
                var modw = new List<receipt_udf>();
                foreach (var l in model.LPN_LIST)
                {
                    // Only LPNs already recorded in receipt_udf for this receipt are
                    // skipped; an LPN repeated in the input and not yet recorded is queued once
                    // per occurrence, since modw itself is not checked.
                    if (smod.Contains(l))
                        continue;

                    var newrp = new receipt_udf()
                    {
                        RECEIPT_ID = model.EXTERNAL_RECEIPT_ID,
                        LPN_ID = l,
                    };
                    modw.Add(newrp);
                }
                // 入库单的写入需要进入低代码审计日志表，所以这里还是用低代码的逻辑去写入
                await connection.BatchInsertAsyncEx(modw);
                #endregion

                #region 这里仅提示出哪里写入成功了，哪里由于已经寄存过所以无须二次写入
                // Builds the result log: newly written LPNs first, then the receipt's existing
                // LPNs, each followed by a full-width comma, with the final comma trimmed
                // afterwards.
                var textLog = "";
                if (modw.Count > 0)
                    textLog += "以下LPN成功写入入库单UDF1";
                foreach (var l in modw)
                {
                    textLog += l.LPN_ID;
                    textLog += "，";
                }
                // smod holds every LPN already stored for the receipt, not only those in this
                // request, so all of them appear in this part of the log.
                if (smod.Count > 0)
                    textLog += "，这里要减去的LPN由于前面已寄存过所以未写入";
                foreach (var l in smod)
                {
                    textLog += l.ToString();
                    textLog += "，";
                }

                if (textLog.Length > 1)
                    textLog = textLog.Remove(textLog.Length - 1, 1);
                // Both lists are empty only when the input list is empty and the receipt had no
                // stored LPNs; this check runs after the batch insert, which then had no rows to
                // write.
                if (modw.Count == 0 && smod.Count == 0)
                    throw new Exception("数据未写入！");

                this.Logger.LogInformation("【接口】SetAssignVasResisterLpn 写入LPN：" + textLog);
                rs.EXTERNAL_RECEIPT_ID = model.EXTERNAL_RECEIPT_ID;
                // The returned list holds only the LPNs queued in this call; skipped ones are left
                // out, so a request whose LPNs were all stored already returns an empty list.
                rs.LPN_LIST = modw.Select(x => x.LPN_ID).ToList();
                return rs;
                #endregion
            }

        }

        #endregion

        #region 闭环重构(只作一个静态包装)
        /// <summary>
        /// 出库单比对
        /// </summary>
        /// <param name="mod"></param>
        /// <param name="mode"></param>
        /// <returns></returns>
        public async Task<ShippingOrderEditDTO> GetCheckShippingSkuAllocs(
            ShippingOrderEditDTO mod,
            DBSqlConnectionFactoryEx.SelectModes mode = DBSqlConnectionFactoryEx.SelectModes.SlaveOne)
        {
            // Thin wrapper: a new OutBoundCore is built for each call from this service, and both
            // the DTO and the select mode pass straight through.
            return await new OutBoundCore.OutBoundCore(this).GetCheckShippingSkuAllocs(mod, mode);
        }
        #endregion
    }
}
