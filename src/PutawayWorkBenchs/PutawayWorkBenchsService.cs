/*
 * Finds pick routes whose location groups hold no stock and marks chosen groups with a workbench
 * task tag. GetEmptyLocGroups picks active, untagged routes of one type in the allow-receive
 * status, then checks their locations in batches for positive inventory. MarkLocGroup then tags
 * each chosen route through ILocationPickRouteService and commits once. Tagged routes have a
 * TASK_TAG, so the next search skips them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Dto;
using AutoMapper;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.Validation;
using Quantum.FrameWorkCore;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.PutawayWorkBenchs
{
    public class PutawayWorkBenchsService : IPutawayWorkBenchsService
    {
        private CrudRepositoryBase repo;
        private ILocationPickRouteService locationPickRouteService;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public PutawayWorkBenchsService(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork, ILocationPickRouteService locationPickRouteService)
        {
            this.repo = repo;
            this.unitOfWork = unitOfWork;
            this.locationPickRouteService = locationPickRouteService;
        }

        /// <summary>
        /// Returns group IDs in the order found. With qty 0 the first empty group still gets added:
        /// the count becomes 1, which is at least 0, so a list of one is returned.
        /// </summary>
        public   List<string> GetEmptyLocGroups(string type,int qty){
            var locGroupIds = new List<string>();

         // The empty TASK_TAG test leaves out routes that MarkLocGroup has already tagged.
         var   locGroupApplyIds = this.repo.GetQueryableByQuery<location_pick_route>(n => n.PICK_ROUTE_TYPE == type 
            && n.LOC_GROUP_WH_STATUS == ContainerLocation.AllowReceive.OrdinalCode()
            && n.IS_ACTIVE == "Y"
            && string.IsNullOrEmpty(n.TASK_TAG)
            
            ).Select(n => n.PICK_ROUTE_ID).ToList();

            if (locGroupApplyIds.Any())
            {
                // Route IDs are given to BatchProcess with 10; each pass of the loop takes the
                // next slice from GetProcessData until IsProcessEnd.
                var batchProcess = new Common.BatchProcess<string>(locGroupApplyIds, 10);

                while (!batchProcess.IsProcessEnd)
                {
                    var batchIds = batchProcess.GetProcessData();
                    // Pick route IDs are matched against location.LOC_GROUP, and only the group
                    // and location code are fetched.
                    var locGroups = repo.GetQueryableByQuery<location>(x => batchIds.Contains(x.LOC_GROUP)).Select(x => new { x.LOC_GROUP,x.LOC }).ToList();


                    if (locGroups.Any())
                    {
                        var locIds = locGroups.Select(x => x.LOC).ToList();

                        // Only rows with INV_QTY above 0 count, so a location whose rows are all
                        // zero is treated as empty.
                        var invLot = this.repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(x => locIds.Contains(x.LOC) && x.INV_QTY > 0)
                           .Select(x => x.LOC)
                            .ToHashSet();


                        
                        // Grouping is over the locations found, so a route with no location rows
                        // never qualifies.
                        foreach (var locGroupItem in locGroups.GroupBy(x=>x.LOC_GROUP))
                        {
                            if (!locGroupItem.Any(x => invLot.Contains(x.LOC)))
                            {
                                locGroupIds.Add(locGroupItem.Key);
                                // Once qty groups are found it returns at once, and no later
                                // batches are queried.
                                if (locGroupIds.Count >= qty)
                                {
                                    return locGroupIds;
                                }
                            }
                        }
                    }
                }

            }
            return locGroupIds;
        }

        /// <summary>
        /// 标记储位组
        /// </summary>
        public void MarkLocGroup(List<string> locGroups,string workbench,UDFSettingDTO udf)
        {

            // The UDF settings are set once and apply to every route in the loop.
            this.locationPickRouteService.SetUdf(udf);

            foreach (var id in locGroups)
            {
              
                // Init for the ID is called before SetTaskTag for that same ID.
                this.locationPickRouteService.Init(id);
 
                this.locationPickRouteService.SetTaskTag(workbench);

                
            }

            // One commit after the loop saves the tags for all groups together.
            this.unitOfWork.Commit();
        }





    }
}
