/*
 * Exceute reserves locations for an inventory count and tags the affected containers. Init must
 * run first because it supplies the count header, detail rows and launch locations that Exceute
 * reads from its fields. Exceute resolves the destination location from the first move detail. It
 * then sets every location in that location's group, plus every launch location, to "InvCountUse".
 * Last, it labels each container named in the launch details with the destination group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.CustomsDeclaration.Mivirio
{
    public class MivirioInvCountAdditionalProcess : ICommandProcessor<List<InvMoveDetailEditDTO>>
    {
        CrudRepositoryBase repo;
        IWorkContext unity;

        string putdownPort;

        /// <summary>
        /// Set only by Init; Exceute reads these three fields and assumes Init has already run.
        /// </summary>
        inv_count invCount;

        List<v_inv_count_detail> launchDetails;

        List<location> launchLocations;

        public MivirioInvCountAdditionalProcess(IWorkContext _unity)
        {
            unity = _unity;
            repo = unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// Stores the references as given; the lists are not copied.
        /// </summary>
        public void Init(inv_count _invCount, List<v_inv_count_detail> _launchDetails, List<location> _launchLocations)
        {
            invCount = _invCount;
            launchDetails = _launchDetails;
            launchLocations = _launchLocations;
        }

        public void Exceute(List<InvMoveDetailEditDTO> details)
        {
            BaseService baseService = unity.Resolve<BaseService>();
            baseService.AutoFillModelData(invCount);

            // Only the first detail's TO_LOC is used, so later details with other destinations do
            // not affect which group is reserved.
            location location = repo.GetByID<location>(details.FirstOrDefault()?.TO_LOC);
            if (location == null)
            {
                // An empty details list also ends here, because no location can be found for it.
                throw new BusinessException("未找到至货位的货位组");
            }

            var locs = launchLocations.Select(x => x.LOC).Distinct().ToList();

            //更新货位和组货位需要下架的状态为盘点中,后续通过同货位组的货位来限制货位上架
            repo.GetByQuery<location>(x => x.LOC_GROUP == location.LOC_GROUP || locs.Contains(x.LOC), true, false).ForEach(x =>
            {
                x.STATUS = "InvCountUse";
                baseService.AutoFillModelData(x);
            });

            //获取容器明细
            var lpnIds = launchDetails.Select(x => x.LPN_ID).Distinct().ToList();
            repo.GetByIDs<lpn>(x => x.LPN_ID, lpnIds, false).ForEach(x =>
            {
                x.LPN_UDF5 = "盘点下架";
                // Storing the destination group on the container ties it to the locations reserved
                // above.
                x.LPN_UDF6 = location.LOC_GROUP;
                baseService.AutoFillModelData(x);
            });
        }
    }
}
