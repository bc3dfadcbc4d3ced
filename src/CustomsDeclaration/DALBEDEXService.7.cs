/*
 * Builds today's storage-utilization report: one row per location and SKU, plus a final summary
 * row. GetLocUtilization reads stock rows that have positive quantity under the caller's SQL
 * filter. It loads level-4 pack details from the current warehouse and from the warehouses listed
 * in fromWhids, then divides each group's stock quantity by its pack quantity to get occupied LPNs
 * against the location's MAX_LPN_QTY. GetGroupInfo totals those rows into the summary row, which
 * goes last. Any exception is logged and yields an empty list.
 */
using Autofac;
using Newtonsoft.Json;
using Quantum.Applications.Common;
using Quantum.Applications.Common.Models;
using Quantum.Applications.Utils;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.SubAPI;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.SParameter;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.RoleManage.IService.Proxy;
using SCM.RoleManage.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.TestCase;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {
        public List<inv_loc_middle> GetLocUtilization(string fromWhids,string sqlWhere)
        {
            var middles = new List<inv_loc_middle>();
            try
            {
                var currentWH = _unity.Resolve<RoleManage.DTO.WHConfigQueryDTO>();
                var userInfo = UserContext.GetLoginUser(); string date = DateTime.Now.ToString("yyyy-MM-dd");
                SearchParameters parameter = new SearchParameters();
                // Only one page of up to 9999 stock rows is read, so rows beyond that are left out
                // of every total.
                parameter.PageInfo.PageSize = 9999;
                parameter.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "INV_QTY",
                    Method = QueryMethod.Gt,
                    Value = 0
                });
                LogEx.LogInfo("sqlWhere:" + sqlWhere);
                var invs = _repo.GetByPage<vinv_lot_loc_lpn_case>(parameter, sqlWhere).ToList();
                // Only SKU_IDs starting with "2" take part in the grouping and pack lookups that
                // follow.
                invs = invs.FindAll(d => d.SKU_ID.StartsWith("2"));
                //货位总托数
                var locs = _repo.GetByQuery<location>(a => a.IS_ACTIVE == "Y" && a.MAX_LPN_QTY != null && a.MAX_LPN_QTY! > 0);
                // This capacity covers every active location with a positive MAX_LPN_QTY,
                // including empty ones, and it becomes the summary row's denominator.
                var maxLpnQty = locs.Sum(d => d.MAX_LPN_QTY);
                //查询仓配置表
                var whInfo=new List<WHConfigListQueryDTO>();
                var whInfos = new List<WHConfigQueryDTO>();
                // When fromWhids is null or empty, whInfo stays empty, so no remote pack query
                // runs and every group falls back to the current warehouse's packs.
                if (!string.IsNullOrEmpty(fromWhids))
                {
                    // RemoveEmptyEntries makes "A,,B" yield just A and B.
                    var whs = fromWhids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
                    SearchParameters sp = new SearchParameters();
                    sp.QueryModel.Items.Add(new ConditionItem()
                    {
                        Field = "IS_ACTIVE",
                        Method = QueryMethod.Eq,
                        Value = "Y",
                    });
                    sp.QueryModel.Items.Add(new ConditionItem()
                    {
                        Field = "WH_ID",
                        Method = QueryMethod.In,
                        Value = whs.ToArray()
                    });
                    whInfos = UserInfoServiceProxy.GetInstance().GetWHConfigData(sp);
                    if (whInfos != null && whInfos.Count > 0)
                    {
                        // Child config lists of all returned parent configs are flattened into
                        // whInfo; parents with null or empty lists add nothing.
                        whInfos.ForEach(d =>
                        {
                            if (d != null && d.WhConfigList != null && d.WhConfigList.Count > 0)
                            {
                                whInfo.AddRange(d.WhConfigList);
                            }
                        });
                    }
                }
                //储位,商品
                var invgrps = invs.GroupBy(d => new { d.LOC, d.SKU_ID});
                Dictionary<string, List<pack_detail>> dicPacks = new Dictionary<string, List<pack_detail>>();
                var receiptIDs = invs.Select(d => d.RECEIPT_ID).Distinct();
                // Only receipts whose R_UDF12 is "整托" are loaded, so stock from any other receipt
                // finds no vendor name and uses the current warehouse's packs.
                var receipts = _repo.GetByQuery<v_receipt_list>(a => receiptIDs.Contains(a.RECEIPT_ID) && a.R_UDF12 == "整托");
                var whcodes = receipts.FindAll(inv => !string.IsNullOrEmpty(inv.VENDOR_NAME) && inv.VENDOR_NAME.Length > 2).Select(d => d.VENDOR_NAME).Distinct();
                var packIDs = invs.Select(d => d.SKU_ID).Distinct();
                // The first three characters of a vendor name act as a warehouse code matched
                // against LOGIC_ORZ_CODE; names of three or fewer characters were excluded above.
                foreach (var whcode in whcodes.Select(d=>d.Substring(0, 3)).Distinct().ToList())
                {
                    string sql = "SELECT * FROM " + "{0}" + ".PACK_DETAIL WHERE PACK_ID IN ('{1}') AND PACK_LEVEL='4'";
                    // Backslashes and single quotes in each SKU id are doubled, and the ids are
                    // joined with "','" so they fill the IN ('...') list.
                    string skuids = string.Join("','", packIDs.Select(s => s.Replace("\\", "\\\\").Replace("'", "''")));
                    var whconfig = whInfo.Where(a => a.LOGIC_ORZ_CODE == whcode).FirstOrDefault();
                    if(whconfig!=null)
                    {
                        // The WH_DATABASE of the parent config that shares the matched child's
                        // WH_GID becomes the prefix: for "X" the query reads FROM X.PACK_DETAIL.
                        var sqlwheres = string.Format(sql, whInfos.Where(a => a.WH_GID == whconfig!.WH_GID).FirstOrDefault().WH_DATABASE, skuids);
                        LogEx.LogInfo("SQL:"+sqlwheres);
                        var packdetail = this._repo.SqlQuery<pack_detail>(sqlwheres, null);
                        dicPacks.Add(whcode, packdetail);
                    }
               
                }
                var packs = _repo.GetByQuery<pack_detail>(a => packIDs.Contains(a.PACK_ID) && a.PACK_LEVEL == "4");
               
                dicPacks.Add(currentWH.WH_GID, packs);
                foreach (var invgrp in invgrps)
                {
                    pack_detail packDetail = new pack_detail();
                    decimal? divNum = 0;
                    // The group's first stock row supplies WH_ID, OWNER_ID and SKU_NAME for the
                    // output row.
                    var inv = invs.Where(a => a.SKU_ID == invgrp.Key.SKU_ID && a.LOC == invgrp.Key.LOC).FirstOrDefault();
                    var whCode = "";
                    //商品对应包装
                    var name = receipts.Where(d => d.RECEIPT_ID == inv.RECEIPT_ID && !string.IsNullOrEmpty(d.VENDOR_NAME)).FirstOrDefault()?.VENDOR_NAME;
                    if (!string.IsNullOrEmpty(name)&&name.Length>2)
                    {
                        whCode = name.Substring(0, 3);
                        var config = whInfo.Where(a => a.LOGIC_ORZ_CODE == whCode).FirstOrDefault();
                        if (config != null)
                        {
                            packDetail = dicPacks[whCode].Where(d => d.PACK_ID == inv.SKU_ID).FirstOrDefault();
                        }
                    }
                    // The code falls back when no remote pack matched, including when the remote
                    // pack list has no entry for this SKU.
                    if (string.IsNullOrEmpty(packDetail?.PACK_ID))
                    {
                        packDetail = dicPacks[currentWH.WH_GID].Where(d => d.PACK_ID == inv.SKU_ID).FirstOrDefault();
                    }
                    // Groups with no pack, a null PACK_QTY or a zero PACK_QTY add no row, so they
                    // are also absent from the summary totals.
                    if (packDetail != null && packDetail.PACK_QTY != null)
                    {
                        if (packDetail.PACK_QTY != 0 )
                        {
                            divNum = packDetail.PACK_QTY;
                            // Example: 130 units at PACK_QTY 40 give 3.25; a negative PACK_QTY
                            // gives 0.
                            divNum = divNum > 0 ? decimal.Divide(invs.Where(a => a.SKU_ID == invgrp.Key.SKU_ID && a.LOC == invgrp.Key.LOC).Sum(i => i.INV_QTY), divNum.Value) : 0;
                            // When no active location matches, the nullable Sum returns 0 and the
                            // proportion becomes "0.00%".
                            var lpn = locs.Where(a => a.LOC == inv.LOC).ToList().Sum(l => l.MAX_LPN_QTY);
                            var lpn_proportion = lpn > 0 ? (divNum / lpn).ToString() : "0.00%";
                            if (lpn > 0 && !string.IsNullOrEmpty((divNum / lpn).ToString()))
                            {
                                // "P" multiplies by 100 and shows two decimals in the current
                                // culture: 3.25 over 4 LPNs gives "81.25%".
                                lpn_proportion = ((divNum / lpn).Value).ToString("P");
                            }
                            else
                            {
                                lpn_proportion = "0.00%";
                            }
                            // OCCUPIED_QTY rounds the divided quantity up, so 3.25 counts as 4
                            // occupied LPNs.
                            middles.Add(new inv_loc_middle
                            {
                                ID = Guid.NewGuid().ToString(),
                                WH_ID = inv.WH_ID,
                                YEAR_MONTH_DAY = date,
                                LOC = inv.LOC,
                                OWNER_ID = inv.OWNER_ID,
                                SKU_ID = inv.SKU_ID,
                                SKU_NAME = inv.SKU_NAME,
                                INV_QTY = invs.Where(a => a.SKU_ID == invgrp.Key.SKU_ID && a.LOC == invgrp.Key.LOC).Sum(i => i.INV_QTY),
                                LPN_QTY = lpn,
                                OCCUPIED_QTY = Math.Ceiling(divNum == null ? 0 : divNum.Value),
                                LPN_PROPORTION = lpn_proportion,
                                UPDATED_DATE = DateTime.Now,
                                UPDATED_BY = userInfo.UserName,
                                CREATED_BY = userInfo.UserName,
                                CREATED_DATE = DateTime.Now,
                            });
                        }
                    }

                }
                var groupInfo = GetGroupInfo(middles, maxLpnQty);
              
                // The summary row, with null LOC and SKU, is always the last element.
                middles.Add(groupInfo);
                return middles;
                
            }
            catch (Exception ex) 
            {
                // An empty list returned here looks the same to callers as a report with no data.
                LogEx.LogInfo(C.R("货位利用率出错"+ ex.Message + ex.InnerException));
                return new List<inv_loc_middle>();
            }
        }

        public inv_loc_middle GetGroupInfo(List<inv_loc_middle> middles, decimal? maxLpnQty)
        {
            inv_loc_middle middle = new inv_loc_middle();
            middle.ID = Guid.NewGuid().ToString();
            // First throws when middles is empty; inside GetLocUtilization that is caught, so no
            // qualifying group means an empty result, not a lone summary row.
            middle.WH_ID = middles.First().WH_ID;
            middle.YEAR_MONTH_DAY = middles.First().YEAR_MONTH_DAY;
            middle.LOC = null;
            middle.OWNER_ID = middles.First().OWNER_ID;
            middle.SKU_ID = null;
            middle.SKU_NAME = null;
            middle.INV_QTY = middles.Sum(i => i.INV_QTY);
            // The denominator is the total capacity of all active locations, not just the occupied
            // ones.
            middle.LPN_QTY = maxLpnQty;
            middle.OCCUPIED_QTY = middles.Sum(i => i.OCCUPIED_QTY);
            // Example: 30 occupied over 120 capacity gives 0.25, which is formatted as "25.00%".
            var num = middle.OCCUPIED_QTY / middle.LPN_QTY;
            middle.LPN_PROPORTION = (num!).Value.ToString("P");
            middle.UPDATED_DATE = DateTime.Now;
            middle.UPDATED_BY = middles.First().CREATED_BY;
            middle.CREATED_BY = middles.First().CREATED_BY;
            middle.CREATED_DATE = DateTime.Now;
            return middle;
        }
    }

}
