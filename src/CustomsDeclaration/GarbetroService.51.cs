using Autofac;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels.GridQueryParam;
using Quantum.FrameWorkCore.DTO;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Format;
using Quantum.FrameWorkCore.JqGrid;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.SettingsProviders;
using Quantum.Framework;
using SCM.Contract.Cloud.DTO;
using SCM.Contract.Common.Business.Center;
using SCM.Contract.Common.DTO;
using SCM.Contract.Common.IPublish;
using SCM.Contract.Common.SendMail;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log;
using SCM.Contract.Log.DTO;
using SCM.Contract.Message.DTO;
using SCM.Contract.Mobile;
using SCM.Contract.RoleManage;
using SCM.Contract.RoleManage.DTO;
using SCM.Contract.TMS7;
using SCM.Contract.TMS7.DTO;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.DTO;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.InboundJob;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
#if CANNOT_COMPILE // never called and in no interface; _uow, the ToJsonObjDTO extension and the WCS task type (GarbetroWcsTaskStatusQueryDTO.Task with COMMAND/ID/ERROR_CODE) are written nowhere in the tree
        /// <summary>
        /// 补货时查找并挂起同区域的库位
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public ResultObjDTO SetLocation(object obj)
        {
            try
            {
                // A payload of any other type throws here and comes back through the catch as
                // Result false.
                var param = (GarbetroWcsTaskStatusQueryDTO)obj;
                // Changes made without a named user are recorded under "Garbetro".
                var user = string.IsNullOrEmpty(param.UpdatedBy) ? "Garbetro" : param.UpdatedBy;
                var now = DateTime.Now;

                //处理结果
                var mods = new[] { param.Task }.ToList().Where(a => a.COMMAND == Constants.NOTIFY).ToArray();

                //4、调用挂起库位的方法， 
                var retParams = new List<System.Tuple<string, string, string>>();

                //所有的补货任务任务单
                var repIds = mods.Select(b => b.ID.EndsWith("1") ? b.ID.Substring(0, b.ID.Length - 1) : b.ID).ToList();
                var reps = _repo.GetByQuery<replenishment>(a => repIds.Contains(a.REPLENISHMENT_ID), false).ToList();
                foreach (var x in reps)
                {
                    //根据原库位 
                    var loc = _repo.Get<location>(a => a.LOC == x.FROM_LOC, false); //区域id找锁定库位，
                    // An unknown from-location still yields an entry, with both locations empty,
                    // so every replenishment is reported back.
                    if (loc != null)
                    {
                        //同一个区域里面获取有限的库位
                        var locIds = _repo.GetByQuery<location>(a => a.ZONE_ID == loc.ZONE_ID && a.IS_ACTIVE == "Y" && a.STATUS == "OK" && a.LOC != x.FROM_LOC, true).Select(a => a.LOC);
                        // 根据库位id找库存
                        var lotLocLpn = _repo.GetByQuery<inv_lot_loc_lpn_case>(a => locIds.Contains(a.LOC) && a.INV_QTY == 0, true);
                        //找到库位，并且库存为0
                        if (lotLocLpn != null && lotLocLpn.Any())
                        {
                            // A location found here is only set to "Maintain" after the loop, so
                            // it still counts as free for any later task in the same zone.
                            retParams.Add((System.Tuple.Create(x.REPLENISHMENT_ID, x.FROM_LOC, lotLocLpn.First().LOC)));
                            continue;
                        }
                        else
                        {
                            // No empty active location in the zone leaves the target empty, and
                            // the task is still returned.
                            retParams.Add((System.Tuple.Create(x.REPLENISHMENT_ID, x.FROM_LOC, "")));
                            continue;
                        }
                    }
                    else
                    {
                        retParams.Add((System.Tuple.Create(x.REPLENISHMENT_ID, "", "")));
                        continue;
                    }
                }

                #region 对库存进行挂维护
                //根据库位id 找库位
                _repo.GetByQuery<location>(a => retParams.Select(r => r.Item3).Contains(a.LOC), true).ForEach(r =>
                {
                    // "Maintain" keeps this location out of later searches, which only take
                    // locations whose status is "OK".
                    r.STATUS = "Maintain";
                    r.UPDATED_BY = user;
                    r.UPDATED_DATE = now;
                    _repo.Update(r); //更新状态
                });
                #endregion

                reps.ForEach(x =>
                {
                    // A task ID is the replenishment ID with "1" appended, so replenishment "R20"
                    // matches task "R201".
                    var task = mods.FirstOrDefault(a => a.ID == x.REPLENISHMENT_ID + "1");
                    if (task != null)
                    {
                        // Only replenishments whose task was in the notification take its error
                        // code.
                        x.ERROR_CODE = task.ERROR_CODE;
                        _repo.Update(x);
                    }
                });
                //处理结果
                _uow.Commit();
                // Each entry becomes { id, FromLoc, ToLoc } for the caller.
                return retParams.Select(a => new { id = a.Item1, FromLoc = a.Item2, ToLoc = a.Item3 }).ToJsonObjDTO();

            }
            catch (Exception ex)
            {
                // Failures are logged and returned with Result false rather than thrown.
                LogEx.LogError(ex);
                return new
                {
                    Result = false,
                    Message = ex.Message
                }.ToJsonObjDTO();
            }

        }
#endif

    }
}
