/*
 * Chooses a free "ZeroCare" putaway location for a lot and SKU, and batch-deletes receipt serial
 * details by LPN within one warehouse. The location search reads lot attributes, active pick
 * routes, stock, locations and move-pick details through one repository. It first picks candidate
 * location groups, then narrows them to non-DOCK ZeroCare locations, removes any already named as
 * a move target, and returns the first by logical order. The delete resolves its repository and
 * unit of work from a container scoped to the warehouse and commits there.
 */
using Autofac;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Common.Processor.Customized.Jalvovik;
using SCM.WMS7.Service.Resources.WebAPI;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Returns the chosen location code, or null when no candidate remains.
        /// </summary>
        private string GetZeroLpnLoc(string lot, string skuid)
        {
            string external_lot = string.Empty;
            List<string> lprlist = new List<string>();

            // Stays true while the candidate groups come from existing stock; set false only when
            // that stock gives no group and the pick-route fallback is used.
            bool isNeedSameData = true;

            var repository = unity.Resolve<CrudRepositoryBase>();
            var lotentity = repository.GetByQuery<lot_attribute>(x => x.LOT == lot).FirstOrDefault();
            var calc = unity.Resolve<CalcPutawayLocProcessor>();
            external_lot = lotentity?.EXTERNAL_LOT;
            // These active pick route IDs are used later both as location codes and directly as
            // location group values.
            lprlist = repository.GetByQuery<location_pick_route>(z => z.IS_ACTIVE == "Y").Select(x => x.PICK_ROUTE_ID).ToList();

            // Existing stock of this SKU with the lot's external lot and a positive quantity; a
            // missing lot attribute leaves external_lot null.
            var vin = repository.GetByQuery<vinventory>(z => z.EXTERNAL_LOT == external_lot && z.SKU_ID == skuid && z.INV_QTY > 0);
            var impdlocs = vin.Select(x => x.LOC).ToList();
            var impdloc = repository.GetByQuery<location>(z => impdlocs.Contains(z.LOC));

            // Stock flagged as not same-SKU or not same-lot decides the groups; otherwise a
            // pending move-pick for this SKU and lot does.
            List<vinventory> samenoneList = vin.Where(x => x.IS_SAME_SKU == "N" || x.IS_SAME_LOT == "N").ToList();
            List<string> samedata = new List<string>();
            List<string> locgrouplist = new List<string>();
            if (samenoneList != null && samenoneList.Count > 0)
            {
                samedata = samenoneList.Select(x => x.LOC).ToList();
                locgrouplist = impdloc.Where(x => samenoneList.Any(a => a.LOC == x.LOC)).Select(x => x.LOC_GROUP).ToList();
                // None of the flagged stock matched a location row, so fall back to the pick-route
                // values and switch to the stricter filtering below.
                if (locgrouplist.Count == 0)
                {
                    locgrouplist = lprlist;
                    isNeedSameData = false;
                }

            }
            else
            {
                var sameloc = repository.GetByQuery<inv_move_pick_detail>(x => x.SKU_ID == skuid && x.LOT == lot).FirstOrDefault();
                if (sameloc != null)
                {
                    // Holds a single null entry when the move target is not among the stock
                    // locations, which then matches no group.
                    locgrouplist = new List<string> { impdloc.FirstOrDefault(x => x.LOC == sameloc.TO_LOC)?.LOC_GROUP };
                }
                else
                {
                    locgrouplist = lprlist;
                }
            }
            // In fallback mode, drop any group whose non-DOCK pick-route locations hold stock or
            // are a pending move target.
            if (!isNeedSameData)
            {
                var locloda = repository.GetByQuery<location>(x => lprlist.Contains(x.LOC) && x.ZONE_ID != "DOCK").ToList();
                var loclocda2 = locloda.Select(x => x.LOC);
                var vinlocda = repository.GetByQuery<vinventory>(x => loclocda2.Contains(x.LOC)).Select(x => x.LOC).ToList();
                var locgroupList = locloda.FindAll(x => vinlocda.Contains(x.LOC)).Select(x => x.LOC_GROUP);
                locgrouplist = locgrouplist.Except(locgroupList).ToList();
                var impddata = repository.GetByQuery<inv_move_pick_detail>(x => x.TO_LOC != null).Select(x => x.TO_LOC).ToList();
                var locgroupa = locloda.FindAll(x => impddata.Contains(x.LOC)).Select(x => x.LOC_GROUP);
                locgrouplist = locgrouplist.Except(locgroupa).ToList();
            }

            // Candidates are locations in the chosen groups outside zone DOCK whose category is
            // "ZeroCare".
            var loda = repository.GetByQuery<location>(z => locgrouplist.Contains(z.LOC_GROUP) && z.ZONE_ID != "DOCK" && z.LOC_CATEGORY_SC == "ZeroCare");
            List<string> nullloc = loda.Select(x => x.LOC).Distinct().ToList();
            if (isNeedSameData)
            {
                // Locations already named as a TO_LOC on any move-pick detail are taken out.
                var numloc = repository.GetByQuery<inv_move_pick_detail>(x => x.TO_LOC != null).Select(x => x.TO_LOC).ToList();
                nullloc = nullloc.Except(numloc).ToList();
            }
            if (nullloc == null)
            {

                var locloc = repository.GetByQuery<location>(x => lprlist.Contains(x.LOC) && x.ZONE_ID != "DOCK").Select(x => x.LOC).ToList();
                var loclocda = repository.GetByQuery<vinventory>(x => locloc.Contains(x.LOC)).Select(x => x.LOC).ToList();
                var nn = locloc.Except(loclocda).ToList();
                var numloc = repository.GetByQuery<inv_move_pick_detail>(x => x.TO_LOC != null).ToList();
                foreach (var item in nn)
                {
                    if (numloc.FirstOrDefault(x => x.TO_LOC == item) == null)
                    {
                        nullloc.Add(item);
                    }
                }

            }
            // Ordering by PT_LOGICAL_LOC makes the lowest logical location win; an empty list
            // yields null.
            var lprlocpdai = loda.Where(x => nullloc.Contains(x.LOC)).OrderBy(x => x.PT_LOGICAL_LOC).Select(x => x.LOC).ToList();
            return lprlocpdai.FirstOrDefault();
        }
        /// <summary>
        /// 根据LPN批量删除收货序列号明细
        /// </summary>
        public void DeteleReceiptSerialDetailByLpn(string whGid, List<string> lpnIds)
        {
            // The child container is built for the given warehouse and disposed when the block
            // ends.
            using (var workContextScope = UnityTool.GetCreateChildContainer(whGid))
            {
                var repository = workContextScope.Resolve<CrudRepositoryBase>();
                var unitOfWork = workContextScope.Resolve<UnitOfWork<scmwmsContext>>();
                // Deletes every serial detail whose LPN_ID is in lpnIds; an empty list matches
                // nothing.
                repository.BatchDelete<receipt_serial_detail>(a => lpnIds.Contains(a.LPN_ID));

                // Commit runs within the same scope, after the delete.
                unitOfWork.Commit(true);
            }
        }
    }
}
