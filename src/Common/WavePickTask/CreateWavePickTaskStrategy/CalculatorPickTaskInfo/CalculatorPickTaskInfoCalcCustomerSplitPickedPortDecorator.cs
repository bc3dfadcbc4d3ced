/*
 * Gives each customer of a wave a grid port, but only when the template's IS_SORTER_ASSIGNED flag
 * is "Y". Customers listed in the template's active sorter rule take that rule's port directly.
 * Each remaining customer is placed in the zone that holds most of its converge locations. Within
 * that zone, customers are spread over free type "30" grid ports, largest volume first, and each
 * extra customer goes to the least loaded port. Customers whose zone has no port are finally
 * spread over all ports already used, and a BusinessException is raised unless every customer ends
 * up with an assignment.
 */
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Core;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CustomerOrderSimilarity;
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac.Util;
namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo
{
    /// <summary>
    /// 均摊客户拣选口
    /// </summary>
    public class CalculatorPickTaskInfoCalcCustomerSplitPickedPortDecorator : CalculatorPickTaskInfoDecorator
    {
        /// <summary>
        /// Stays null until Decorator runs with a valid template, so CustomerSplitPickedPorts
        /// returns null when sorter assignment is off.
        /// </summary>
        private List<wave_pick_task_customer_split> customerSplitPickedPorts;
        /// <summary>
        /// Paging state shared between calls of GetLocConverges: built on the first call, then
        /// moved one page further on each later call.
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters locConvergesSearch;

        public CalculatorPickTaskInfoCalcCustomerSplitPickedPortDecorator(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }
        
        public override List<wave_pick_task_customer_split> CustomerSplitPickedPorts
        {
            get { return customerSplitPickedPorts; }
        }

        /// <summary>
        /// Does nothing, and leaves the result list unset, unless the template enables sorter
        /// assignment.
        /// </summary>
        protected override void Decorator()
        {
            if (!IsValid())
            {
                return;
            }
            CalcCustomerSplitPickedPort();
        }

        /// <summary>
        /// Fixed rule assignments are added first, and volume balancing runs only for customers the
        /// rule did not cover.
        /// </summary>
        private void CalcCustomerSplitPickedPort()
        {
            var customerIds = GetDetailGroupCustomer().Keys.ToList();
            customerSplitPickedPorts = new List<wave_pick_task_customer_split>();
            customerSplitPickedPorts.AddRange(GetCustomerSetting(customerIds));
            // Comparing counts skips balancing when the rule already produced one entry per
            // customer.
            if (customerSplitPickedPorts.Count != customerIds.Count)
            {
                // Only customer ids not yet present in the list are balanced, so a customer with a
                // rule port is never given a second port.
                customerSplitPickedPorts.AddRange(CalcAverageVolume(customerIds.Except(customerSplitPickedPorts.Select(n => n.CUSTOMER_ID)).ToList()));
            }
            // The final check compares counts only, so any customer left without a port makes the
            // whole step fail.
            CheckAllCusomerHasSplitPickedPort(customerIds);
        }

        private void CheckAllCusomerHasSplitPickedPort(List<string> customerIds)
        {
            if (customerIds.Count!=customerSplitPickedPorts.Count)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("WavePickTask_CreateWavePickTaskStrategy_000066"));//WavePickTask_CreateWavePickTaskStrategy_000066 10.均摊拣选口失败,系统内没有找到符合要求的客户组拣选口!
            }
        }
        
        /// <summary>
        /// Returns an empty list when the template has no sorter rule or that rule is not active
        /// ("Y"). Each rule detail for one of the wave's customers becomes one assignment, with
        /// SORTING_PORT turned into the port id string.
        /// </summary>
        private List<wave_pick_task_customer_split> GetCustomerSetting(List<string> customerIds)
        {
            var customerSplitPickedPorts=new List<wave_pick_task_customer_split>();
            if (!string.IsNullOrEmpty(Template.SORTER_RULE))
            {
                if (Repo.Get<sorter_rule>(n => n.SORTER_RULE_ID == Template.SORTER_RULE && n.IS_ACTIVE == "Y") != null)
                {
                    var sorterRuleDetails = Repo.GetByQuery<sorter_rule_detail>(n => n.SORTER_RULE_ID == Template.SORTER_RULE&&customerIds.Contains(n.CUSTOMER_ID));
                    foreach (var sorterRuleDetail in sorterRuleDetails)
                    {
                        customerSplitPickedPorts.Add(new wave_pick_task_customer_split()
                        {
                            GUID = CommonMethod.GenerateGUID(),
                            WAVE_ID = Wave.WAVE_ID,
                            CUSTOMER_ID = sorterRuleDetail.CUSTOMER_ID,
                            GRID_PORT_ID = sorterRuleDetail.SORTING_PORT.ToString()
                        });
                    }
                }
            }
            return customerSplitPickedPorts;
        }

        /// <summary>
        /// Returns an empty list when no customer converge locations are known, which leaves those
        /// customers unassigned and makes the count check throw.
        /// </summary>
        private List<wave_pick_task_customer_split> CalcAverageVolume(List<string> customerIds)
        {
            if (CustomerLocConverges == null || CustomerLocConverges.Count == 0)
            {
                return new List<wave_pick_task_customer_split>();
            }
            var locConverges = CustomerLocConverges.Where(n => customerIds.Contains(n.CUSTOMER_ID)).ToList();
            var locConvergeIds = locConverges.Select(n => n.LOC_CONVERGE).ToList();
            aimo.RegisterIds(locConvergeIds);
            // Loads the location rows of the converge locations, since each location row carries
            // the ZONE_ID used to group customers.
            var locs = Repo.GetByQuery<location>(n => locConvergeIds.Contains(n.LOC), true);
            var customerLocConvergesMap = locConverges.GroupBy(n => n.CUSTOMER_ID);
            var zoneCustomerMap = GetZoneCustomerMap(locs, customerLocConvergesMap);
            // Candidate ports must be of type "30", have status New and serve at least one zone,
            // and they are ordered by id so filling is repeatable.
            var customerSplitPickedPorts = Repo.GetQueryableByQuery<grid_port>(n =>
             n.GRID_PORT_TYPE == "30" && n.STATUS == SCM.WMS7.DTO.Enum.GridPortStatus.New && !string.IsNullOrEmpty(n.GRID_PORT_ZONE_ID)).OrderBy(n => n.GRID_PORT_ID).ToList();
            return CalcAverageVolume(zoneCustomerMap, customerSplitPickedPorts);
        }

        /// <summary>
        /// Ports are first grouped under each zone that has customers. Each zone is then filled on
        /// its own, and the loads per port are carried from zone to zone in one shared map.
        /// </summary>
        private List<wave_pick_task_customer_split> CalcAverageVolume(Dictionary<string, List<string>> zoneCustomerMap, List<grid_port> splitPickedPorts)
        {
            var splitSorter = new List<wave_pick_task_customer_split>();
            var splitPickedPortVolumAllZoneMap = new Dictionary<grid_port, decimal>();//拣选口总的货量         
            var splitPickedPortSameZoneMap = new Dictionary<string, List<grid_port>>();//同区域的拣选口         
            foreach (var splitPickedPort in splitPickedPorts)
            {
                // GRID_PORT_ZONE_ID may list several zones separated by commas, so one port can
                // serve and be filled by more than one zone.
                var zoneIds = splitPickedPort.GRID_PORT_ZONE_ID.Split(',');
                foreach (var zone in zoneIds)
                {
                    if (zoneCustomerMap.ContainsKey(zone))
                    {
                        if (!splitPickedPortSameZoneMap.ContainsKey(zone))
                        {
                            splitPickedPortSameZoneMap.Add(zone, new List<grid_port>());
                        }
                        splitPickedPortSameZoneMap[zone].Add(splitPickedPort);
                    }

                }
            }
            var zoneIdNotInGridPortZoneIds = new List<string>();
            if (zoneCustomerMap.Count != splitPickedPortSameZoneMap.Count)
            {
                // Despite its name, this list collects the customer ids of every zone that no port
                // serves, to be spread out at the end.
                zoneIdNotInGridPortZoneIds = zoneCustomerMap.Keys.Except(splitPickedPortSameZoneMap.Keys).ToArray().SelectMany(n => zoneCustomerMap[n]).ToList();
            }
            // Throws only when no customer zone matches any port at all; a partial match goes on
            // and uses the fallback below.
            CheckZoneHasGridPort(zoneCustomerMap.Keys.ToList(), splitPickedPortSameZoneMap.Keys.ToList());
            var customerVolumMap = GetPickTaskCustomerVolume();
            foreach (var customerLocConverIdMap in splitPickedPortSameZoneMap)
            {
                var customerIds = zoneCustomerMap[customerLocConverIdMap.Key];
                // Customers are sorted by volume, largest first, so the biggest customers get
                // their own ports before balancing starts.
                var customerVolumes=customerIds.Select(n=>new Tuple<string, decimal>(n, customerVolumMap[n])).OrderByDescending(n=>n.Item2).ToList();
                var gridPorts = customerLocConverIdMap.Value;
                // A port shared with an earlier zone is taken out of the shared map by the call
                // and comes back in its result, so Add does not meet a duplicate key and the port
                // keeps its earlier load.
                var temSplitPickedPortVolumAllZoneMap=        CalcAverageVolume(splitSorter,splitPickedPortVolumAllZoneMap, gridPorts, customerVolumes);
                foreach (var pickedPortVolumeMap in temSplitPickedPortVolumAllZoneMap)
                {
                    splitPickedPortVolumAllZoneMap.Add(pickedPortVolumeMap.Key,pickedPortVolumeMap.Value);
                }
            }
            if (zoneIdNotInGridPortZoneIds.Count > 0)
            {
                var zoneIdNotInGridPortZoneCustomerVolums = zoneIdNotInGridPortZoneIds.Select(n => new Tuple<string, decimal>(n, customerVolumMap[n])).OrderByDescending(n => n.Item2).ToList();
                // The fallback balances the leftover customers over every port used so far, each
                // starting from its current load; the returned map is not needed here.
                CalcAverageVolume(splitSorter, splitPickedPortVolumAllZoneMap, splitPickedPortVolumAllZoneMap.Keys.ToList(), zoneIdNotInGridPortZoneCustomerVolums);
            }
            return splitSorter;
        }


        /// <summary>
        /// Fills one group of ports and returns their loads. Ports are visited by id, and each one
        /// not already loaded takes the next customer in the list; a port already loaded moves its
        /// load into the local map without taking a customer. Remaining customers then go one by
        /// one to the port with the smallest load. Example: ports P1, P2 and volumes 50, 30, 20, 10
        /// give P1=50, P2=30; 20 goes to P2 (50); at 50/50 the stable OrderBy keeps P1 first, so 10
        /// goes to P1 (60).
        /// </summary>
        private Dictionary<grid_port, decimal> CalcAverageVolume(List<wave_pick_task_customer_split> splitSorter, Dictionary<grid_port, decimal> splitPickedPortVolumeAllZoneMap, List<grid_port> customerSplitPickedPorts,List<Tuple<string,decimal>> customerVolums)
        {
            var temSplitPickedPortVolumeAllZoneMap = new Dictionary<grid_port, decimal>();
            var flag = 0;//填充客户数量
            foreach (var customerSplitPickedPort in customerSplitPickedPorts.OrderBy(n=>n.GRID_PORT_ID).ToArray())
            {
                // Once every customer is placed, later ports are left untouched and stay in the
                // shared map for later zones.
                if (flag >= customerVolums.Count)
                {
                    break;
                }
                if (splitPickedPortVolumeAllZoneMap.ContainsKey(customerSplitPickedPort))
                {
                    temSplitPickedPortVolumeAllZoneMap.Add(customerSplitPickedPort, splitPickedPortVolumeAllZoneMap[customerSplitPickedPort]);
                    splitPickedPortVolumeAllZoneMap.Remove(customerSplitPickedPort);
                    continue;
                }
                temSplitPickedPortVolumeAllZoneMap.Add(customerSplitPickedPort, customerVolums[flag].Item2);
                splitSorter.Add(new wave_pick_task_customer_split()
                {
                    GUID=CommonMethod.GenerateGUID(),
                    WAVE_ID=Wave.WAVE_ID,
                    CUSTOMER_ID=customerVolums[flag].Item1,
                    GRID_PORT_ID=customerSplitPickedPort.GRID_PORT_ID
                });
                flag++;
            }
            while (flag < customerVolums.Count)
            {
                // The local map is never empty here, because at least one port was visited before
                // customers could remain.
                var customerSplitPickedPort = temSplitPickedPortVolumeAllZoneMap.OrderBy(n => n.Value).First().Key;
                temSplitPickedPortVolumeAllZoneMap[customerSplitPickedPort] += customerVolums[flag].Item2;
                splitSorter.Add(new wave_pick_task_customer_split()
                {
                    GUID = CommonMethod.GenerateGUID(),
                    WAVE_ID = Wave.WAVE_ID,
                    CUSTOMER_ID = customerVolums[flag].Item1,
                    GRID_PORT_ID = customerSplitPickedPort.GRID_PORT_ID
                });
                flag++;
            }
            return temSplitPickedPortVolumeAllZoneMap;
        }


        /// <summary>
        /// Throws when the port list is empty.
        /// </summary>
        private void CheckHasGridPort(List<grid_port> splitPickedPorts)
        {
            if (splitPickedPorts.Count == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("WavePickTask_CreateWavePickTaskStrategy_000067")));//WavePickTask_CreateWavePickTaskStrategy_000067 10.均摊拣选口失败,系统内没有找到拣选口!
            }
        }

        private void CheckZoneHasGridPort(List<string> zoneIds, List<string> gridPortZoneIds)
        {
            // Raises the error only when no zone matched a port; the message lists every customer
            // zone, since none has a port.
            if (gridPortZoneIds.Count == 0)
            {
                var notInGridPortZoneIds = zoneIds.Except(gridPortZoneIds);
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("WavePickTask_CreateWavePickTaskStrategy_000068"), C.R("ZONE_ID"),string.Join(",", notInGridPortZoneIds.ToArray())));
                //WavePickTask_CreateWavePickTaskStrategy_000068 10.均摊拣选口失败,以下{0}{1}没有可用的拣选口!
            }
        }

        /// <summary>
        /// Maps each zone id to the customers placed in it. A customer whose locations fall in one
        /// zone goes there; otherwise it goes to the zone holding the most of its converge records.
        /// Example: records at L1 (zone A), L2 and L3 (zone B) give A=1 and B=2, so B wins.
        /// </summary>
        private Dictionary<string, List<string>> GetZoneCustomerMap(List<location> locs,IEnumerable<IGrouping<string,wave_pick_task_customer_loc_cg>> customerLocConvergesMap)
        {
            var zoneCustomerMap = new Dictionary<string, List<string>>();
            foreach (var customerLocConverges in customerLocConvergesMap)
            {
                var locIds = customerLocConverges.Select(n => n.LOC_CONVERGE).Distinct().ToList();
                var zones = locs.Where(n => locIds.Contains(n.LOC)).GroupBy(n => n.ZONE_ID);
                if (zones.Count() == 1)
                {
                    var zoneId = zones.First().Key;
                    if (!zoneCustomerMap.ContainsKey(zoneId))
                    {
                        zoneCustomerMap.Add(zoneId, new List<string>());
                    }
                    zoneCustomerMap[zoneId].Add(customerLocConverges.Key);
                }
                else
                {
                    string zoneSame = null;
                    int countSame = 0;
                    foreach (var zone in zones)
                    {
                        locIds = zone.Select(n=>n.LOC).ToList();
                        // This counts converge records, not distinct locations, so repeated
                        // records for one location add weight to its zone.
                        var count = customerLocConverges.Where(n => locIds.Contains(n.LOC_CONVERGE)).Count();
                        // The strict less-than keeps the first zone seen when two zones have equal
                        // counts.
                        if (zoneSame == null||countSame<count)
                        {
                            zoneSame = zone.Key;
                            countSame = count;
                        }
                    }
                    if (!zoneCustomerMap.ContainsKey(zoneSame))
                    {
                        zoneCustomerMap.Add(zoneSame, new List<string>());
                    }
                    zoneCustomerMap[zoneSame].Add(customerLocConverges.Key);
                }
            }
            return zoneCustomerMap;
        }

        private List<location_converge> GetLocConverges()
        {
            if (locConvergesSearch == null)
            {
                locConvergesSearch = BuildValidlocConvergeSearch();
            }
            else
            {
                // Later calls fetch the next page with the same filters and sort.
                locConvergesSearch.PageInfo.CurrentPage++;
            }
            return Repo.GetByPage<location_converge>(locConvergesSearch).ToList();
        }
        /// <summary>
        /// Searches for free converge locations in customer mode, sorted by CARGO_ORDER and then
        /// LOC_CONVERGE, 100 per page.
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters BuildValidlocConvergeSearch()
        {
            var pageModel = CommonMethod.BuildSearchParameters(100, new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem[] { new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = "LOC_CONVERGE_STATUS", Value = SCM.WMS7.DTO.Enum.LocConvergeStatus.Free },  new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = "LOC_CONVERGE_Mode", Value = SCM.WMS7.DTO.Enum.LocConvergeStyle.Customer } });
            pageModel.PageInfo.SortField = "CARGO_ORDER,LOC_CONVERGE";
            pageModel.PageInfo.PageSize = 100;
            return pageModel;
        }

        /// <summary>
        /// Customers start in id order. When the template's LU_SHUN names an active road order, the
        /// customers in its active details are moved to the front in SORT_ID order, and the rest
        /// keep their id order behind them.
        /// </summary>
        private List<string> SortCustomer()
        {
            var customerTaskMap = GetDetailGroupCustomer();
            var customerSort = customerTaskMap.Keys.OrderBy(n => n).ToList();
            if (string.IsNullOrEmpty(Template.LU_SHUN))
            {
                return customerSort;
            }
            var roadLoad = Repo.Get<road_order>(n => n.ROAD_ORDER_ID == Template.LU_SHUN && n.IS_ACTIVE == "Y");
            if (roadLoad == null)
            {
                return customerSort;
            }
            var customerSortFromRoadLoad = Repo.GetByQuery<road_order_detail>(n => n.ROAD_ORDER_ID == roadLoad.ROAD_ORDER_ID && n.IS_ACTIVE == "Y" && customerSort.Contains(n.CUSTOMER_ID)).OrderBy(n => n.SORT_ID).Select(n => n.CUSTOMER_ID).ToList();
            customerSort.RemoveAll(customerSortFromRoadLoad);
            customerSort.InsertRange(0, customerSortFromRoadLoad);
            return customerSort;
        }

        /// <summary>
        /// Only the exact value "Y" enables assignment; any other value, null included, disables
        /// it.
        /// </summary>
        private bool IsValid()//IS_SORTER_ASSIGNED
        {
            return Template.IS_SORTER_ASSIGNED == "Y";
        }

    }
}
