/*
 * Turns received-goods history rows into new putaway lines for one receipt. Both methods take the
 * same path: resolve repositories from the work context, load the receipt named by the first input
 * row, drop rows that fail the owner's quality rule, reload the remaining rows by GUID, and build
 * one putaway line per row. Lines are numbered after the receipt's highest existing line. Each
 * source row is flagged as generated, the new lines are added to the caller's unit of work, one
 * post event is logged per line, and the receipt's putaway status is recomputed from new and
 * existing lines.
 */
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.NormalCommon;
using Quantum.FrameWorkCore.NormalCommon.EnumEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.ConvertValue;
using SCM.Contract.WMS7.MessageDTO;
using SCM.RoleManage.DTO;
using SCM.RoleManage.DTO.Common;
using SCM.RoleManage.ServiceIF;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction : BaseService
    {
        /// <summary>
        /// 根据接受数据创建上架单信息(上架单汇总视图的上架执行功能每次做完修改数据后刷新列表数据,需调用此功能自动生成剩余的需上架的商品信息)
        /// </summary>
        /// <param name="rdhlist">接受数据</param>
        /// <returns></returns>
        public List<putaway_detail> CreatePutawayDetail(List<receipt_detail_history> rdhlist, IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork)
        {
            // Nothing here calls a save, so the new lines, the flagged history rows and the
            // changed receipt status stay pending on the caller's unit of work until the caller
            // commits.
            var _receiptRepository = unity.Resolve<CrudRepository<Model.Models.receipt>>();
            var _pdRep = unity.Resolve<CrudRepository<putaway_detail>>();
            var _rdhrep = unity.Resolve<CrudRepository<receipt_detail_history>>();
            MessageTool message = unity.Resolve<MessageTool>();
            message.RegisterStandardPostEventCode(StandardPostEventCode.IN_POST_CREATE_PUTAWAY_DETAIL);
            List<putaway_detail> list = new List<putaway_detail>();
            // The whole batch is taken to belong to the receipt of the first row, so rdhlist must
            // hold at least one row and its rows should share one RECEIPT_ID.
            string id = rdhlist[0].RECEIPT_ID;
            var receipt = _receiptRepository.GetByID(id);
            // An unknown receipt stops the call with a BusinessException before any row is
            // filtered, built or flagged.
            if (receipt == null)
                throw new BusinessException(C.R("AssetsManager_000018"));
            //作业设置
            owner_work_setting setting = CacheMethod.GetSetting("SYS-10008", receipt.OWNER_ID, unity);
            //账套
            if (setting != null && setting.VALUE == "Y")
            {
                //强制合格，只接收外观检合格
                rdhlist = rdhlist.Where(d => d.SKU_PROPERTY == "OK").ToList();
            }
            else
            {
                //账套中启用了IQC判断商品质检属性
                rdhlist = ValidationInRdhFilter(unity, rdhlist);
            }
            // fiexs holds every putaway line already stored for this receipt; it drives both the
            // line numbering and the status recomputation at the end.
            var fiexs = _pdRep.GetByQuery(d => d.RECEIPT_ID == id, true);
            decimal master = (fiexs == null || fiexs.Count == 0) ? 0 : fiexs.Max(d => d.LINE_ID);
            // Only GUIDs of rows that passed the quality filter are kept. With SYS-10008 set to
            // "Y", only SKU_PROPERTY "OK" rows survive; otherwise ValidationInRdhFilter decides.
            // The rows are then reloaded by these GUIDs, so lines are built from the repository's
            // rows and any GUID with no stored match yields no line.
            var guids = rdhlist.Select(s => s.GUID).ToList();//名细ID列表
            //写时复制rdhlist
            var rdhlist2 = _rdhrep.GetByQuery(q => guids.Contains(q.GUID), true);
            // The order of the reloaded rows decides which row receives which line number.
            foreach (var item in rdhlist2)
            {
                // The line starts as New with PUTAWAY_QTY 0, and FROM_TABLE plus FROM_GUID point
                // back to the source history row. The three totals are unit values times
                // RECEIVED_QTY: GROSS_WGT 2.5 with RECEIVED_QTY 4 gives TOTAL_GROSS_WGT 10.
                putaway_detail pd = new putaway_detail
                {
                    WH_ID = item.WH_ID,
                    RECEIPT_ID = item.RECEIPT_ID,
                    LINE_ID = ++master,
                    RECEIPT_LINE_ID = item.RECEIPT_LINE_ID,
                    FROM_GUID = item.GUID,
                    FROM_TABLE = "RECEIPT_DETAIL_HISTORY",
                    PT_STATUS_SC = ProcessStatus.New,
                    OWNER_ID = item.OWNER_ID,
                    SKU_OWNER_ID = item.SKU_OWNER_ID,
                    SKU_ID = item.SKU_ID,
                    SKU_NAME = item.SKU_NAME,
                    PACK_ID = item.PACK_ID,
                    UOM_ID = item.UOM_ID,
                    EA_UOM_ID = item.EA_UOM_ID,
                    PACK_QTY = item.PACK_QTY,
                    RECEIVED_QTY = item.RECEIVED_QTY,
                    PUTAWAY_QTY = 0,
                    LOT = item.LOT,
                    KEY_LOT = item.KEY_LOT,
                    LOC = item.LOC,
                    LPN_ID = item.LPN_ID,
                    CASE_ID = item.CASE_ID,
                    LOT_ATTR01 = item.LOT_ATTR01,
                    LOT_ATTR02 = item.LOT_ATTR02,
                    LOT_ATTR03 = item.LOT_ATTR03,
                    LOT_ATTR04 = item.LOT_ATTR04,
                    LOT_ATTR05 = item.LOT_ATTR05,
                    LOT_ATTR06 = item.LOT_ATTR06,
                    LOT_ATTR07 = item.LOT_ATTR07,
                    LOT_ATTR08 = item.LOT_ATTR08,
                    LOT_ATTR09 = item.LOT_ATTR09,
                    LOT_ATTR10 = item.LOT_ATTR10,
                    LOT_ATTR11 = item.LOT_ATTR11,
                    LOT_ATTR12 = item.LOT_ATTR12,
                    LOT_ATTR13 = item.LOT_ATTR13,
                    LOT_ATTR14 = item.LOT_ATTR14,
                    LOT_ATTR15 = item.LOT_ATTR15,
                    LOT_ATTR16 = item.LOT_ATTR16,
                    LOT_ATTR17 = item.LOT_ATTR17,
                    LOT_ATTR18 = item.LOT_ATTR18,
                    LOT_ATTR19 = item.LOT_ATTR19,
                    LOT_ATTR20 = item.LOT_ATTR20,
                    LOT_ATTR21 = item.LOT_ATTR21,
                    LOT_ATTR22 = item.LOT_ATTR22,
                    LOT_ATTR23 = item.LOT_ATTR23,
                    LOT_ATTR24 = item.LOT_ATTR24,
                    LOT_ATTR25 = item.LOT_ATTR25,
                    LOT_ATTR26 = item.LOT_ATTR26,
                    LOT_ATTR27 = item.LOT_ATTR27,
                    LOT_ATTR28 = item.LOT_ATTR28,
                    LOT_ATTR29 = item.LOT_ATTR29,
                    LOT_ATTR30 = item.LOT_ATTR30,
                    FACTORY_CODE = item.FACTORY_CODE,
                    STORAGE_LOCATION = item.STORAGE_LOCATION,
                    EXTERNAL_LOT = item.EXTERNAL_LOT,
                    PRODUCE_DATE = item.PRODUCE_DATE,
                    EXPIRE_DATE = item.EXPIRE_DATE,
                    SKU_PROPERTY = item.SKU_PROPERTY,
                    RECEIPT_DATE = item.RECEIPT_DATE,
                    VENDOR_ID = item.VENDOR_ID,
                    VOLUME = item.VOLUME,
                    GROSS_WGT = item.GROSS_WGT,
                    NET_WGT = item.NET_WGT,
                    TOTAL_GROSS_WGT = item.GROSS_WGT * item.RECEIVED_QTY,
                    TOTAL_NET_WGT = item.NET_WGT * item.RECEIVED_QTY,
                    TOTAL_VOLUME = item.VOLUME * item.RECEIVED_QTY,
                    UNIT_PRICE = item.UNIT_PRICE
                };
                AutoFillModelData(pd);
                list.Add(pd);
                // Setting IS_GENERATE_PT to "Y" and updating the row records that this history row
                // now has a putaway line.
                item.IS_GENERATE_PT = "Y";
                _rdhrep.Update(item);
            }
            // If filtering or the reload left no rows, nothing is added, no event is logged, the
            // receipt status is left as it was, and an empty list is returned.
            if (list.Count > 0)
            {
                // CheckQty is given the whole batch before any line is added to the context.
                CommonMethod.CheckQty(list);
                // The lines are added straight to the caller's data context rather than through
                // _pdRep.
                _unitofWork.DataContext.putaway_detail.AddRange(list);
                list.ForEach(f =>
                {
                    // One standard post event per new line, mapped to PutawayDetailMessageDTO and
                    // passed with that line's RECEIPT_ID.
                    message.SaveStandardPostEventLog(Mapper.Map<putaway_detail, PutawayDetailMessageDTO>(f), f.RECEIPT_ID);
                });
                // The receipt status is derived from the distinct non-closed statuses of the new
                // lines plus those of the lines already stored.
                List<int> status = list.Select(s => s.PT_STATUS_SC).Distinct().Where(w => w != CommonStatus.Closed).ToList();
                status.AddRange(fiexs.Select(s => s.PT_STATUS_SC).Distinct().Where(w => w != CommonStatus.Closed).ToList());
                status = status.Distinct().ToList();
                // More than one distinct value means mixed progress, so the receipt becomes
                // Processing. For example, new lines at New plus an existing open line in another
                // status gives two values. If every existing line is closed or there are none,
                // only the new lines' status remains and the receipt takes it.
                receipt.PT_STATUS_SC = status.Count > 1 ? PutawayStatus.Processing : status.First();

            }
            // Only the lines built in this call are returned, not the existing ones in fiexs.
            return list;
        }

        /// <summary>
        /// 根据接受数据创建上架单信息
        /// </summary>
        /// <param name="rdhlist"></param>
        /// <returns></returns>
        public List<putaway_detail> CreatePutaway(List<receipt_detail_history> rdhlist, IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork)
        {
            // Follows the same flow as CreatePutawayDetail, with three differences: an explicit
            // empty-input check, event-code registration after the quality filter, and a fallback
            // reload through UnitOfWorkWrap when the repository query finds nothing.
            var _receiptRepository = unity.Resolve<CrudRepository<Model.Models.receipt>>();
            var _pdRep = unity.Resolve<CrudRepository<Model.Models.putaway_detail>>();
            var _rdhrep = unity.Resolve<CrudRepository<receipt_detail_history>>();
            List<putaway_detail> list = new List<putaway_detail>();
            //获取上下文件
            UnitOfWorkWrap<scmwmsContext> uow = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            WHConfigQueryDTO curretSetting = unity.Resolve<WHConfigQueryDTO>();
            MessageTool message = unity.Resolve<MessageTool>();
            // Empty input is rejected with the same message key used for a missing receipt, before
            // the first row is indexed.
            if (rdhlist.Count <= 0)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
            // The first row's RECEIPT_ID stands for the whole batch, so all rows should share it.
            string id = rdhlist[0].RECEIPT_ID;
            var receipt = _receiptRepository.GetByID(id);
            if (receipt == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
            //作业设置
            owner_work_setting setting = CacheMethod.GetSetting("SYS-10008", receipt.OWNER_ID, unity);
            // With owner setting SYS-10008 equal to "Y", only rows whose SKU_PROPERTY is "OK" go
            // on; otherwise ValidationInRdhFilter decides which rows remain.
            if (setting != null && setting.VALUE == "Y")
            {
                //强制合格
                rdhlist = rdhlist.Where(d => d.SKU_PROPERTY == "OK").ToList();
            }
            else
            {
                //账套中启用了IQC判断商品质检属性
                rdhlist = ValidationInRdhFilter(unity, rdhlist);
            }
            message.RegisterStandardPostEventCode(StandardPostEventCode.IN_POST_CREATE_PUTAWAY_DETAIL);
            var fiexs = _pdRep.GetByQuery(d => d.RECEIPT_ID == id, true);
            // Line numbers continue from the highest existing LINE_ID, or from 0 when the receipt
            // has no putaway lines yet.
            decimal master = (fiexs == null || fiexs.Count == 0) ? 0 : fiexs.Max(d => d.LINE_ID);
            // GUIDs of the rows that survived filtering; rows are reloaded by these so the lines
            // are built from stored data.
            var guids = rdhlist.Select(s => s.GUID).ToList();//名细ID列表
            //写时复制rdhlist
            var rdhlist2 = _rdhrep.GetByQuery(q => guids.Contains(q.GUID), true);
            // When the repository query returns null or nothing, the same GUIDs are queried
            // through the wrapped unit of work. If that also finds nothing, the loop builds no
            // lines.
            if (rdhlist2 == null || !rdhlist2.Any())
            {
                rdhlist2 = uow.GetByQuery<receipt_detail_history>(p => guids.Contains(p.GUID));
            }
            foreach (var item in rdhlist2)
            {
                // The copy and the totals match CreatePutawayDetail: the line starts as New,
                // PUTAWAY_QTY 0, and each total is the unit value times RECEIVED_QTY.
                putaway_detail pd = new putaway_detail
                {
                    WH_ID = item.WH_ID,
                    RECEIPT_ID = item.RECEIPT_ID,
                    LINE_ID = ++master,
                    RECEIPT_LINE_ID = item.RECEIPT_LINE_ID,
                    FROM_GUID = item.GUID,
                    FROM_TABLE = "RECEIPT_DETAIL_HISTORY",
                    PT_STATUS_SC = ProcessStatus.New,
                    OWNER_ID = item.OWNER_ID,
                    SKU_OWNER_ID = item.SKU_OWNER_ID,
                    SKU_ID = item.SKU_ID,
                    SKU_NAME = item.SKU_NAME,
                    PACK_ID = item.PACK_ID,
                    UOM_ID = item.UOM_ID,
                    EA_UOM_ID = item.EA_UOM_ID,
                    PACK_QTY = item.PACK_QTY,
                    RECEIVED_QTY = item.RECEIVED_QTY,
                    PUTAWAY_QTY = 0,
                    LOT = item.LOT,
                    KEY_LOT = item.KEY_LOT,
                    LOC = item.LOC,
                    LPN_ID = item.LPN_ID,
                    CASE_ID = item.CASE_ID,
                    LOT_ATTR01 = item.LOT_ATTR01,
                    LOT_ATTR02 = item.LOT_ATTR02,
                    LOT_ATTR03 = item.LOT_ATTR03,
                    LOT_ATTR04 = item.LOT_ATTR04,
                    LOT_ATTR05 = item.LOT_ATTR05,
                    LOT_ATTR06 = item.LOT_ATTR06,
                    LOT_ATTR07 = item.LOT_ATTR07,
                    LOT_ATTR08 = item.LOT_ATTR08,
                    LOT_ATTR09 = item.LOT_ATTR09,
                    LOT_ATTR10 = item.LOT_ATTR10,
                    LOT_ATTR11 = item.LOT_ATTR11,
                    LOT_ATTR12 = item.LOT_ATTR12,
                    LOT_ATTR13 = item.LOT_ATTR13,
                    LOT_ATTR14 = item.LOT_ATTR14,
                    LOT_ATTR15 = item.LOT_ATTR15,
                    LOT_ATTR16 = item.LOT_ATTR16,
                    LOT_ATTR17 = item.LOT_ATTR17,
                    LOT_ATTR18 = item.LOT_ATTR18,
                    LOT_ATTR19 = item.LOT_ATTR19,
                    LOT_ATTR20 = item.LOT_ATTR20,
                    LOT_ATTR21 = item.LOT_ATTR21,
                    LOT_ATTR22 = item.LOT_ATTR22,
                    LOT_ATTR23 = item.LOT_ATTR23,
                    LOT_ATTR24 = item.LOT_ATTR24,
                    LOT_ATTR25 = item.LOT_ATTR25,
                    LOT_ATTR26 = item.LOT_ATTR26,
                    LOT_ATTR27 = item.LOT_ATTR27,
                    LOT_ATTR28 = item.LOT_ATTR28,
                    LOT_ATTR29 = item.LOT_ATTR29,
                    LOT_ATTR30 = item.LOT_ATTR30,
                    FACTORY_CODE = item.FACTORY_CODE,
                    STORAGE_LOCATION = item.STORAGE_LOCATION,
                    EXTERNAL_LOT = item.EXTERNAL_LOT,
                    PRODUCE_DATE = item.PRODUCE_DATE,
                    EXPIRE_DATE = item.EXPIRE_DATE,
                    SKU_PROPERTY = item.SKU_PROPERTY,
                    RECEIPT_DATE = item.RECEIPT_DATE,
                    VENDOR_ID = item.VENDOR_ID,
                    VOLUME = item.VOLUME,
                    GROSS_WGT = item.GROSS_WGT,
                    NET_WGT = item.NET_WGT,
                    TOTAL_GROSS_WGT = item.GROSS_WGT * item.RECEIVED_QTY,
                    TOTAL_NET_WGT = item.NET_WGT * item.RECEIVED_QTY,
                    TOTAL_VOLUME = item.VOLUME * item.RECEIVED_QTY,
                    UNIT_PRICE = item.UNIT_PRICE
                };
                AutoFillModelData(pd);
                list.Add(pd);
                // Flags the source row so it is recorded as already turned into a putaway line.
                item.IS_GENERATE_PT = "Y";
                _rdhrep.Update(item);
            }
            // With no lines built, nothing is added or logged and the receipt status is left
            // unchanged.
            if (list.Count > 0)
            {
                CommonMethod.CheckQty(list);
                _unitofWork.DataContext.putaway_detail.AddRange(list);
                list.ForEach(f =>
                {
                    message.SaveStandardPostEventLog(Mapper.Map<putaway_detail, PutawayDetailMessageDTO>(f), f.RECEIPT_ID);
                });
                // Distinct non-closed statuses from new and existing lines decide the receipt
                // status: more than one gives Processing, and a single one is copied as is.
                List<int> status = list.Select(s => s.PT_STATUS_SC).Distinct().Where(w => w != CommonStatus.Closed).ToList();
                status.AddRange(fiexs.Select(s => s.PT_STATUS_SC).Distinct().Where(w => w != CommonStatus.Closed).ToList());
                status = status.Distinct().ToList();
                receipt.PT_STATUS_SC = status.Count > 1 ? PutawayStatus.Processing : status.First();

            }

            // Returns just the newly built lines; an empty list when no row passed filtering or
            // none was found.
            return list;
        }
    }
}
