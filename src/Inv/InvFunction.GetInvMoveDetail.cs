/*
 * Rolls inventory query rows up into move-detail records of a caller-chosen type, and runs two
 * stock-up inventory steps for a list of records. GetInvMoveDetailAddNotGrpupByLpn groups the rows
 * in one of two ways, sums the quantity fields of each group and takes names and remarks from the
 * group's first row. It collects the results as anonymous objects, then converts them to T with a
 * JSON round trip. ProcessStockupVinventory first asks CheckNeedProcessInv whether the records
 * need inventory processing. Only if that returns true does it call
 * ProcessAchievedStockupVinventory and then ProcessReplenishmentVinventory, in that order, passing
 * both the same arguments.
 */
using AutoMapper;
using MySqlConnector;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.Filters.Ex;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.ModelEntity;
using Quantum.FrameWorkModel.Entity;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Entitys;
using SCM.WMS7.Service.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using static Dapper.SqlMapper;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvFunction : BaseService
    {
        /// <summary>
        /// 按货主、SKU、库位汇总库存记录(合并批次)，或再按LPN、箱号汇总(不合并批次)，并转换为T
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="queryDTOs"></param>
        /// <param name="isGroupLpn">是否合并批次</param>
        /// <returns></returns>
        public List<T> GetInvMoveDetailAddNotGrpupByLpn<T>(List<InvQueryDTO> queryDTOs,bool isGroupLpn)
        {
            // Held as dynamic so that both branches can add their own anonymous object shapes to
            // one list before the conversion at the end.
            var queryResults = new List<dynamic>();

            //合并批次
            if (isGroupLpn)
            {
                // When isGroupLpn is true, rows are merged across LPN and case by the three-part
                // key, which compares the owner, SKU and location values. For example, two rows
                // for owner A, SKU S and location L1 with USABLE_QTY 3 and 5 become one record
                // with USABLE_QTY 8 and COUNT_QTY 8. Dictionary keys come from distinct groups, so
                // ToDictionary cannot hit a duplicate key.
                foreach (var queryResult in queryDTOs
                    .GroupBy(g =>new {g.OWNER_ID, g.SKU_ID, g.LOC }).ToDictionary(n => n.Key, n => n.ToList()))
                {
                    // Only the group's first row supplies the SKU names, and the names on the
                    // other rows in the group are ignored.
                    var inv = queryResult.Value.FirstOrDefault();
                    if (inv != null)
                    {
                        // In this record, owner and location serve as both id and name. The user
                        // and LPN fields are "N/A" because a merged group spans several LPNs.
                        // GROUP_ID is a new GUID in "N" format, so it differs on every call.
                        // COUNT_QTY starts as the summed usable quantity.
                        queryResults.Add(new
                        {
                            GROUP_ID = Guid.NewGuid().ToString("N"),
                            USER_ID = "N/A",
                            USER_NAME = "N/A",
                            FROM_OWNER = queryResult.Key.OWNER_ID,
                            FROM_OWNER_NAME = queryResult.Key.OWNER_ID,
                            FROM_LOC = queryResult.Key.LOC,
                            FROM_LOC_NAME = queryResult.Key.LOC,
                            FROM_LPN = "N/A",
                            FROM_LPN_NAME = "N/A",
                            FROM_SKU = queryResult.Key.SKU_ID,
                            ALLOCATED_QTY = queryResult.Value.Sum(n => n.ALLOCATED_QTY),
                            USABLE_QTY = queryResult.Value.Sum(n => n.USABLE_QTY),
                            INV_QTY = queryResult.Value.Sum(n => n.INV_QTY),
                            PUTAWAY_QTY = queryResult.Value.Sum(n => n.PUTAWAY_QTY),
                            PICKED_QTY = queryResult.Value.Sum(n => n.PICKED_QTY),
                            HOLD_QTY = queryResult.Value.Sum(n => n.HOLD_QTY),
                            REMARK = inv.SKU_NAME,
                            REMARK1 = inv.SKU_NAME2,
                            REMARK2 = string.Empty,
                            REMARK3 = string.Empty,
                            REMARK4 = string.Empty,
                            REMARK5 = string.Empty,
                            REMARK6 = string.Empty,
                            REMARK7 = string.Empty,
                            REMARK8 = string.Empty,
                            REMARK9 = string.Empty,
                            REMARK10 = string.Empty,
                            UDF1 = string.Empty,
                            UDF2 = string.Empty,
                            COUNT_QTY = queryResult.Value.Sum(n => n.USABLE_QTY)
                        });
                    }
                }
            }
            else
            {
                //不合并批次
                foreach (var queryResult in queryDTOs
                  .GroupBy(g => new
                  {
                      g.OWNER_ID, g.SKU_ID, g.LOC,g.LPN_ID,g.CASE_ID
                  }).ToDictionary(n => n.Key, n => n.ToList()))
                {
                    // In this branch the key also includes LPN_ID and CASE_ID, so each LPN and
                    // case pair at a location gets its own record. The first row again supplies
                    // the descriptive fields.
                    var inv = queryResult.Value.FirstOrDefault();
                    if (inv != null)
                    {
                        // Here CASE_ID fills USER_ID and USER_NAME, and LPN_ID fills the LPN
                        // fields. From the first row, LPN_REMARK goes into REMARK2, LPN_UDF1 to
                        // LPN_UDF8 go into REMARK3 to REMARK10, and LPN_UDF9 and LPN_UDF10 go into
                        // UDF1 and UDF2.
                        queryResults.Add(new
                        {
                            GROUP_ID = Guid.NewGuid().ToString("N"),
                            USER_ID = queryResult.Key.CASE_ID,
                            USER_NAME = queryResult.Key.CASE_ID,
                            FROM_OWNER = queryResult.Key.OWNER_ID,
                            FROM_OWNER_NAME = queryResult.Key.OWNER_ID,
                            FROM_LOC = queryResult.Key.LOC,
                            FROM_LOC_NAME = queryResult.Key.LOC,
                            FROM_LPN = queryResult.Key.LPN_ID,
                            FROM_LPN_NAME = queryResult.Key.LPN_ID,
                            FROM_SKU = queryResult.Key.SKU_ID,
                            ALLOCATED_QTY = queryResult.Value.Sum(n => n.ALLOCATED_QTY),
                            USABLE_QTY = queryResult.Value.Sum(n => n.USABLE_QTY),
                            INV_QTY = queryResult.Value.Sum(n => n.INV_QTY),
                            PUTAWAY_QTY = queryResult.Value.Sum(n => n.PUTAWAY_QTY),
                            PICKED_QTY = queryResult.Value.Sum(n => n.PICKED_QTY),
                            HOLD_QTY = queryResult.Value.Sum(n => n.HOLD_QTY),
                            REMARK = inv.SKU_NAME,
                            REMARK1 = inv.SKU_NAME2,
                            REMARK2 = inv.LPN_REMARK,
                            REMARK3 = inv.LPN_UDF1,
                            REMARK4 = inv.LPN_UDF2,
                            REMARK5 = inv.LPN_UDF3,
                            REMARK6 = inv.LPN_UDF4,
                            REMARK7 = inv.LPN_UDF5,
                            REMARK8 = inv.LPN_UDF6,
                            REMARK9 = inv.LPN_UDF7,
                            REMARK10 = inv.LPN_UDF8,
                            UDF1 = inv.LPN_UDF9,
                            UDF2 = inv.LPN_UDF10,
                            COUNT_QTY = queryResult.Value.Sum(n => n.USABLE_QTY)
                        });
                    }
                }

            }

            // Serializing the anonymous objects and deserializing them as List<T> fills T from
            // fields that share its property names. Each T therefore needs properties named like
            // the fields above to receive these values.
            return JsonConvert.DeserializeObject<List<T>>(JsonConvert.JsonSerializer(queryResults, false));
        }

        /// <summary>
        /// 处理达成缺补货
        /// </summary>
        /// <param name="vinvenroryList">InvQueryDTO</param>
        /// <param name="ownerId"></param>
        /// <param name="functionType"></param>
        /// <param name="unity"></param>
        /// <param name="processFieldId"></param>
        /// <param name="skuId"></param>
        /// <param name="dicLogBusinessList"></param>
        /// <param name="businessId">业务关键字(BUSINESS_ID)</param>
        public void ProcessStockupVinventory<T>(List<T> vinvenroryList, string ownerId, string functionType, Quantum.Framework.IWmsWorkContext unity, string processFieldId,string skuId =null, Dictionary<string, List<string>> dicLogBusinessList = null,string businessId = null)
        {
            //是否需要处理库存模型
            if (CheckNeedProcessInv(vinvenroryList, ownerId, functionType, unity))
            {
                //处理达成缺补货
                ProcessAchievedStockupVinventory(vinvenroryList, ownerId, functionType, unity, processFieldId, skuId, dicLogBusinessList, businessId);
                //处理补货中库存数量
                ProcessReplenishmentVinventory(vinvenroryList, ownerId, functionType, unity, processFieldId, skuId, dicLogBusinessList, businessId);
            }
        }
    }
}
