using AutoMapper;
using Dapper;
using FluentFTP;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework.Core.Common;
using Quantum.Framework.Infrastructure.Auth;
using SCM.Common.Data.DataBase;
using SCM.Common.Data.Extensions;
using SCM.Common.Log.LogCommon;
using SCM.Contract.Cloud.IService;
using SCM.Contract.RoleManage.IService;
using SCM.Contract.WebApi.Controller;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Accepted;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Input.MyWork;
using SCM.WMS7.DTO.Api.Input.MyWork.VanningScan;
using SCM.WMS7.DTO.Api.Input.Process;
using SCM.WMS7.DTO.Api.Output;
using SCM.WMS7.DTO.Api.Output.MyWork;
using SCM.WMS7.DTO.Api.Output.MyWork.PackUp;
using SCM.WMS7.DTO.Api.Output.MyWork.PackUpTong;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Message;
using SCM.WMS7.DTO.Message.WebSocket;
using SCM.WMS7.DTO.Modle;
using SCM.WMS7.DTO.Modle.Base;
using SCM.WMS7.DTO.Modle.HandNotNeedInInterface.MyWork;
using SCM.WMS7.DTO.Output;
using SCM.WMS7.DTO.TransmitStation;
using SCM.WMS7.H5;
using SCM.WMS7.Model.DataBase;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EntityLogHelper;
using SCM.WMS7.Service.Common.IdGenerator;
using SCM.WMS7.Service.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using WebSocket = SCM.WMS7.DTO.Message.WebSocket;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class CFBService : AppServiceBase
    {

         #region 获取拣货库位
#if CANNOT_COMPILE // never called; DbObject.Db (another data framework) and the pick view types it reads are written nowhere in the tree
        /// <summary>
        /// 获取拣货库位
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="loc"></param>
        /// <param name="taskId"></param>
        /// <returns></returns>
        [Description("拣货库位查询")]
        public HttpResponseData GetPickLocInfo(List<string> whid,string kunw, string type, string jian, string HBinCode, string taskId, string loc, string skuId)
        {
            using (var db = DbObject.Db())
            {

                //判断拣没拣完
                var detailsData = db.v_wave_pick_task_detail_list
                                  .Where(s => (s.TASK_ID == taskId || ("," + s.TASK_ID + ",").Contains("," + taskId + ",")))
                                  .ToList();
                var errPickData = detailsData.Where(d => d.PICK_STATUS == Convert.ToInt32(OrderStatus.New)).ToList();
                var errPickData2 = detailsData.Where(d => d.PICK_STATUS == Convert.ToInt32(OrderStatus.InProgress)).ToList();
                // Any detail still New or InProgress stops the whole request with 400, in every
                // mode. The rest of the method therefore only sees tasks whose lines are all past
                // InProgress.
                if ((errPickData != null && errPickData.Count > 0) || (errPickData2 != null && errPickData2.Count > 0))
                {
                    return new HttpResponseData() { success = 400, message = "待拣洗数量或进行中数量存在" };
                }

                //通转箱，按箱分拣
                if (type == "pick_carton")
                {
                    var resultData = detailsData
                                              .GroupBy(m => new
                                              {
                                                  m.PICK_LOC,//工位
                                                  m.CUSTOMER_ID,
                                                  m.WAVE_PICK_TASK_DETAIL_UDF5,
                                                  m.SKU_ID,
                                              })
                                              .Select(n => new
                                              {
                                                  PICK_LOC = n.Key.PICK_LOC,
                                                  CUSTOMER_ID = n.Key.CUSTOMER_ID,
                                                  WAVE_PICK_TASK_DETAIL_UDF5 = n.Key.WAVE_PICK_TASK_DETAIL_UDF5,
                                                  STATUS = n.Key.WAVE_PICK_TASK_DETAIL_UDF5 == "拣货" ? "30" : "10",
                                                  SKU_ID = n.Key.SKU_ID,
                                                  SKU_NAME = n.First().SKU_NAME,
                                                  PK_LOGICAL_LOC = n.First().PK_LOGICAL_LOC,
                                                  CUSTOMER_NAME = n.First().CUSTOMER_NAME,
                                                  PICKED_QTY = n.Where(a => a.WAVE_PICK_TASK_DETAIL_UDF5 == "拣货").Sum(m => m.PICKED_QTY),
                                                  ALLOCATED_QTY = n.Where(a => a.WAVE_PICK_TASK_DETAIL_UDF5 != "拣货").Sum(m => m.PICKED_QTY),
                                                  GUIDS = n.Select(m => m.GUID).ToList()
                                              }).ToList();

                    



                    //获取拣货库位
                    var sysLoc = db.sysobjects.Where(s => s.name == "COMPLETED_ALREADY_LOC").FirstOrDefault();
                    // The completed-location placeholder is excluded from carton results when it
                    // is configured.
                    if (sysLoc != null)
                    {
                        resultData = resultData.Where(w => w.PICK_LOC != sysLoc.value).ToList();
                    }

                    resultData = resultData.OrderBy(r => r.STATUS).ThenBy(r => r.PK_LOGICAL_LOC).ToList();
                    return new HttpResponseData() { success = 200, code ="OK", message = resultData };

                }
                else
                {
                    var skipSetting = APIService.GetSkipSetting();
                    if (type == "pick_pipeline" && loc == "")
                    {
                        var sysLoc = db.sysobjects.Where(s => s.name == "COMPLETED_ALREADY_LOC").FirstOrDefault();
                        // 库位拣货：先根据条件查出要做的拣货列表
                        var dbPickRes = detailsData
                            .OrderByDescending(m => m.PICK_STATUS)
                            .Select(m => new PickInfo()
                            {
                                SKU_ID = m.SKU_ID,
                                PICK_LOC_TYPE = "10",
                                SKU_NAME = m.SKU_NAME,
                                PICK_LOC = m.PICK_LOC,
                                PICK_STATUS = m.PICK_STATUS,
                                ALLOCATED_QTY = m.ALLOCATED_QTY,
                                PICKED_QTY = m.PICKED_QTY,
                                GUID = m.GUID,
                                CUSTOMER_ID = m.CUSTOMER_ID,
                                CUSTOMER_NAME = m.CUSTOMER_NAME,
                                UNIT_ID = m.UNIT_ID,
                                PICK_LOC_SEQ = m.PICK_LOC_SEQ ?? 0,
                                WAVE_PICK_TASK_DETAIL_UDF5 = m.WAVE_PICK_TASK_DETAIL_UDF5
                            })
                            .GroupBy(m => m.PICK_LOC)
                            .Select(m => new PickInfo()
                            {
                                PICK_LOC = m.Key,
                                PICK_STATUS = m.Max(n => n.PICK_STATUS),
                                PICK_LOC_SEQ = m.Min(n => n.PICK_LOC_SEQ ?? 0)
                            })
                            .OrderByDescending(m => m.PICK_LOC_SEQ)
                            .ToList();
                        

                        // 这边先先返回拣货的正式数据
                        var pickResult = dbPickRes
                            .Where(x => x.PICK_LOC_SEQ == dbPickRes.First().PICK_LOC_SEQ)
                            .Where(m => (int)skipSetting.Loc >= (int)OrderStatus.New || m.PICK_STATUS >= Convert.ToInt32(OrderStatus.New))
                            .Where(m => (int)skipSetting.Loc >= (int)OrderStatus.InProgress || m.PICK_STATUS >= Convert.ToInt32(OrderStatus.InProgress))
                            .Where(m => (int)skipSetting.Loc >= (int)OrderStatus.Picked || m.PICK_STATUS >= Convert.ToInt32(OrderStatus.Picked))
                            .Select(m => new
                            {
                                m.PICK_LOC,
                                PICK_LOC_TYPE = "10",
                                m.CUSTOMER_ID
                            })
                            .ToList();
                        // When nothing is left to pick, the configured completed location is
                        // offered instead. This happens only if a detail row of this exact TASK_ID
                        // sits there, and that row's customer is reported with it.
                        if (pickResult != null && pickResult.Count == 0 && sysLoc != null)
                        {
                            var zero = db.v_wave_pick_task_detail_list
                                              .Where(m => m.TASK_ID == taskId && m.PICK_LOC == sysLoc.value)
                                              .FirstOrDefault();
                            if (zero != null)
                            {
                                pickResult.Add(new
                                {
                                    PICK_LOC = sysLoc.value,
                                    PICK_LOC_TYPE = "10",
                                    CUSTOMER_ID = zero.CUSTOMER_ID
                                });
                            }
                        }
                        // The message carries the alphabetically first location. The attributes
                        // carry the full candidate list.
                        return new HttpResponseData()
                        {
                            success = 200,
                            code = "OK",
                            message = pickResult?.OrderBy(m => m.PICK_LOC).Distinct_().FirstOrDefault(),
                            attributes = new { data = pickResult }
                        };
                    }
                    else
                    {
                        // 库位拣货：先根据条件查出要做的拣货数据
                        var dbPickTask = detailsData
                            .Where(m => m.PICK_LOC == loc && m.SKU_ID == skuId)
                            .OrderByDescending(m => m.PICK_STATUS)
                            .Select(m => new PickInfo()
                            {
                                SKU_ID = m.SKU_ID,
                                SKU_NAME = m.SKU_NAME,
                                PICK_LOC = m.PICK_LOC,
                                PICK_STATUS = m.PICK_STATUS,
                                ALLOCATED_QTY = m.ALLOCATED_QTY,
                                PICKED_QTY = m.PICKED_QTY,
                                GUID = m.GUID,
                                CUSTOMER_ID = m.CUSTOMER_ID,
                                CUSTOMER_NAME = m.CUSTOMER_NAME,
                                UNIT_ID = m.UNIT_ID,
                                LOT_NUM = m.LOT_NUM,
                                CUSTOMS_NUMBER = m.CUSTOMS_NUMBER,
                                PICK_TIPS = (m.LPN_PROPERTY == DTO.Enum.LpnProperty.MixedStorage && m.PICK_UDF3 == DTO.Enum.LpnProperty.List)
                                   ? DTO.Enum.LpnProperty.List : m.PICK_UDF3,
                                LPN_PROPERTY = (m.LPN_PROPERTY == DTO.Enum.LpnProperty.MixedStorage
                                || m.LPN_PROPERTY == DTO.Enum.LpnProperty.List)
                                    ? DTO.Enum.LpnProperty.List : m.LPN_PROPERTY,
                                PRODUCE_DATE = m.PRODUCE_DATE,
                                EXPIRE_DATE = m.EXPIRE_DATE,
                                REC_DATE = m.REC_DATE,
                                IS_HB = m.IS_HB,
                                SN_NUM = m.SN_NUM,
                                WAVE_PICK_TASK_DETAIL_UDF1 = m.WAVE_PICK_TASK_DETAIL_UDF1,
                                WAVE_PICK_TASK_DETAIL_UDF2 = m.WAVE_PICK_TASK_DETAIL_UDF2,
                                WAVE_PICK_TASK_DETAIL_UDF3 = m.WAVE_PICK_TASK_DETAIL_UDF3,
                                WAVE_PICK_TASK_DETAIL_UDF4 = m.WAVE_PICK_TASK_DETAIL_UDF4,
                                WAVE_PICK_TASK_DETAIL_UDF5 = m.WAVE_PICK_TASK_DETAIL_UDF5,
                                GroupId = $"{m.PICK_LOC}_{m.CUSTOMER_ID}_{m.WAVE_PICK_TASK_DETAIL_UDF5}_{m.SKU_ID}_{(m.LPN_PROPERTY == DTO.Enum.LpnProperty.MixedStorage ? DTO.Enum.LpnProperty.List : m.LPN_PROPERTY)}"
                            })
                            .ToList();
                        // Rows are grouped by location, customer, article and status, so one
                        // article can appear once per status. Quantities are summed per group, and
                        // all row GUIDs are kept in GUIDS.
                        var pickTaskDetail = dbPickTask
                            .GroupBy(m => new CustomGroup()
                            {
                                PICK_LOC = m.PICK_LOC,
                                CUSTOMER_ID = m.CUSTOMER_ID,
                                SKU_ID = m.SKU_ID,
                                PICK_STATUS = m.PICK_STATUS
                            })
                            .Select(m => new PickInfo()
                            {
                                SKU_ID = m.Key.SKU_ID,
                                SKU_NAME = m.First().SKU_NAME,
                                PICK_LOC = m.Key.PICK_LOC,
                                PICK_STATUS = m.Key.PICK_STATUS,
                                ALLOCATED_QTY = m.Sum(n => n.ALLOCATED_QTY),
                                PICKED_QTY = m.Sum(n => n.PICKED_QTY),
                                GUIDS = m.Select(n => n.GUID).ToList(), // 备份guid
                                GUID = m.Key.PICK_STATUS < Convert.ToInt32(OrderStatus.Picked) ? m.First().GUID : m.First(n => n.PICKED_QTY > 0).GUID, // 如果未拣货返回第一条GUID，如果已经拣货则返回拣货大于0的第一条GUID，后续如果有变动其他guid这里需要重新返回guid
                                CUSTOMER_ID = m.Key.CUSTOMER_ID,
                                CUSTOMER_NAME = m.First().CUSTOMER_NAME,
                                UNIT_ID = m.First().UNIT_ID,
                                LOT_NUM = m.First().LOT_NUM,
                                CUSTOMS_NUMBER = m.First().CUSTOMS_NUMBER,
                                PICK_TIPS = (m.First().LPN_PROPERTY == DTO.Enum.LpnProperty.MixedStorage && m.First().PICK_TIPS == DTO.Enum.LpnProperty.List)
                                   ? DTO.Enum.LpnProperty.List : m.First().PICK_TIPS,
                                LPN_PROPERTY = (m.First().LPN_PROPERTY == DTO.Enum.LpnProperty.MixedStorage
                                || m.First().LPN_PROPERTY == DTO.Enum.LpnProperty.List)
                                    ? DTO.Enum.LpnProperty.List : m.First().LPN_PROPERTY,
                                PRODUCE_DATE = m.First().PRODUCE_DATE,
                                EXPIRE_DATE = m.First().EXPIRE_DATE,
                                REC_DATE = m.First().REC_DATE,
                                IS_HB = m.First().IS_HB,
                                SN_NUM = m.First().SN_NUM,
                                WAVE_PICK_TASK_DETAIL_UDF1 = m.First().WAVE_PICK_TASK_DETAIL_UDF1,
                                WAVE_PICK_TASK_DETAIL_UDF2 = m.First().WAVE_PICK_TASK_DETAIL_UDF2,
                                WAVE_PICK_TASK_DETAIL_UDF3 = m.First().WAVE_PICK_TASK_DETAIL_UDF3,
                                WAVE_PICK_TASK_DETAIL_UDF4 = m.First().WAVE_PICK_TASK_DETAIL_UDF4,
                                WAVE_PICK_TASK_DETAIL_UDF5 = m.First().WAVE_PICK_TASK_DETAIL_UDF5,
                                GroupId = m.First().GroupId
                            })
                            .Where(m => (int)skipSetting.Loc >= (int)OrderStatus.New || m.PICK_STATUS >= Convert.ToInt32(OrderStatus.New))
                            .Where(m => (int)skipSetting.Loc >= (int)OrderStatus.InProgress || m.PICK_STATUS >= Convert.ToInt32(OrderStatus.InProgress))
                            .Where(m => (int)skipSetting.Loc >= (int)OrderStatus.Picked || m.PICK_STATUS >= Convert.ToInt32(OrderStatus.Picked))
                            .OrderByDescending(d => d.ALLOCATED_QTY)
                            .ToList();


                        // Prefer a group that is still below Picked and has allocation left to
                        // pick. If there is none, take any New group, then any group at all. The
                        // list is ordered by ALLOCATED_QTY descending, so among candidates the
                        // largest allocation wins.
                        var returnInfo = pickTaskDetail.FirstOrDefault(m => m.PICK_STATUS < Convert.ToInt32(OrderStatus.Picked) && m.ALLOCATED_QTY > m.PICKED_QTY)
                          ?? pickTaskDetail.FirstOrDefault(m => m.PICK_STATUS == Convert.ToInt32(OrderStatus.New)) ?? pickTaskDetail.FirstOrDefault();


                        // Reached when no group at this location still has work left, including
                        // when the filtered list is empty. The response then points at the
                        // configured completed location rather than at a real article.
                        if (returnInfo == null || !(returnInfo.PICK_STATUS < Convert.ToInt32(OrderStatus.Picked)
                            && returnInfo.ALLOCATED_QTY > returnInfo.PICKED_QTY))
                        {
                            if (dbPickTask.Count != 0)
                            {
                                // 拣货明细先按品、效期和库位去重
                                var listPool = dbPickTask.Where(m => m.PICK_TIPS == DTO.Enum.LpnProperty.List)
                                    .GroupBy(n => new
                                    {
                                        n.SKU_ID,
                                        n.PICK_LOC,
                                        n.PRODUCE_DATE,
                                        n.EXPIRE_DATE,
                                    })
                                    .Select(n => new
                                    {
                                        n.Key.SKU_ID,
                                        n.Key.PICK_LOC,
                                        n.Key.PRODUCE_DATE,
                                        n.Key.EXPIRE_DATE,
                                        PICK_QTY = n.Sum(m => m.PICKED_QTY)
                                    }).ToList();
                                // 再根据品和库位去重
                                var skuPool = listPool.GroupBy(n => n.SKU_ID)
                                    .Select(n => new
                                    {
                                        n.Key,
                                        SKU_PICK = n.ToList()
                                    }).ToList();

                                if (skuPool.Count != 0)
                                {
                                    bool allPick = true;
                                    decimal? pick = 0;
                                    foreach (var item in skuPool)
                                    {
                                        if (item.SKU_PICK != null)
                                        {
                                            // An article with any list bucket at zero picked
                                            // counts as not fully picked. Only the non-zero
                                            // buckets of such articles are added to pick.
                                            if (item.SKU_PICK.Any(m => m.PICK_QTY == 0))
                                            {
                                                allPick = false;
                                                pick += item.SKU_PICK.Where(m => m.PICK_QTY != 0).Sum(m => m.PICK_QTY);
                                            }
                                        }
                                        else
                                        {
                                            return new HttpResponseData() { success = 400, message = "接口异常，数据列表不存在品明细" };
                                        }
                                    }
                                    // In both branches returnInfo.PICKED_QTY is overwritten with
                                    // pick. When every bucket is non-zero, pick stays 0.
                                    if (allPick == true)
                                    {
                                        if (returnInfo != null)
                                        {
                                            returnInfo.PICKED_QTY = pick;
                                        }
                                        dbPickTask = dbPickTask.Where(m => m.PICK_TIPS != DTO.Enum.LpnProperty.List).ToList();
                                    }
                                    else
                                    {
                                        if (returnInfo != null)
                                        {
                                            returnInfo.PICKED_QTY = pick;
                                        }
                                        // When some list bucket is still unpicked, the returned
                                        // rows are narrowed to non-list rows at the requested
                                        // location.
                                        dbPickTask = dbPickTask.Where(m => m.PICK_TIPS != DTO.Enum.LpnProperty.List && m.PICK_LOC == loc).ToList();
                                    }
                                }
                                else
                                {
                                    dbPickTask = dbPickTask.Where(m => m.PICK_TIPS != DTO.Enum.LpnProperty.List).ToList();
                                }


                                //获取拣货库位
                                var sysLoc = db.sysobjects.Where(s => s.name == "COMPLETED_ALREADY_LOC").FirstOrDefault();
                                // Whenever this branch is reached, the returned location is
                                // replaced by the configured completed location.
                                if (sysLoc != null && returnInfo != null)
                                {
                                    returnInfo.PICK_LOC = sysLoc.value;
                                }

                                return new HttpResponseData()
                                {
                                    success = 200,
                                    code = "OK",
                                    message = returnInfo,
                                    attributes = new { data = dbPickTask }
                                };
                            }
                            else
                            {
                                return new HttpResponseData() { success = 400, message = "接口异常，数据列表不存在库位明细" };
                            }
                        }
                        else
                        {
                            return new HttpResponseData()
                            {
                                success = 200,
                                code = "OK",
                                message = returnInfo,
                                attributes = new { data = dbPickTask }
                            };
                        }
                    }
                }

            }
        }
#endif

        #endregion

        #region 获取拣货商品列表
#if CANNOT_COMPILE // never called; DbObject.Db (another data framework) and the pick view types it reads are written nowhere in the tree
        /// <summary>
        /// 获取拣货商品列表
        /// </summary>
        /// <param name="kunw"></param>
        /// <param name="type"></param>
        /// <param name="jian"></param>
        /// <param name="hbinCode"></param>
        /// <param name="taskId"></param>
        /// <param name="loc"></param>
        /// <returns></returns>
        [Description("拣货商品列表")]
        public HttpResponseData GetPickSku(List<string> whid, string kunw, string type, string jian, string hbinCode, string taskId, string loc)
        {
            using (var db = DbObject.Db())
            {
                var detailsData = db.v_wave_pick_task_detail_list
                            .Where(s => (s.TASK_ID == taskId || ("," + s.TASK_ID + ",").Contains("," + taskId + ",")))
                            .ToList();


                // 这边查出要做的拣货列表
                var dbPickData1 = detailsData
                    .Where(m => m.PICK_LOC == loc)
                    .Select(m => new
                    {
                        m.SKU_ID,
                        m.SKU_NAME,
                        m.PICK_UDF1,
                        m.PICK_UDF9,
                        m.MIN_PACK_UNIT_NAME,
                        PICK_UDF2 = m.LOT_UDF4.ToDecimalSafe(),
                        PICK_UDF3 = (m.LPN_PROPERTY == DTO.Enum.LpnProperty.MixedStorage && m.PICK_UDF3 == DTO.Enum.LpnProperty.List)
                            ? DTO.Enum.LpnProperty.List : m.PICK_UDF3,
                        LPN_PROPERTY = (m.LPN_PROPERTY == DTO.Enum.LpnProperty.MixedStorage
                        || m.LPN_PROPERTY == DTO.Enum.LpnProperty.List)
                            ? DTO.Enum.LpnProperty.List : m.LPN_PROPERTY,
                        m.PK_LOGICAL_LOC,
                        m.PICK_STATUS,
                        PICKED_QTY = m.PICKED_QTY ?? 0
                    })
                    .ToList();
                // The top two groups are taken after sorting by logical location and quantity,
                // both descending. SKU_ID becomes the comma-joined ids of all rows in the group.
                var dbPickData2 = dbPickData1
                    .OrderByDescending(d => d.PK_LOGICAL_LOC)
                    .ThenByDescending(d => d.PICKED_QTY)
                    .Select(m => new
                    {
                        m.SKU_ID,
                        m.SKU_NAME,
                        m.PICK_STATUS,
                        m.MIN_PACK_UNIT_NAME,
                        pickTips = WebSocket.Show2.VM.Loc.HBinCode.Modle.OrderConst.pickSKU.NewValue.Equals(m.PICK_STATUS) ? "" : m.PICK_UDF3,
                        HBinCode = string.IsNullOrEmpty(m.PICK_UDF1) ? "" : m.PICK_UDF1,
                        HasHB = m.PICK_UDF2,
                        DistributionQuantity = (int)m.PICKED_QTY,
                        LpnProperty = m.LPN_PROPERTY,
                        PK_LOGICAL_LOC = m.PK_LOGICAL_LOC,
                        PICK_UDF4 = m.PICK_UDF9,
                        IsLOC = 1
                    })
                    .GroupBy(m => new
                    {
                        m.SKU_ID,
                        m.SKU_NAME,
                        m.MIN_PACK_UNIT_NAME,
                        m.PICK_STATUS,
                        m.HasHB,
                        m.pickTips,
                        m.PK_LOGICAL_LOC,
                        m.LpnProperty,
                        m.PICK_UDF4
                    })
                    .Select(m => new
                    {
                        SKU_ID = string.Join(",", m.Select(d => d.SKU_ID).ToList()),
                        m.Key.SKU_NAME,
                        m.Key.MIN_PACK_UNIT_NAME,
                        m.Key.PICK_STATUS,
                        m.Key.pickTips,
                        m.Key.HasHB,
                        m.Key.PK_LOGICAL_LOC,
                        m.Key.PICK_UDF4,
                        m.Key.LpnProperty,
                        m.First().HBinCode,
                        DistributionQuantity = m.Sum(n => n.DistributionQuantity),
                        IsLOC = (int)NoYes.Yes
                    })
                    .OrderByDescending(d => d.PK_LOGICAL_LOC)
                    .ThenByDescending(d => d.DistributionQuantity)
                    .Take(2)
                    .ToList();


                if (dbPickData2.Count == 2)
                {
                    // When the first of the two is New and the second is below Picked, the New one
                    // is dropped so the in-progress article shows first.
                    if (dbPickData2[0].PICK_STATUS == Convert.ToInt32(OrderStatus.New)
                        && dbPickData2[1].PICK_STATUS < Convert.ToInt32(OrderStatus.Picked))
                    {
                        dbPickData2.RemoveAt(0);
                    }
                }


                //构建当前获取到的操作船
                if (string.IsNullOrEmpty(hbinCode) || string.IsNullOrWhiteSpace(hbinCode))
                {
                    // In carton mode the two-item cut above is discarded and every group at the
                    // location is rebuilt.
                    if (type == "pick_carton")
                    {
                        dbPickData2 = dbPickData1
                            .OrderByDescending(d => d.PK_LOGICAL_LOC)
                            .ThenByDescending(d => d.PICKED_QTY)
                            .Select(m => new
                            {
                                m.SKU_ID,
                                m.SKU_NAME,
                                m.PICK_STATUS,
                                m.MIN_PACK_UNIT_NAME,
                                pickTips = WebSocket.Show2.VM.Loc.HBinCode.Modle.OrderConst.pickSKU.NewValue.Equals(m.PICK_STATUS) ? "" : m.PICK_UDF3,
                                HBinCode = string.IsNullOrEmpty(m.PICK_UDF1) ? "" : m.PICK_UDF1,
                                HasHB = m.PICK_UDF2,
                                DistributionQuantity = (int)m.PICKED_QTY,
                                LpnProperty = m.LPN_PROPERTY,
                                PK_LOGICAL_LOC = m.PK_LOGICAL_LOC,
                                PICK_UDF4 = m.PICK_UDF9,
                                IsLOC = 1
                            })
                            .GroupBy(m => new
                            {
                                m.SKU_ID,
                                m.SKU_NAME,
                                m.MIN_PACK_UNIT_NAME,
                                m.PICK_STATUS,
                                m.HasHB,
                                m.pickTips,
                                m.PK_LOGICAL_LOC,
                                m.LpnProperty,
                                m.PICK_UDF4
                            })
                            .Select(m => new
                            {
                                SKU_ID = string.Join(",", m.Select(d => d.SKU_ID).ToList()),
                                m.Key.SKU_NAME,
                                m.Key.MIN_PACK_UNIT_NAME,
                                m.Key.PICK_STATUS,
                                m.Key.pickTips,
                                m.Key.HasHB,
                                m.Key.PK_LOGICAL_LOC,
                                m.Key.PICK_UDF4,
                                m.Key.LpnProperty,
                                m.First().HBinCode,
                                DistributionQuantity = m.Sum(n => n.DistributionQuantity),
                                IsLOC = (int)NoYes.Yes
                            })
                             .ToList();
                    }
                    // Non-list rows beyond New are listed first, then list rows and New rows.
                    // Union also removes duplicate anonymous values, because the anonymous types
                    // compare by value.
                    return new HttpResponseData
                    {
                        success = 200,
                        code = "OK",
                        message = dbPickData2
                 .Where(m => m.LpnProperty != DTO.Enum.LpnProperty.List
                    && m.PICK_STATUS > Convert.ToInt32(OrderStatus.New))
                 .OrderByDescending(d => d.PK_LOGICAL_LOC)
                 .ThenByDescending(d => d.DistributionQuantity)
                 .ThenBy(m => m.HBinCode)
                 .Union(dbPickData2
                 .Where(m => m.LpnProperty == DTO.Enum.LpnProperty.List
                    || m.PICK_STATUS == Convert.ToInt32(OrderStatus.New))
                 .OrderByDescending(d => d.PK_LOGICAL_LOC)
                 .ThenByDescending(d => d.DistributionQuantity)
                 .ThenBy(m => m.HBinCode))
                 .ToList()
                    };
                }
                else
                {
                    // This branch repeats the empty-hbinCode branch exactly. hbinCode only selects
                    // which copy runs.
                    if (type == "pick_carton")
                    {
                        dbPickData2 = dbPickData1
                            .OrderByDescending(d => d.PK_LOGICAL_LOC)
                            .ThenByDescending(d => d.PICKED_QTY)
                            .Select(m => new
                            {
                                m.SKU_ID,
                                m.SKU_NAME,
                                m.PICK_STATUS,
                                m.MIN_PACK_UNIT_NAME,
                                pickTips = WebSocket.Show2.VM.Loc.HBinCode.Modle.OrderConst.pickSKU.NewValue.Equals(m.PICK_STATUS) ? "" : m.PICK_UDF3,
                                HBinCode = string.IsNullOrEmpty(m.PICK_UDF1) ? "" : m.PICK_UDF1,
                                HasHB = m.PICK_UDF2,
                                DistributionQuantity = (int)m.PICKED_QTY,
                                LpnProperty = m.LPN_PROPERTY,
                                PK_LOGICAL_LOC = m.PK_LOGICAL_LOC,
                                PICK_UDF4 = m.PICK_UDF9,
                                IsLOC = 1
                            })
                            .GroupBy(m => new
                            {
                                m.SKU_ID,
                                m.SKU_NAME,
                                m.MIN_PACK_UNIT_NAME,
                                m.PICK_STATUS,
                                m.HasHB,
                                m.pickTips,
                                m.PK_LOGICAL_LOC,
                                m.LpnProperty,
                                m.PICK_UDF4
                            })
                            .Select(m => new
                            {
                                SKU_ID = string.Join(",", m.Select(d => d.SKU_ID).ToList()),
                                m.Key.SKU_NAME,
                                m.Key.MIN_PACK_UNIT_NAME,
                                m.Key.PICK_STATUS,
                                m.Key.pickTips,
                                m.Key.HasHB,
                                m.Key.PK_LOGICAL_LOC,
                                m.Key.PICK_UDF4,
                                m.Key.LpnProperty,
                                m.First().HBinCode,
                                DistributionQuantity = m.Sum(n => n.DistributionQuantity),
                                IsLOC = (int)NoYes.Yes
                            })
                             .ToList();
                    }
                    return new HttpResponseData
                    {
                        success = 200,
                        code = "OK",
                        message = dbPickData2
                 .Where(m => m.LpnProperty != DTO.Enum.LpnProperty.List
                    && m.PICK_STATUS > Convert.ToInt32(OrderStatus.New))
                 .OrderByDescending(d => d.PK_LOGICAL_LOC)
                 .ThenByDescending(d => d.DistributionQuantity)
                 .ThenBy(m => m.HBinCode)
                 .Union(dbPickData2
                 .Where(m => m.LpnProperty == DTO.Enum.LpnProperty.List
                    || m.PICK_STATUS == Convert.ToInt32(OrderStatus.New))
                 .OrderByDescending(d => d.PK_LOGICAL_LOC)
                 .ThenByDescending(d => d.DistributionQuantity)
                 .ThenBy(m => m.HBinCode))
                 .ToList()
                    };
                }
            }
        }
#endif
        #endregion


        #region 获取拣货任务自动跳转设置

#if CANNOT_COMPILE // never called; DbObject.Db (another data framework) and the pick view types it reads are written nowhere in the tree
        /// <summary>
        /// 获取拣货任务自动跳转设置
        /// </summary>
        /// <param name="pickData"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [Description("获取拣货任务自动跳转设置")]
        public dynamic GetGoSkip(PickDataHBinCodeOfHInDTO pickData, string request)
        {
            using (var db = DbObject.Db())
            {
                var lang = LangHelper.GetEntityByKey(pickData.LangId);
                if (request == "pick_sku")
                {

                    var taskId = pickData.TASK_ID;
                    // 如果跳转成功查询当前任务下剩余的下一个未拣货的任务
                    var nextPickTask = (from a in db.task
                                        join b in db.v_wave_pick_task_detail_list
                                        on a.ROW_ID equals b.TASK_ID
                                        where a.ROW_ID == taskId
                                        orderby b.STATUS, b.SKU_ID
                                        select new
                                        {
                                            b.SKU_ID,
                                            b.SKU_NAME,
                                            b.SKU_PROPERTY,
                                            b.STATUS,
                                            b.PK_LOGICAL_LOC,
                                            b.LOC_SPEC,
                                            b.LPN_PROPERTY,
                                            b.PICK_UDF1,
                                            b.PICK_UDF2,
                                            b.PICK_UDF3,
                                            b.PICK_UDF6,
                                            b.PICK_UDF7,
                                            b.ALLOCATED_QTY,
                                            b.PICKED_QTY,
                                            b.PRODUCE_DATE,
                                            b.EXPIRE_DATE,
                                            RowId = b.GUID,
                                            b.COMPANY_ID,
                                            b.COMPANY_NAME,
                                            b.CUSTOMER_ID,
                                            b.CUSTOMER_NAME,
                                            b.LOT_NUM,
                                            b.CUSTOMS_NUMBER
                                        })
                                      .Where(m => m.STATUS < Convert.ToInt32(OrderStatus.Picked))
                                      .DistinctBy(m => m.SKU_ID + m.PRODUCE_DATE + m.EXPIRE_DATE)
                                      .FirstOrDefault();



                    return new MyWorkApi_Result
                    {
                        pickTaskId = taskId,
                        lang = lang,
                        skipSkuTask = new SkipResult.SkipSkuInfo()
                        {
                            SKU_ID = nextPickTask?.SKU_ID,
                            SKU_NAME = nextPickTask?.SKU_NAME,
                            SKU_PROPERTY = nextPickTask?.SKU_PROPERTY,
                            PK_LOGICAL_LOC = nextPickTask?.PK_LOGICAL_LOC,
                            LOC_SPEC = nextPickTask?.LOC_SPEC,
                            LPN_PROPERTY = nextPickTask?.LPN_PROPERTY,
                            PICK_UDF1 = nextPickTask?.PICK_UDF1,
                            PICK_UDF2 = nextPickTask?.PICK_UDF2,
                            PICK_UDF3 = nextPickTask?.PICK_UDF3,
                            PICK_UDF6 = nextPickTask?.PICK_UDF6,
                            PICK_UDF7 = nextPickTask?.PICK_UDF7,
                            ALLOCATED_QTY = nextPickTask?.ALLOCATED_QTY,
                            PICKED_QTY = nextPickTask?.PICKED_QTY,
                            PRODUCE_DATE = nextPickTask?.PRODUCE_DATE,
                            EXPIRE_DATE = nextPickTask?.EXPIRE_DATE,
                            RowId = nextPickTask?.RowId,
                            COMPANY_ID = nextPickTask?.COMPANY_ID,
                            COMPANY_NAME = nextPickTask?.COMPANY_NAME,
                            CUSTOMER_ID = nextPickTask?.CUSTOMER_ID,
                            CUSTOMER_NAME = nextPickTask?.CUSTOMER_NAME,
                            LOT_NUM = nextPickTask?.LOT_NUM,
                            CUSTOMS_NUMBER = nextPickTask?.CUSTOMS_NUMBER,
                        }
                    };
                }
                else if (request == "pick_loc")
                {
                    var taskId = pickData.TASK_ID;
                    var loc = pickData.pickLocation;
                    // A numeric PICK_LOC_SEQ is zero-padded to 8 digits so the string sort matches
                    // numeric order. For example, 42 becomes "00000042". A null sequence is treated
                    // as 0.
                    IEnumerable<SkipResult.SkipNextLocInfo> next = db.v_wave_pick_task_detail_list
                                    .Where(m => m.TASK_ID == taskId)
                                    .ToList()
                                    .OrderBy(m => m.PK_LOGICAL_LOC)
                                    .Select(m => new SkipResult.SkipNextLocInfo
                                    {
                                        PICK_LOC = m.PICK_LOC,
                                        PICK_LOC_TYPE = "10",
                                        PK_LOGICAL_LOC = Regex.IsMatch(m.PICK_LOC_SEQ.GetValueOrDefault().ToString(), @"^[+]?\d*$") ?
                                            m.PICK_LOC_SEQ.GetValueOrDefault().ToString("D8") : m.PICK_LOC_SEQ.GetValueOrDefault().ToString(),
                                        PICK_STATUS = m.PICK_STATUS
                                    })
                                    .ToList()
                                    .OrderByDescending(m => m.PK_LOGICAL_LOC)
                                    .ThenByDescending(m => m.PICK_STATUS);

                    // When the first entry is New and the last is already Picked, only New entries
                    // are kept. First() throws if the task has no detail rows.
                    if (next.First().PICK_STATUS == Convert.ToInt32(OrderStatus.New)
                        && next.Last().PICK_STATUS >= Convert.ToInt32(OrderStatus.Picked))
                    {
                        next = next.Where(m => m.PICK_STATUS == Convert.ToInt32(OrderStatus.New));
                    }


                    return new
                    {
                        success = 200,
                        code = "OK",
                        attributes = new
                        {
                            data = new MyWorkApi_Result
                            {
                                pickTaskId = taskId,
                                lang = lang,
                                skipNextLocTask = next.FirstOrDefault(),
                                skipNextSkuTask = new SkipResult.SkipSkuInfo { }
                            }
                        }
                    };
                }
                else
                {
                    var loc = pickData.pickLocation;
                    var skuId = pickData.skuId;
                    var taskId = pickData.TASK_ID;

                    //loc is empty
                    if (loc == "null" || string.IsNullOrEmpty(loc) || string.IsNullOrWhiteSpace(loc))
                    {
                        // if SkuId is empty
                        if (skuId == null || string.IsNullOrEmpty(skuId) || string.IsNullOrWhiteSpace(skuId))
                        {
                            return new
                            {
                                success = 200,
                                code = "OK",
                                attributes = new
                                {
                                    data = new MyWorkApi_Result
                                    {
                                        pickTaskId = taskId,
                                        lang = lang,
                                        skipNextLocTask = new SkipResult.SkipNextLocInfo { },
                                        skipSkuTask = new SkipResult.SkipSkuInfo { }
                                    }
                                }
                            };
                        }
                        // if SKU is same
                        var nextLoc = db.v_wave_pick_task_detail_list.Where(d => d.TASK_ID == taskId && (d.STATUS == Convert.ToInt32(OrderStatus.New) || d.STATUS == Convert.ToInt32(OrderStatus.InProgress)))
                            .ToList()
                            .OrderBy(m => m.PK_LOGICAL_LOC)
                            .Select(m => new SkipResult.SkipNextLocInfo
                            {
                                PICK_LOC = m.PICK_LOC,
                                PICK_LOC_TYPE = "10"
                            })
                            .FirstOrDefault();


                        var nextSku = db.v_wave_pick_task_detail_list.Where(d => d.TASK_ID == taskId && d.SKU_ID == skuId && (d.STATUS == Convert.ToInt32(OrderStatus.New) || d.STATUS == Convert.ToInt32(OrderStatus.InProgress)))
                            .ToList()
                            .OrderBy(m => m.PK_LOGICAL_LOC)
                            .Select(m => new SkipResult.SkipSkuInfo
                            {
                                SKU_ID = m.SKU_ID,
                                SKU_NAME = m.SKU_NAME,
                                SKU_PROPERTY = m.SKU_PROPERTY,
                                PK_LOGICAL_LOC = m.PK_LOGICAL_LOC,
                                LOC_SPEC = m.LOC_SPEC,
                                LPN_PROPERTY = m.LPN_PROPERTY,
                                PICK_UDF1 = m.PICK_UDF1,
                                PICK_UDF2 = m.PICK_UDF2,
                                PICK_UDF3 = m.PICK_UDF3,
                                PICK_UDF6 = m.PICK_UDF6,
                                PICK_UDF7 = m.PICK_UDF7,
                                ALLOCATED_QTY = m.ALLOCATED_QTY,
                                PICKED_QTY = m.PICKED_QTY,
                                PRODUCE_DATE = m.PRODUCE_DATE,
                                EXPIRE_DATE = m.EXPIRE_DATE,
                                RowId = m.GUID,
                                COMPANY_ID = m.COMPANY_ID,
                                COMPANY_NAME = m.COMPANY_NAME,
                                CUSTOMER_ID = m.CUSTOMER_ID,
                                CUSTOMER_NAME = m.CUSTOMER_NAME,
                                LOT_NUM = m.LOT_NUM,
                                CUSTOMS_NUMBER = m.CUSTOMS_NUMBER,
                            })
                            .FirstOrDefault();


                        return new
                        {
                            success = 200,
                            code = "OK",
                            attributes = new
                            {
                                data = new MyWorkApi_Result
                                {
                                    pickTaskId = taskId,
                                    lang = lang,
                                    skipNextLocTask = nextLoc,
                                    skipNextSkuTask = nextSku,
                                }
                            }
                        };
                    }

                    // The filters follow skipSetting.Loc, the same rule used in GetPickLocInfo. An
                    // empty result is taken to mean the task is finished.
                    var skipSetting = APIService.GetSkipSetting();
                    // 判断是否为拣货任务
                    // 这边查出要做的拣货列表
                    var dbPickRes = db.v_wave_pick_task_detail_list
                        .Where(m => m.TASK_ID == taskId)
                        .ToList()
                        .OrderByDescending(m => m.PICK_STATUS)
                        .Where(m => (int)skipSetting.Loc >= (int)OrderStatus.New || m.PICK_STATUS >= Convert.ToInt32(OrderStatus.New))
                        .Where(m => (int)skipSetting.Loc >= (int)OrderStatus.InProgress || m.PICK_STATUS >= Convert.ToInt32(OrderStatus.InProgress))
                        .Where(m => (int)skipSetting.Loc >= (int)OrderStatus.Picked || m.PICK_STATUS >= Convert.ToInt32(OrderStatus.Picked))
                        .Select(m => new PickInfo()
                        {
                            SKU_ID = m.SKU_ID,
                            SKU_NAME = m.SKU_NAME,
                            PICK_LOC = m.PICK_LOC,
                            PICK_STATUS = m.PICK_STATUS,
                            ALLOCATED_QTY = m.ALLOCATED_QTY,
                            PICKED_QTY = m.PICKED_QTY,
                            GUID = m.GUID,
                            CUSTOMER_ID = m.CUSTOMER_ID,
                            CUSTOMER_NAME = m.CUSTOMER_NAME,
                            PICK_LOC_SEQ = m.PICK_LOC_SEQ ?? 0
                        })
                        .GroupBy(m => m.PICK_LOC)
                        .Select(m => new PickInfo()
                        {
                            PICK_LOC = m.Key,
                            PICK_LOC_SEQ = m.Min(n => n.PICK_LOC_SEQ.ToDecimalSafe())
                        })
                        .OrderByDescending(m => m.PICK_LOC_SEQ)
                        .ToList();

                    // 当前页面如果拣货和库位窗口不存在数据则表示任务完成了
                    if (dbPickRes.Count == 0)
                    {
                        return new
                        {
                            success = 200,
                            code = "OK",
                            attributes = new
                            {
                                data = new MyWorkApi_Result
                                {
                                    skipNextLocTask = new SkipResult.SkipNextLocInfo { },
                                    skipNextSkuTask = new SkipResult.SkipSkuInfo { }
                                }
                            }
                        };
                    }

                    // 根据品自动跳转
                    if (pickData.skuId == null
                        || string.IsNullOrEmpty(pickData.skuId)
                        || string.IsNullOrWhiteSpace(pickData.skuId))
                    {
                        // These article filters use skipSetting.Sku and only go up to InProgress.
                        // Rows are ordered by PICK_STATUS descending.
                        var nextSku = db.v_wave_pick_task_detail_list
                            .Where(m => m.TASK_ID == taskId)
                            .OrderByDescending(m => m.PICK_STATUS)
                            .Where(m => (int)skipSetting.Sku >= (int)OrderStatus.New || m.PICK_STATUS >= Convert.ToInt32(OrderStatus.New))
                            .Where(m => (int)skipSetting.Sku >= (int)OrderStatus.InProgress || m.PICK_STATUS >= Convert.ToInt32(OrderStatus.InProgress))
                            .Select(m => new SkipResult.SkipSkuInfo
                            {
                                SKU_ID = m.SKU_ID,
                                SKU_NAME = m.SKU_NAME,
                                SKU_PROPERTY = m.SKU_PROPERTY,
                                PK_LOGICAL_LOC = m.PK_LOGICAL_LOC,
                                LOC_SPEC = m.LOC_SPEC,
                                LPN_PROPERTY = m.LPN_PROPERTY,
                                PICK_UDF1 = m.PICK_UDF1,
                                PICK_UDF2 = m.PICK_UDF2,
                                PICK_UDF3 = m.PICK_UDF3,
                                PICK_UDF6 = m.PICK_UDF6,
                                PICK_UDF7 = m.PICK_UDF7,
                                ALLOCATED_QTY = m.ALLOCATED_QTY,
                                PICKED_QTY = m.PICKED_QTY,
                                PRODUCE_DATE = m.PRODUCE_DATE,
                                EXPIRE_DATE = m.EXPIRE_DATE,
                                RowId = m.GUID,
                                COMPANY_ID = m.COMPANY_ID,
                                COMPANY_NAME = m.COMPANY_NAME,
                                CUSTOMER_ID = m.CUSTOMER_ID,
                                CUSTOMER_NAME = m.CUSTOMER_NAME,
                                LOT_NUM = m.LOT_NUM,
                                CUSTOMS_NUMBER = m.CUSTOMS_NUMBER,
                            })
                            .FirstOrDefault();
                        return new
                        {
                            success = 200,
                            code = "OK",
                            attributes = new
                            {
                                data = new MyWorkApi_Result
                                {
                                    pickTaskId = taskId,
                                    lang = lang,
                                    skipNextSkuTask = nextSku,
                                }
                            }
                        };
                    }


                    // 如果跳转成功查询当前任务下剩余的下一个未拣货的任务
                    var skipNextSku = db.v_wave_pick_task_detail_list
                        .Where(m => m.TASK_ID == taskId)
                        .OrderByDescending(m => m.PICK_STATUS)
                        .Where(m => (int)skipSetting.Sku >= (int)OrderStatus.New || m.PICK_STATUS >= Convert.ToInt32(OrderStatus.New))
                        .Where(m => (int)skipSetting.Sku >= (int)OrderStatus.InProgress || m.PICK_STATUS >= Convert.ToInt32(OrderStatus.InProgress))
                        .Select(m => new SkipResult.SkipSkuInfo
                        {
                            SKU_ID = m.SKU_ID,
                            SKU_NAME = m.SKU_NAME,
                            SKU_PROPERTY = m.SKU_PROPERTY,
                            PK_LOGICAL_LOC = m.PK_LOGICAL_LOC,
                            LOC_SPEC = m.LOC_SPEC,
                            LPN_PROPERTY = m.LPN_PROPERTY,
                            PICK_UDF1 = m.PICK_UDF1,
                            PICK_UDF2 = m.PICK_UDF2,
                            PICK_UDF3 = m.PICK_UDF3,
                            PICK_UDF6 = m.PICK_UDF6,
                            PICK_UDF7 = m.PICK_UDF7,
                            ALLOCATED_QTY = m.ALLOCATED_QTY,
                            PICKED_QTY = m.PICKED_QTY,
                            PRODUCE_DATE = m.PRODUCE_DATE,
                            EXPIRE_DATE = m.EXPIRE_DATE,
                            RowId = m.GUID,
                            COMPANY_ID = m.COMPANY_ID,
                            COMPANY_NAME = m.COMPANY_NAME,
                            CUSTOMER_ID = m.CUSTOMER_ID,
                            CUSTOMER_NAME = m.CUSTOMER_NAME,
                            LOT_NUM = m.LOT_NUM,
                            CUSTOMS_NUMBER = m.CUSTOMS_NUMBER,
                        })
                        .FirstOrDefault();


                    return new
                    {
                        success = 200,
                        code = "OK",
                        attributes = new
                        {
                            data = new MyWorkApi_Result
                            {
                                pickTaskId = taskId,
                                lang = lang,
                                skipNextSkuTask = skipNextSku,
                            }
                        }
                    };
                }
            }
        }
#endif

        #endregion



        #region 拣货任务库位列表详情
#if CANNOT_COMPILE // never called; DbObject.Db (another data framework) and the pick view types it reads are written nowhere in the tree
        /// <summary>
        /// 拣货任务库位列表详情
        /// </summary>
        /// <param name="pickData"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [Description("拣货任务库位列表详情")]
        public dynamic GetPickLocDetailInfo(List<string> whid, TaskHeadModelOfIn pickData, string request)
        {
            using (var db = DbObject.Db())
            {
                //先判断输入的拣货商品品/数量等是否符合API接口数据，以及API返回结果
                if (pickData.Id == "" || pickData.skuId == "" || pickData.skuId == null || pickData.PickQuantity == 0 || pickData.PickQuantity == null || pickData.RowIds == null || pickData.RowIds.Count <= 0)
                {
                    return new
                    {
                        success = 400,
                        message = "输入拣货商品品/数量等不能为空！"
                    };
                }

                string BarCode = "";
                if (!string.IsNullOrEmpty(pickData.pickBaseBinCode) && !string.IsNullOrWhiteSpace(pickData.pickBaseBinCode))
                {
                    BarCode = pickData.pickBaseBinCode;
                }

                string Num = "";
                if (!string.IsNullOrEmpty(pickData.HBinCode) && !string.IsNullOrWhiteSpace(pickData.HBinCode))
                {
                    Num = pickData.HBinCode;
                }


                string ReceivedDate = "";
                if (!string.IsNullOrEmpty(pickData.REC_DATE))
                {
                    // REC_DATE must parse with DateTime.Parse, otherwise an exception is thrown. A
                    // date later than now is rejected.
                    ReceivedDate = DateTime.Parse(pickData.REC_DATE).ToString();
                    DateTime myDateTime = new DateTime();
                    myDateTime = DateTime.Now;
                    if (Convert.ToDateTime(ReceivedDate) > myDateTime)
                    {
                        return new
                        {
                            success = 400,
                            message = "收货日期不能超过当前日期！"
                        };
                    }
                }

                DateTime? ProductDate = null;
                if (!string.IsNullOrEmpty(pickData.PRODUCE_DATE))
                {
                    // The time part is removed so only the calendar day is passed on.
                    ProductDate = Convert.ToDateTime(DateTime.Parse(pickData.PRODUCE_DATE).ToString("yyyy-MM-dd")).Date;
                }

                DateTime? ExpirationDate = null;
                if (!string.IsNullOrEmpty(pickData.EXPIRE_DATE))
                {
                    ExpirationDate = Convert.ToDateTime(DateTime.Parse(pickData.EXPIRE_DATE).ToString("yyyy-MM-dd")).Date;
                }

                string HandleType = "PickOfTask";
                if (request == "pick_carton")
                {
                    HandleType = "PickOfCarton";
                }

                TaskHeadOfOut resultData = new TaskHeadOfOut();
                #region 拣货商品
                // The pick is posted first. The next location below is read afterwards, so it
                // reflects the quantity just picked.
                var pickLocDetailInfo = GetPickDetailInfo(pickData.TASK_ID, pickData.RowIds, HandleType, pickData.Id,
                                            pickData.skuId, pickData.PickQuantity, pickData.checkBaseBinCode, BarCode,
                                            pickData.HandleSerialNumber, Num, pickData.check_Hb, pickData.lotNum, pickData.lotAtt02, pickData.lotAtt04, pickData.lotAtt05, pickData.lotAtt06,
                                            pickData.qualityType, pickData.inventoryType, pickData.expiryReason, ReceivedDate, ProductDate, ExpirationDate);
                if (pickLocDetailInfo.IS_OK != "Y")
                {
                    return new
                    {
                        success = 400,
                        message = "拣货失败！异常信息：" + pickLocDetailInfo.ERROR_MSG
                    };
                }
                #endregion
                #region 返回API数据

                MyWorkApi_Result resultDataObj = new MyWorkApi_Result();
                // Run-out and skip settings are looked up by article id only.
                var request_pickZone = APIService.GetPickType(pickData.skuId);

                resultData.pickComplete = request_pickZone.HasRunOut;
                resultData.pickTaskId = pickData.TASK_ID;
                if (request_pickZone.HasRunOut)
                {
                    //如果拣货完成，弹框爆红文字信息
                    if (request == "pick_sku")
                    {
                        resultData.voice = new
                        {
                            content = request_pickZone.LangInfo,
                            lang = "zh-CN"
                        };
                    }
                }

                resultData.skipSetting = request_pickZone.GoSkipSetting;


                var taskId = pickData.TASK_ID;
                // 救出来当前库位下的拣货任务
                var dbWaitPickTask = db.v_wave_pick_task_detail_list
                    .Where(m => m.TASK_ID == taskId)
                    .Where(m => m.PICK_LOC == pickData.pickLocation)
                    .Select(m => new
                    {
                        m.SKU_ID,
                        m.SKU_NAME,
                        m.PICK_LOC,
                        m.CUSTOMER_ID,
                        m.CUSTOMER_NAME,
                        m.PICK_STATUS,
                        m.ALLOCATED_QTY,
                        m.PICKED_QTY,
                        m.UNIT_ID,
                        m.GUID,
                        m.LPN_PROPERTY
                    })
                    .ToList();
                var checkSkus = dbWaitPickTask
                    .GroupBy(m => new
                    {
                        m.PICK_LOC,
                        m.CUSTOMER_ID,
                        m.SKU_ID,
                        m.SKU_NAME,
                        m.PICK_STATUS,
                        m.LPN_PROPERTY
                    })
                    .Select(m => new
                    {
                        m.Key.PICK_LOC,
                        m.Key.CUSTOMER_ID,
                        m.Key.SKU_ID,
                        m.Key.SKU_NAME,
                        ALLOCATED_QTY = m.Sum(n => n.ALLOCATED_QTY),
                        PICKED_QTY = m.Sum(n => n.PICKED_QTY),
                        GUID = m.First().GUID,
                        m.Key.PICK_STATUS,
                        m.Key.LPN_PROPERTY
                    })
                    .ToList()
                    .OrderByDescending(d => d.LPN_PROPERTY == DTO.Enum.LpnProperty.List ? 1 : 0)
                    .ToList();
                // Pick the first group that still has allocation left and is not Picked, and fall
                // back to any group.
                var waitPickSku = checkSkus.FirstOrDefault(m => m.ALLOCATED_QTY > m.PICKED_QTY && m.PICK_STATUS != Convert.ToInt32(OrderStatus.Picked))
                   ?? checkSkus.FirstOrDefault();
                // When no group has work left, the configured completed location is sent as the
                // next location. If it is not configured, PICK_LOC keeps its default.
                if (waitPickSku == null || !(waitPickSku.ALLOCATED_QTY > waitPickSku.PICKED_QTY && waitPickSku.PICK_STATUS != Convert.ToInt32(OrderStatus.Picked)))
                {
                    //获取拣货库位
                    var sysLoc = db.sysobjects.Where(s => s.name == "COMPLETED_ALREADY_LOC").FirstOrDefault();
                    if (sysLoc != null)
                    {
                        resultData.skipNextLocInfo.PICK_LOC = sysLoc.value;
                    }
                }
                else
                {
                    resultData.skipNextLocInfo.PICK_LOC = waitPickSku.PICK_LOC;
                }

                resultData.skipNextLocInfo.PICK_LOC_TYPE = "10";
                // The customer comes from the fallback group even when the location was replaced
                // by the completed location.
                resultData.skipNextLocInfo.CUSTOMER_ID = waitPickSku?.CUSTOMER_ID;
                resultDataObj.skipNextSkuTask = pickLocDetailInfo.model;
                resultData.tasks = resultDataObj;
                #endregion

                return new
                {
                    success = 200,
                    code = "OK",
                    attributes = new
                    {
                        data = resultData
                    }
                };
            }
        }
#endif
        #endregion

        #region 拣货商品（否必真实的拣货）
#if CANNOT_COMPILE // never called; DbObject.Db and PickLogic3.Pick (another data framework) are written nowhere in the tree
        [Description("拣货商品（否必真实的拣货）")]
        public bool pick(List<string> whid, string pickTaskId,
           string skuId, decimal pickQty,
           string skuBarCode, string baseBinCode,
           string hbinCode, string zlz,
           string sbcode, string checkedRecDate,
           string checkedProductDate, string checkedExpirationDate,string qualityType,
           string inventoryType, string expiryReason, string issueType, string checkedLocId,
           string checkedLogicalLoc, string checkedPickLoc, string userEntryPas = "")
        {
            using (var db = DbObject.Db())
            {
                var outBool = PickLogic3.Pick(
                    whid, pickTaskId, skuId, pickQty,
                    skuBarCode, baseBinCode, hbinCode, zlz, sbcode,
                    checkedRecDate, checkedProductDate, checkedExpirationDate,qualityType,inventoryType,expiryReason,
                    issueType, checkedLocId,
                    checkedLogicalLoc, checkedPickLoc, userEntryPas);
                // Any result other than "Y" is turned into an exception that carries the error
                // message, so callers never receive false.
                if (outBool.IS_OK == "Y")
                {
                    return true;
                }
                else
                {
                    throw new Exception($"拣货过账失败，失败原因：{outBool.ERROR_MSG}");
                }
            }
        }
#endif
        #endregion
    }

}
