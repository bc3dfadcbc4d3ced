/*
 * Builds wave preview rows and runs wave creation for outbound shipping orders. The two preview
 * builders copy v_shipping_list rows into WavePreViewDTO objects and attach the LINE_COUNT from
 * the matching WaveRenturn entry. They differ in which list drives the output.
 * CheckOrderFilterFields rejects date-style filter operators on fields that are not dates.
 * ExecWave first validates each template, then locks every template under one lock manager, and
 * only then delegates the actual work to InternalExecWave.
 */
using Dapper;
using FluentFTP.Exceptions;
using Nest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Panda.DynamicWebApi.Attributes;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Repository;
using Quantum.Framework.Service;
using Quantum.Framework.Utils;
using Quantum.Framework.WmsEntityFrameworkCore.WmsDBMAinPath;
using Quantum.Framework.WmsEntityFrameworkCore.WmsDBMainPath;
using Quantum.Framework.WmsEntityFrameworkCore.WmsDbShardingIn;
using Quantum.Framework.WmsEntityFrameworkCore.WmsDbShardingOut;
using Quantum.Framework.WmsRepository;
using Quantum.Framework.WmsRepository.FilterCommon;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Configration.Contract;
using SCM.Contract.Common;
using SCM.Contract.Data.Models;
using SCM.Contract.Log;
using SCM.Contract.RoleManage.DTO;
using SCM.Contract.TMS7.DTO.Query;
using SCM.Contract.WebWork;
using SCM.RoleManage.DTO;
using SCM.WMS7.Contract.IService;
using SCM.WMS7.Contract.IService.User;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Command.Inbound;
using SCM.WMS7.DTO.Command.System;
using SCM.WMS7.DTO.Inventory;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Outbound;
using SCM.WMS7.DTO.Query.StockCount;
using SCM.WMS7.DTO.Query.System;
using SCM.WMS7.DTO.Query.WMS;
using SCM.WMS7.DTO.Query.WorkTask;
using SCM.WMS7.DTO.Remote;
using SCM.WMS7.DTO.Transaction;
using SCM.WMS7.IService;
using SCM.WMS7.Log;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.UI.WMS7.ViewModels;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml.Serialization;
using static SCM.WMS7.Service.FunctionStatusProxyService;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 出口接口
    /// </summary>
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        #region 波次

        /// <summary>
        /// 构建波次预览返回数据
        /// </summary>
        /// <param name="renList"></param>
        /// <param name="waveResult"></param>
        /// <param name="renModelList"></param>
        private static void BuildWavePreviewResult(List<WavePreViewDTO> renList, List<WaveRenturn> waveResult, List<v_shipping_list> renModelList)
        {
            // Output order and size follow renModelList: every shipping row yields exactly one
            // preview row, whether or not a count exists for it.
            foreach (var mode in renModelList)
            {
                var waveModel = mode.MapData<v_shipping_list, WavePreViewDTO>(new WavePreViewDTO());
                //添加明细行数
                var waveRes = waveResult.FirstOrDefault(f => f.SHIPPING_ORDER_ID == waveModel.SHIPPING_ORDER_ID);
                // With no matching wave result, LINE_COUNT keeps the DTO's default. If waveResult
                // repeats an order id, only the first entry's count is used.
                if (waveRes != null)
                {
                    waveModel.LINE_COUNT = waveRes.LINE_COUNT;
                }
                renList.Add(waveModel);
            }
        }

        /// <summary>
        /// 构建波次预览返回数据
        /// </summary>
        /// <param name="renList"></param>
        /// <param name="waveResult"></param>
        /// <param name="renModelList"></param>
        private static void BuildWavePreviewResultNew(List<WavePreViewDTO> renList, List<WaveRenturn> waveResult, List<v_shipping_list> renModelList)
        {
            // Output is driven by waveResult instead: counts for orders with no shipping row are
            // dropped, and a repeated order id in waveResult yields a repeated preview row.
            foreach (var item in waveResult)
            {
                // For example, waveResult ids {A, B} with shipping rows for {A} produce one row,
                // for A, carrying A's count.
                var mode = renModelList.FirstOrDefault(n => n.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                if (mode != null)
                {
                    var waveModel = mode.MapData<v_shipping_list, WavePreViewDTO>(new WavePreViewDTO());
                    waveModel.LINE_COUNT = item.LINE_COUNT;
                    renList.Add(waveModel);
                }
            }
        }

        /// <summary>
        /// 检查订单修饰类型字段与DTO字段是否匹配
        /// </summary>
        /// <param name="orderFilters"></param>
        private void CheckOrderFilterFields(List<wave_template_order_filter> orderFilters)
        {
            // Gets the property list of ShippingOrderEditDTO so that filter field names can be
            // matched to their declared types.
            List<PropertyInfo> dtoList = DDLHelper.GetDtoColumns("ShippingOrderEditDTO");
            //验证日期计算字段
            List<string> dateOperators = orderFilters.Where(w => new string[] { Enum_WaveTemplateFilterOperator.sdiff.ToString(),
                    Enum_WaveTemplateFilterOperator.ediff.ToString(),
                    Enum_WaveTemplateFilterOperator.plus.ToString(),
                    Enum_WaveTemplateFilterOperator.reduce.ToString(),
                    Enum_WaveTemplateFilterOperator.infewminute.ToString()
            }.Contains(w.OPERATOR)).Select(s => s.WAVE_FILTER_FIELD).ToList();
            // Only filters using sdiff, ediff, plus, reduce or infewminute are checked. Field
            // names that match no DTO property are not seen by All, so they pass.
            if (dateOperators.Any())
            {
                // Both DateTime and nullable DateTime count as valid; any other property type
                // makes the whole call fail.
                if (!dtoList.Where(w => dateOperators.Contains(w.Name)).All(a => a.PropertyType == typeof(DateTime) || a.PropertyType == typeof(DateTime?)))
                {
                    throw new BusinessException(C.R("几天前，几天后，日期+，日期-，几分钟内对应的字段类型必须是日期类型"));
                }
            }
        }

        /// <summary>
        /// 执行波次
        /// </summary>
        /// <param name="waveTemplateIds">使用,逗号分隔</param>
        /// <returns></returns>
        public List<SyncResult> ExecWave(string waveTemplateIds, WHConfigQueryDTO wh = null, List<string> shippingorderids = null)
        {
            List<SyncResult> syncResults = new List<SyncResult>();
            // Passed by ref, so GetUnityContainer can replace wh; the possibly updated value is
            // what InternalExecWave receives.
            var unity = UnityTool.GetUnityContainer(ref wh);
            // Each comma-separated piece is treated as one template code. The same full string is
            // later passed on to InternalExecWave.
            var templateIds = waveTemplateIds.Split(',');
            foreach (var templateCode in templateIds)
            {
                // All templates are validated before any lock is taken, so an invalid template
                // fails without locking anything.
                CheckOrderDetailFilterFields(unity, templateCode);
            }
            var wH_GID = CommonMethod.GetWh(unity).WH_GID;
            using (var locker = QuantumLockManagerProxy.GetQuantumLockManager("CreateWaveByTemplate"))
            {
                // Locks are scoped to the current warehouse id, with an expire time of 10*60*1000
                // = 600,000.
                locker.SetWhId(wH_GID);
                locker.SetExpireTime(10 * 60 * 1000);
                foreach (var templateCode in templateIds)
                {
                    var waveGid = templateCode;
                    // Each template gets its own resource key, "WaveTemplate:" plus the code, and
                    // is locked with the NoWait condition. The template code also serves as the
                    // lock id.
                    locker.Init(waveGid, null, QuantumLockManagerProxy.LockCondition.NoWait, resource: "WaveTemplate:" + templateCode);
                    locker.Lock();
                }
                // Runs inside the using scope, so the locker is disposed only after the wave run
                // has returned.
                syncResults.AddRange(InternalExecWave(waveTemplateIds, wh, shippingorderids));
            }
            return syncResults;
        }

        #endregion
    }
}
