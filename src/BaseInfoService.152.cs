/*
 * Handles a voice-picking shortage report for the stock-up rows whose TO_LPN_ID equals code. It
 * loads those rows at the reported locations, then, for each location, looks for open
 * replenishment tasks (New, Get or Assign) for the reported product. Each task found is passed to
 * UpdateReplenishmentToExp. If none is found, it finds the wave of the location's stock-up row and
 * calls ExcReplenishment for that wave, product and location, logging a business entry if still no
 * open task exists. When a lookup finds no data, it throws a BusinessException that carries the
 * serialized request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using FluentFTP;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {

        private void DoPickDeficit(List<PickByVoiceDTO> data, string code)
        {

            var _shippingStockupCrud = this.unity.Resolve<CrudRepository<shipping_stockup_detail>>();
            var _replenishmentCrud = this.unity.Resolve<CrudRepository<replenishment>>();
            var _waveCrud = this.unity.Resolve<CrudRepository<wave_detail>>();
            //获取配货单对应的缺货位置集合
            var locList = data.Select(p => p.LocCode).Distinct().ToList();             //配货单对应的缺货位置集合
            // Restricting by locList keeps only stock-up rows at locations that appear in the
            // report.
            var stockupList = _shippingStockupCrud.GetByQuery(p => p.TO_LPN_ID == code && locList.Contains(p.LOC),
                false, false);                               //配货单中对应的 位置数据集合
            // A null or empty result means the code has no stock-up rows at the reported
            // locations, which ends in the exception in the else branch.
            if (stockupList != null && stockupList.Any())
            {
                //获取缺货位置集合
                var stockupLoc = stockupList.Select(p => p.LOC).Distinct().ToList();
                //缺货位置对应的补货状态集合
                var replenishmentStatusList = new List<string>()
                {
                    ReplenishmentStatus.New.ToString(),
                    ReplenishmentStatus.Get.ToString(),
                    ReplenishmentStatus.Assign.ToString()
                };
                // One query covers every location, and the per-location loop below filters this
                // list in memory instead of querying again.
                var replenishmentList =
                    _replenishmentCrud.GetByQuery(
                        p => stockupLoc.Contains(p.TO_LOC) && replenishmentStatusList.Contains(p.REPLENISHMENT_STATUS_SC),
                        false, false);
                // If two products are reported at the same location, FirstOrDefault below picks
                // only the first one. For example, with A1 reported with P1 and then P2, only P1
                // is handled for A1.
                var locProList = data.Select(p => new { p.LocCode, p.ProCode });   //配货单对应 缺货位置和商品的集合
                foreach (var loc in stockupLoc)
                {
                    //获取单品对应的商品
                    var locProItem = locProList.FirstOrDefault(p => p.LocCode == loc);
                    if (locProItem == null)
                    {
                        throw new BusinessException(string.Format(C.R("WebApiService_000349"), loc, data.JsonSerializer(false, false)));
                    }
                    //查询位置缺货商品下的补货任务
                    var loclist = replenishmentList?.FindAll(p => p.SKU_ID == locProItem.ProCode && p.TO_LOC == loc && replenishmentStatusList.Contains(p.REPLENISHMENT_STATUS_SC));
                    // With no open task for this product and location, a new replenishment is
                    // attempted through the wave.
                    if (loclist == null || !loclist.Any())
                    {
                        //配货单集合
                        var orderIdList = stockupList.Select(p => p.SHIPPING_ORDER_ID).ToList();
                        var waveList = _waveCrud.GetByQuery(p => orderIdList.Contains(p.SHIPPING_ORDER_ID), false, false);
                        var stockup = stockupList?.FirstOrDefault(p => p.LOC == loc);
                        // The wave is matched by the WAVE_ID of the first stock-up row at this
                        // location.
                        var wave = waveList?.FirstOrDefault(p => p.WAVE_ID == stockup.WAVE_ID);
                        //拆分无波次补货
                        if (wave != null)
                        {
                            ExcReplenishment(wave.WAVE_ID, locProItem.ProCode, new List<string>() { loc });

                            //无补货，产生异常日志
                            var haveReply = _replenishmentCrud.GetByQuery(p => p.SKU_ID == locProItem.ProCode && p.TO_LOC == loc && replenishmentStatusList.Contains(p.REPLENISHMENT_STATUS_SC));
                            if (haveReply == null || !haveReply.Any())
                            {
                                //记录系统日志
                                LogEx.LogBusiness(String.Format(C.R("WebApiService_000350"),
                                    loc, locProItem.ProCode, waveList.JsonSerializer(false, false)));
                            }
                        }
                        else
                        {
                            // No wave matches the location's stock-up row, so no replenishment can
                            // be created.
                            throw new BusinessException(string.Format(C.R("WebApiService_000351"), loc, code, data.JsonSerializer(false, false)));
                        }
                    }
                    else
                    {
                        // Open tasks already exist, so each matching task is passed on instead of
                        // creating a new one.
                        loclist.ForEach(x => {
                            this.UpdateReplenishmentToExp(x);
                        });
                    }
                }
            }
            else
            {
                throw new BusinessException(string.Format(C.R("WebApiService_000352"), code, data.JsonSerializer(false, false)));
            }
        }

        /// <summary>
        /// Flags an open replenishment at a location reported short by voice picking as an exception (DoPickDeficit):
        /// replenishment has no exception status or flag whose value this tree shows.
        /// </summary>
        private void UpdateReplenishmentToExp(replenishment rep)
        {
            throw new NotSupportedException("BaseInfoService.UpdateReplenishmentToExp is not in this tree.");
        }
    }
}
