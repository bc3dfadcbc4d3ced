/*
 * Moves serial-number inventory rows from one pallet (LPN) to another as an add-on step of a move
 * pick. Init stores the source pallet, the target pallet and the serial list, and Exceute must be
 * called after it. Exceute loads the source rows for those serials and checks them against the
 * rows already on the target pallet through CheckSame. It then rewrites each row's LPN_ID and
 * updates the row through the injected repository. A null or empty serial list makes the whole
 * step do nothing.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility.Assert;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache.PlasticBag;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DocumentNoRule;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.Cartonization;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.SerialNo;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.Online.Automation;
using SCM.WMS7.Service.Online.MergeSplitPick;
using SCM.WMS7.Service.Online.OwnerHandler;
using SCM.WMS7.Service.Online.TaskExecute;
using SCM.WMS7.Service.Online.TaskExecute.BaseTask;
using SCM.WMS7.Service.TraceMonitor.Contracts;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using static SCM.WMS7.Service.Common.Cache.CacheCustomFieldData;

namespace SCM.WMS7.Service.CustomsDeclaration.CALVINIX
{
    public class SerialLpnMoveAdditionalProcess : IDataProcessor<inv_move_pick_detail>
    {
        private IWmsWorkContext _unity;
        private CrudRepositoryBase repo;

        /// <summary>
        /// Per-move state written by Init and read by Exceute, so one instance holds a single
        /// pending move at a time.
        /// </summary>
        private string fromLpnId;
        private string toLpnId;
        private List<string> serialNos;
        private UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public SerialLpnMoveAdditionalProcess(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitofWorkWrap)
        {
            this._unity = unity;
            this.repo = repo;
            this.unitofWorkWrap = unitofWorkWrap;
        }

        /// <summary>
        /// Must run before Exceute, because Exceute reads only these fields.
        /// </summary>
        public void Init(string fromLpnId, string toLpnId, List<string> serialNos)
        {
            this.fromLpnId = fromLpnId;
            this.toLpnId = toLpnId;
            this.serialNos = serialNos;
        }

        public void Exceute(List<inv_move_pick_detail> data)
        {
            if (serialNos == null || !serialNos.Any())
            {
                return;
            }
            //获取来源托盘库存
            var fromInvs = repo.GetByQuery<inv_serial>(x => fromLpnId == x.LPN_ID && serialNos.Contains(x.SERIAL_NO), true);
            // Only rows on the source pallet whose SERIAL_NO is in the list are loaded. The result
            // goes to CheckListExists with a not-found message naming the source pallet.
            fromInvs.CheckListExists(Tips.NODATA, C.R("托盘" + fromLpnId + "库存序列号不存在，请检查!"));

            //获取目标托盘库存
            var toInvs = repo.GetByQuery<inv_serial>(x => toLpnId == x.LPN_ID, true);
            //检查目标托盘和来源托盘上的货品是否完全相同
            this.CheckSame(fromInvs, toInvs);
            // Every loaded row is moved by setting its LPN_ID to the target pallet.
            // AutoFillModelData runs on each row before the row is passed to Update.
            foreach (var model in fromInvs)
            {
                model.LPN_ID = toLpnId;
                new BaseService().AutoFillModelData(model);
                repo.Update(model);
            }
        }

        /// <summary>
        /// 检查目标托盘和来源托盘上的货品是否完全相同
        /// </summary>
        /// <param name="fromInvs"></param>
        /// <param name="toInvs"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckSame(List<inv_serial> fromInvs, List<inv_serial> toInvs)
        {
            // A target pallet with no serial rows accepts any source SKU, so no check is made.
            if (toInvs == null || !toInvs.Any())
            {
                return;
            }
            var eqData = fromInvs.Select(x => x.SKU_ID).Distinct().ToList();
            var eqData1 = toInvs.Select(x => x.SKU_ID).Distinct().ToList();

            // Each side must hold exactly one distinct SKU_ID. For example, source {A} against
            // target {A, B} fails here even though A appears on both.
            if(eqData.Count > 1 || eqData1.Count > 1)
            {
                throw new BusinessException(C.R("托盘的序列号货品不唯一,请检查!"));
            }

            // With one SKU on each side, the two must be equal: source {A} onto target {B} fails,
            // while source {A} onto target {A} passes.
            if (eqData.FirstOrDefault() != eqData1.FirstOrDefault())
            {
                throw new BusinessException(C.R("来源托盘和目标托盘的序列号货品不相同,请检查!"));
            }
        }
    }
}
