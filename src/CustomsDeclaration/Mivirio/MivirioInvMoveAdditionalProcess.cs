/*
 * Runs on newly created move pick details: it can hold the location groups they touch, and it
 * flags every detail for device task creation. Holding is switched on through SetHoldLoc and is
 * off by default, so without that call only the flag is set.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Mivirio
{
    /// <summary>
    /// 创建移动单关闭整盘货位
    /// </summary>
    public class MivirioInvMoveAdditionalProcess : IDataProcessor<inv_move_pick_detail>
    {
        IWorkContext unity;
        CrudRepositoryBase repo;
        BaseService baseService;
        bool isHoldLoc;
        MivirioCommonProcess commonProcess;

        public MivirioInvMoveAdditionalProcess(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.baseService = unity.Resolve<BaseService>();
            this.commonProcess = unity.Resolve<MivirioCommonProcess>();
        }
        public void SetHoldLoc(bool _isHoldLoc)
        {
            isHoldLoc = _isHoldLoc;
        }
        public void Exceute(List<inv_move_pick_detail> data)
        {
            // Both source and target locations count, so a move from group G1 to G2 marks every
            // location of G1 and G2 in the cached commonProcess.AllLocations as InvMoveUse, with
            // fields filled by AutoFillModelData.
            if (isHoldLoc)
            {
                List<string> locs = data.Select(x => x.LOC).Distinct().ToList();
                List<string> toLocs = data.Select(x => x.TO_LOC).Distinct().ToList();
                List<string> groups = new List<string>();
               
                groups.AddRange(commonProcess.AllLocations.Where(x => locs.Contains(x.LOC)).Select(x => x.LOC_GROUP).Distinct().ToList());
                groups.AddRange(commonProcess.AllLocations.Where(x => toLocs.Contains(x.LOC)).Select(x => x.LOC_GROUP).Distinct().ToList());

                commonProcess.AllLocations.Where(x => groups.Contains(x.LOC_GROUP)).ForEach(item => {
                    item.STATUS = "InvMoveUse";
                    baseService.AutoFillModelData(item);
                });
            }
            // Runs whether or not locations were held.
            data.ForEach(item =>
            {
                item.IS_CREATE_DEVICE_TASK = "Y";
                baseService.AutoFillModelData(item);

            });
        }
    }
}
