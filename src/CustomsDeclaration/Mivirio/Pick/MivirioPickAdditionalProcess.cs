/*
 * After pick details are generated, sets STATUS "OK" on every location in the location groups
 * those details touch. InitLocation takes the distinct source LOC and target TO_LOC values and
 * looks up their location groups in the shared location list of MivirioCommonProcess. It then
 * keeps all locations of those groups, and Exceute sets the status on them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.CustomsDeclaration.Mivirio.Pick
{
    public class MivirioPickAdditionalProcess : IDataProcessor<inv_move_pick_detail>
    {
        Quantum.Framework.IWorkContext unity;
        CrudRepositoryBase repo;

       
        List<location> locations;
        MivirioCommonProcess commonProcess;
       


        public MivirioPickAdditionalProcess(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.commonProcess = unity.Resolve<MivirioCommonProcess>();
        }
        public void Exceute(List<inv_move_pick_detail> data)
        {
            InitLocation(data);
            locations.ForEach(x => { x.STATUS = "OK"; });
        }

        void InitLocation(List<inv_move_pick_detail> data)
        {
            var locs = data.Select(x => x.LOC).Distinct().ToList();
            var toLocs = data.Select(x => x.TO_LOC).Distinct().ToList();
            var groups = new List<string>();
            // A group found for both a source and a target location is added twice, which only
            // repeats an entry in the Contains check below and does not change which locations are
            // selected.
            groups.AddRange(commonProcess.AllLocations.Where(x => locs.Contains(x.LOC)).Select(x => x.LOC_GROUP).Distinct().ToList());
            groups.AddRange(commonProcess.AllLocations.Where(x => toLocs.Contains(x.LOC)).Select(x => x.LOC_GROUP).Distinct().ToList());
            locations = commonProcess.AllLocations.Where(x => groups.Contains(x.LOC_GROUP)).ToList();

        }
    }
}
