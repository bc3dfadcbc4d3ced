/*
 * Runs a counting pass (type FST or REC) over scanned count lines, grouped by count order, and
 * returns one SyncResult per order handled. Each order gets its own child work-context scope,
 * repository and unit of work, so orders are committed one at a time. Within an order, scans with
 * an existing line ID update the matching detail rows, and first-pass scans with LINE_ID 0 become
 * new detail rows built from current inventory. The order header status is then rolled up from the
 * detail statuses, the matching stage row gets its start and end times, and the scope commits.
 * GetSaveList turns scans into edit DTOs for this flow.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore.Internal;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.CommonModels.DTO;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Config;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.OutBound;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.ValueChange;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OutBound.Check;
using SCM.WMS7.Service.ShareMoudel;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;


namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// Z车盘点执行
        /// </summary>
        public List<SyncResult> ZCExecInvCount(List<ZCInvCountScanPara> scanInfo, string type)
        {
            List<SyncResult> result = new List<SyncResult>() { };
            var user = UserContext.GetLoginUser();
            // The warehouse config is resolved once and passed by ref into every child container
            // created in the loop.
            WHConfigQueryDTO whConfig = pubunity.Resolve<WHConfigQueryDTO>();

            // Each group is keyed by INVCOUNT_ID, so one count order's scans are always saved
            // together in one scope.
            var scangrop = scanInfo.GroupBy(g => g.INVCOUNT_ID);
            // Both property lists are matched by name later, so a DTO property is copied only when
            // the entity has a property of the same name. The prefix test also matches IC_DUDF10.
            var exceptdudf = typeof(SaveInvCountDetailEditDTO).GetProperties().Where(s => s.Name.StartsWith("IC_DUDF"));
            var invloudf = typeof(inv_count_detail).GetProperties().Where(s => s.Name.StartsWith("IC_DUDF"));
            
            foreach (var item in scangrop)
            {
                // Each order gets a fresh container, so its repository and unit of work see and
                // commit only that order's changes.
                using (IWorkContextScope childScope = UnityTool.GetCreateChildContainer(ref whConfig))
                {
                    IWmsWorkContext unity = childScope.WorkContext as IWmsWorkContext;

                    CrudRepositoryBase dao = unity.Resolve<CrudRepositoryBase>();
                    UnitOfWork<scmwmsContext> uow = unity.Resolve<UnitOfWork<scmwmsContext>>();

                    //验证盘点单
                    var invcount = dao.GetByID<inv_count>(item.Key);
                    // An unknown order adds a failure result and goes on to the next group; it
                    // does not stop the whole call.
                    if (invcount == null)
                    {
                        result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format(C.R("InvInfoService_000690"), item.Key) });
                        continue;
                    }
                    List<SaveInvCountDetailEditDTO> updatelist = new List<SaveInvCountDetailEditDTO>();
                    List<SaveInvCountDetailEditDTO> addlist = new List<SaveInvCountDetailEditDTO>();

                    List<inv_count_detail> savelist = new List<inv_count_detail>();

                    // Only a first pass may create lines: FST scans with LINE_ID 0 are additions.
                    // In a REC pass such scans are put on neither list.
                    if (type == InvCountType.FST)
                    {
                        addlist.AddRange(GetSaveList(item.Where(w => w.LINE_ID == 0).ToList(), type));
                    }
                    // Scans with a positive LINE_ID are updates in both passes. Scans with a
                    // negative LINE_ID are ignored.
                    updatelist.AddRange(GetSaveList(item.Where(w => w.LINE_ID > 0).ToList(), type));

                    // Only details of the current pass type are loaded, so first and second pass
                    // lines never mix in the matching or in the status rollup.
                    var invcountdetails = dao.GetByQuery<inv_count_detail>(q => q.INVCOUNT_ID == item.Key && q.INVCOUNT_DETAIL_TYPE == type);
                    savelist.AddRange(invcountdetails);


                    //循环更新
                    if (updatelist.Any())
                    {
                        #region 更新
                        var lineids = updatelist.Select(s => s.LINE_ID).ToList();
                        var lpnids = updatelist.Select(s => s.LPN_ID).ToList();
                        // This narrows the candidates to rows whose line ID or LPN appears in the
                        // scans. The exact match below then depends on the pass.
                        var newupdatelist = invcountdetails.Where(q => lineids.Contains(q.LINE_ID) || lpnids.Contains(q.LPN_ID)).ToList();
                        foreach (var updateitem in updatelist)
                        {
                            var saveitem = (inv_count_detail)null;
                            // A first pass matches by LINE_ID and a recount matches by LPN_ID. In
                            // both cases the row must still be New or in progress for that pass,
                            // so a line already counted in the pass cannot be counted again.
                            if (type == InvCountType.FST)
                            {
                                //一盘验证ID
                                saveitem = newupdatelist.FirstOrDefault(f => f.LINE_ID == updateitem.LINE_ID && (f.INVCOUNT_STATUS_SC == InvCountStatus.New || f.INVCOUNT_STATUS_SC == InvCountStatus.InCounting));
                            }
                            else if (type == InvCountType.REC)
                            {
                                //二盘扫描LPN盘点
                                saveitem = newupdatelist.FirstOrDefault(f => f.LPN_ID == updateitem.LPN_ID && (f.INVCOUNT_STATUS_SC == InvCountStatus.New || f.INVCOUNT_STATUS_SC == InvCountStatus.InRecounting));
                            }

                            if (saveitem != null)
                            {
                                foreach (var proitem in exceptdudf)
                                {
                                    PropertyInfo changecol = invloudf.FirstOrDefault(f => f.Name == proitem.Name);
                                    if (changecol != null)
                                    {
                                        object value = proitem.GetValue(updateitem, null);
                                        // Null or empty scan values leave the stored value as it
                                        // is. Other values are written as strings whatever their
                                        // source type.
                                        if (value != null && value.ToString() != String.Empty)
                                        {
                                            changecol.SetValue(saveitem, value.ToString());
                                        }
                                    }
                                }
                                if (!String.IsNullOrEmpty(updateitem.IS_DIFF))
                                {
                                    saveitem.IS_DIFF = updateitem.IS_DIFF;
                                }

                                if (type == InvCountType.FST)
                                {
                                    // A first-pass line is marked as different when LOC differs
                                    // from IC_DUDF3, or either field pair differs after
                                    // zero-padding to two characters. For example "5" and "05"
                                    // count as equal, but "5" and "06" set IS_DIFF to Y. Otherwise
                                    // IS_DIFF keeps the scanned value.
                                    if (saveitem.LOC != saveitem.IC_DUDF3 || saveitem.IC_DUDF1.PadLeft(2, '0') != saveitem.IC_DUDF4.PadLeft(2, '0') || saveitem.IC_DUDF2.PadLeft(2, '0') != saveitem.IC_DUDF5.PadLeft(2, '0'))
                                    {
                                        saveitem.IS_DIFF = "Y";
                                    }
                                    saveitem.INVCOUNT_STATUS_SC = InvCountStatus.Counted;
                                }

                                if (type == InvCountType.REC)
                                {
                                    // A recount compares IC_DUDF3 to IC_DUDF5 against IC_DUDF6 to
                                    // IC_DUDF8 with the same two-character zero padding.
                                    if (saveitem.IC_DUDF3 != saveitem.IC_DUDF6 || saveitem.IC_DUDF4.PadLeft(2, '0') != saveitem.IC_DUDF7.PadLeft(2, '0') || saveitem.IC_DUDF5.PadLeft(2, '0') != saveitem.IC_DUDF8.PadLeft(2, '0'))
                                    {
                                        saveitem.IS_DIFF = "Y";
                                    }
                                    saveitem.INVCOUNT_STATUS_SC = InvCountStatus.Recounted;
                                }

                                // The counted quantity is AVAILABLE_QTY when it is above zero.
                                // Otherwise, when it is null or 0, INV_QTY is used.
                                saveitem.COUNT_QTY = (saveitem.AVAILABLE_QTY ?? 0) > 0 ? saveitem.AVAILABLE_QTY : saveitem.INV_QTY;
                                saveitem.COUNTED_BY = user.UserID;
                                saveitem.COUNTED_DATE = DateTime.Now;
                                saveitem.AutoFillModelData(unity);
                            }
                            else
                            {
                                // When a scan matches no row, the call returns at once with this
                                // failure. This order is not committed, later orders are not
                                // processed, and earlier orders stay committed.
                                result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format(C.R("InvInfoService_000691"), (!String.IsNullOrEmpty(updateitem.LPN_ID) ? updateitem.LPN_ID : updateitem.LINE_ID.ToString())) });
                                return result;
                            }
                        }
                        #endregion
                    }

                    //循环新增
                    if (addlist.Any())
                    {
                        #region 新增

                        var lpnlist = addlist.Select(s => s.LPN_ID).Distinct().ToList();

                        // Only inventory rows with a positive quantity can supply data for a new
                        // line.
                        var newinv = dao.GetByQuery<vinventory>(q => lpnlist.Contains(q.LPN_ID) && q.INV_QTY > 0);


                        var ComAdd = new List<inv_count_detail>() { };
                        // New line IDs continue after the highest existing ID of this pass type,
                        // or start at 1. For example, an existing maximum of 7 gives 8, 9 and so
                        // on. The counter only advances when a line is added, so skipped scans
                        // leave no gaps.
                        var maxlineid = 1m;

                        if (invcountdetails.Any())
                        {
                            maxlineid = invcountdetails.Max(m => m.LINE_ID) + 1;
                        }
                        foreach (var newitem in addlist)
                        {
                            // When one LPN has several inventory rows, the one with the largest
                            // AVAILABLE_QTY is used. A scan whose LPN has no positive inventory is
                            // skipped and reports no error.
                            var firstlowinv = newinv.Where(w => w.LPN_ID == newitem.LPN_ID)
                                .OrderByDescending(o => o.AVAILABLE_QTY)
                                .FirstOrDefault();
                            if (firstlowinv != null)
                            {
                                // Inventory data is mapped onto the scanned DTO. The line is then
                                // flagged as added, without overage, and different, and it is set
                                // to Counted before it becomes an entity.
                                var map = CommonMethod.MapData<vinventory, SaveInvCountDetailEditDTO>(firstlowinv, newitem, null, "", false, false, false, false);
                                map.LINE_ID = maxlineid;
                                map.IS_ADD = "Y";
                                map.IS_WITHOUT_OVERAGE = "Y";
                                map.IS_DIFF = "Y";
                                map.INVCOUNT_STATUS_SC = InvCountStatus.Counted;
                                ComAdd.Add(WmsAutoMapper.Mapper.Map<SaveInvCountDetailEditDTO, inv_count_detail>(map));
                                maxlineid++;
                            }
                        }
                        if (ComAdd.Any())
                        {
                            ComAdd.ForEach(f =>
                            {
                                // User fields taken over from the mapping are cleared before the
                                // current user and time are set and the model fields are filled.
                                CommonMethod.ClearInDtoUserInfo(f);
                                f.COUNTED_BY = user.UserID;
                                f.COUNTED_DATE = DateTime.Now;
                                f.AutoFillModelData(unity);
                            });
                            savelist.AddRange(ComAdd);

                            // New lines go into savelist so the status rollup includes them, and
                            // into the context so the commit inserts them.
                            uow.DataContext.inv_count_detail.AddRange(ComAdd);
                        }
                        #endregion
                    }







                    // The header status is set from the distinct detail statuses. All Recounted
                    // gives Recounted. A mix that contains Recounted gives InRecounting. All
                    // Counted gives Counted. A mix with Counted but no Recounted gives InCounting.
                    // Any other case, such as all New or no details, leaves the header unchanged.
                    var statuslist = savelist.Select(s => s.INVCOUNT_STATUS_SC).Distinct().ToList();
                    if (statuslist.Count == 1 && statuslist.First() == InvCountStatus.Recounted)
                    {
                        invcount.INVCOUNT_STATUS_SC = InvCountStatus.Recounted;
                    }
                    else
                    {
                        //任意单号二盘明细存在成功，标记为INREC--PASS
                        if (statuslist.Count > 1 && savelist.Any(w => w.INVCOUNT_STATUS_SC == InvCountStatus.Recounted))
                        {
                            invcount.INVCOUNT_STATUS_SC = InvCountStatus.InRecounting;
                        }
                        else if (statuslist.Count == 1 && statuslist.First() == InvCountStatus.Counted)
                        {
                            invcount.INVCOUNT_STATUS_SC = InvCountStatus.Counted;
                        }
                        else if (statuslist.Count > 1)
                        {
                            if (savelist.Any(w => w.INVCOUNT_STATUS_SC == InvCountStatus.Counted))
                            {
                                invcount.INVCOUNT_STATUS_SC = InvCountStatus.InCounting;
                            }
                        }
                    }

                    // These stage rows hold the start and end time of each counting stage for this
                    // order.
                    var o_invcountstatus = dao.GetByQuery<inv_count_status>(q => q.ORDER_ID == item.Key && q.STATUS != InvCountStatus.New);

                    if (type == InvCountType.FST)
                    {
                        var invprocs = o_invcountstatus.FirstOrDefault(f => f.STATUS == InvCountStatus.Counted);
                        if (invprocs != null)
                        {
                            // The start time is set only on the first execution, when it is null
                            // or DateTime.MinValue, so repeated scans keep the first start time.
                            invprocs.EXECUTE_B_DATE = invprocs.EXECUTE_B_DATE != null && invprocs.EXECUTE_B_DATE != DateTime.MinValue ? invprocs.EXECUTE_B_DATE : DateTime.Now;
                            // The end time is stamped only once the header has reached Counted or
                            // a later status. This relies on the status values being ordered.
                            if (invcount.INVCOUNT_STATUS_SC >= InvCountStatus.Counted)
                            {
                                invprocs.EXECUTE_E_DATE = DateTime.Now;
                            }
                            AutoFillModelData(invprocs, true);
                        }
                    }
                    else if (type == InvCountType.REC)
                    {
                        var invprocs = o_invcountstatus.FirstOrDefault(f => f.STATUS == InvCountStatus.Recounted);
                        if (invprocs != null)
                        {
                            invprocs.EXECUTE_B_DATE = invprocs.EXECUTE_B_DATE != null && invprocs.EXECUTE_B_DATE != DateTime.MinValue ? invprocs.EXECUTE_B_DATE : DateTime.Now;
                            if (invcount.INVCOUNT_STATUS_SC >= InvCountStatus.Recounted)
                            {
                                invprocs.EXECUTE_E_DATE = DateTime.Now;
                            }
                            AutoFillModelData(invprocs, true);
                        }
                    }
                    // The commit saves the updated details, the new lines, the header and the
                    // stage row of this order together.
                    uow.Commit();
                    result.Add(new SyncResult() { IS_OK = "Y", ERROR_MSG = string.Format(C.R("InvInfoService_000650")) });
                }
            }
            return result;
        }

        /// <summary>
        /// Each scan is projected into an edit DTO tagged with the pass type, with INV_QTY set to
        /// 0. LINE_ID, LPN and the ten IC_DUDF fields are carried over as given.
        /// </summary>
        private List<SaveInvCountDetailEditDTO> GetSaveList(List<ZCInvCountScanPara> saveList, string type)
        {
            return saveList.Select(s => new SaveInvCountDetailEditDTO()
            {
                INVCOUNT_ID = s.INVCOUNT_ID,
                LINE_ID = s.LINE_ID,
                SKU_ID = s.SKU_ID,
                INVCOUNT_DETAIL_TYPE = type,
                INV_QTY = 0,
                LOC = s.LOC,
                LPN_ID = s.LPN_ID,
                CASE_ID = s.CASE_ID,
                OWNER_ID = s.OWNER_ID,
                IS_DIFF = s.IS_DIFF,
                IC_DUDF1 = s.IC_DUDF1,
                IC_DUDF2 = s.IC_DUDF2,
                IC_DUDF3 = s.IC_DUDF3,
                IC_DUDF4 = s.IC_DUDF4,
                IC_DUDF5 = s.IC_DUDF5,
                IC_DUDF6 = s.IC_DUDF6,
                IC_DUDF7 = s.IC_DUDF7,
                IC_DUDF8 = s.IC_DUDF8,
                IC_DUDF9 = s.IC_DUDF9,
                IC_DUDF10 = s.IC_DUDF10,
            }).ToList();
        }


        /// <summary>
        /// Returns "alias.field" for the first type in the dictionary that has a property with
        /// exactly this name. When more than one type matches, the dictionary's enumeration order
        /// decides which alias is used. For example, a matching type mapped to "t" and the field
        /// "LINE_ID" give "t.LINE_ID".
        /// </summary>
        private string GetDbField(string field, Dictionary<Type, string> typeDic)
        {
            foreach (var item in typeDic)
            {
                if (item.Key.GetProperties().FirstOrDefault(f => field == f.Name) != null)
                {
                    return string.Format("{0}.{1}", item.Value, field);
                }
            }
            // An empty string means no type in the dictionary has a property with that name.
            return string.Empty;
        }
    }
}
