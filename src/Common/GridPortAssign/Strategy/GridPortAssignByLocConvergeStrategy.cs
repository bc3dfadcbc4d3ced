/*
 * Assigns a grid port to each result by finding the storage zones of the converge locations
 * recorded for the result's wave, customer or order, then handing out that zone's ports in turn.
 * Calculator takes the wave path for BySent or the order path for ByRecv. Each path builds a query
 * for wave_pick_task_customer_loc_cg rows and passes it to the shared private Calculator. That
 * method validates the loaded rows and their locations, groups ports by zone and groups the rows
 * by the rule's dimension. It then gives every result a port from the zone holding most of its
 * group's rows, using the per-zone cursor that each public Calculator call resets.
 */
using FENLARIA.WMS7.Service.Common.GridPortAssign.Strategy;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.GridPortAssign.Strategy
{
    /// <summary>
    /// 按集货位指派格口
    /// </summary>
    public class GridPortAssignByLocConvergeStrategy : GridPortAssignStrategyBase
    {
        private IGridPortRuleData ruleData;
        /// <summary>
        /// 分配过的区域格口索引
        /// </summary>
        private Dictionary<string, int> assignZonePortIndex;
        public GridPortAssignByLocConvergeStrategy(IGridPortRuleData ruleData, CrudRepositoryBase repo)
            : base(repo)
        {
            this.ruleData = ruleData;
        }
        public override void Calculator(List<AssignGridPortResult> data)
        {
            CheckRuleAssignPortResult();
            assignZonePortIndex = new Dictionary<string, int>();
            // Any AssignType other than BySent or ByRecv returns without touching GridPortId.
            if (this.AssignType == AssignGridPortType.BySent)
            {
                CalculatorByWave(data);
                return;
            }
            if (this.AssignType == AssignGridPortType.ByRecv)
            {
                CalculatorByOrder(data);
                return;
            }
        }
        /// <summary>
        /// 按波次单进行格口指派
        /// </summary>
        /// <param name="data"></param>
        private void CalculatorByWave(List<AssignGridPortResult> data)
        {
            // An empty batch returns here, before data.First() would throw, and no ports are
            // assigned.
            if (data.Count == 0) return;
            //一次只处理一个波次单的数据
            var waveId = data.First().WaveId;
            QueryModel querySearch = new QueryModel();
            querySearch.Items.Add(new ConditionItem() {
                Field = "WAVE_ID",
                Value = waveId
            });
            // For the Order and Customer dimensions the query narrows the wave's rows to the
            // batch's own orders or customers; for the Wave dimension the wave id alone selects
            // the rows.
            if (this.Rule.ASSIGN_DIMENSION == GridPortAssignDimension.Order.OrdinalCode()) 
            {
                List<String> ids = data.Select(n=>n.ShippingOrderId).ToList();
                querySearch.Items.Add(new ConditionItem()
                {
                    Field = "SHIPPING_ORDER_ID",
                    Method = QueryMethod.In,
                    Value = ids
                });
            }
            else if (this.Rule.ASSIGN_DIMENSION == GridPortAssignDimension.Customer.OrdinalCode())
            {
                // Customer ids are made distinct because CheckAssiginLocConvergeExist compares
                // their count with the number of customers found.
                List<String> ids = data.Select(n => n.CustomerId).Distinct().ToList();
                querySearch.Items.Add(new ConditionItem()
                {
                    Field = "CUSTOMER_ID",
                    Method = QueryMethod.In,
                    Value = ids
                });
            }

            Calculator(data, querySearch);
        }
        /// <summary>
        /// 按订单进行格口指派
        /// </summary>
        /// <param name="data"></param>
        private void CalculatorByOrder(List<AssignGridPortResult> data)
        {
            // The receiving path only works per order, so any other dimension throws before the
            // query runs.
            CheckOrderDimension();
            List<String> ids = data.Select(n => n.ShippingOrderId).ToList();
            QueryModel querySearch = new QueryModel();
            querySearch.Items.Add(new ConditionItem()
            {
                Field = "SHIPPING_ORDER_ID",
                Method = QueryMethod.In,
                Value = ids
            });
            Calculator(data, querySearch);
        }
        /// <summary>
        /// Shared by both paths, the query decides which converge rows count; a result whose
        /// dimension id has no group among those rows makes the dictionary lookup below throw
        /// KeyNotFoundException.
        /// </summary>
        private void Calculator(List<AssignGridPortResult> data, QueryModel assiginLocConvergeSearch)
        {
            //获取指派需要的波次单数据
            List<wave_pick_task_customer_loc_cg> assignLocConvergeList = GetAssiginLocConverges(assiginLocConvergeSearch);
            // For the Wave dimension this guarantees at least one row, which
            // GroupAssignLocConverge needs for its First() call.
            CheckAssiginLocConvergeExist(data, assignLocConvergeList, assiginLocConvergeSearch);
            //获取实际需要的格口信息
            var ports = Sort(GetPorts(n => !string.IsNullOrEmpty(n.GRID_PORT_ZONE_ID))).GroupBy(n => n.GRID_PORT_ZONE_ID).ToDictionary(n => n.Key, n => n.ToList());

            //根据集货位，查询集货位所在的储区
            var locConvergeIds = assignLocConvergeList.Select(n => n.LOC_CONVERGE).Distinct().ToList();
            // Locations are keyed by LOC, so each converge location resolves to one location
            // record and its ZONE_ID.
            var locConverges = Repo.GetByQuery<location>(n => locConvergeIds.Contains(n.LOC),true).ToDictionary(n=>n.LOC,n=>n);
            // A converge location missing from the location table stops the run here, instead of
            // as a KeyNotFoundException in the zone lookup below.
            CheckLocExist(locConvergeIds, locConverges);

            //根据波次单/客户/订单进行分组
            var assignLocConverges = GroupAssignLocConverge(assignLocConvergeList);
           
            foreach ( var d in data)
            {
                //查询对应于当前数据分组的集货位所在的储区，
                //按储区的分组个数降序排序的第一个储区获取储区对应的格口
                string dimensionId = GetDimensionId(d);
                // Example: if a customer's rows sit at converge locations in zones A, A and B,
                // zone A (count 2) wins; on a tie the zone met first in the rows wins, because
                // OrderByDescending keeps the original order of equal keys.
                string zoneId = assignLocConverges[dimensionId].GroupBy(n=>locConverges[n.LOC_CONVERGE].ZONE_ID).OrderByDescending(n=>n.Count()).Select(n=>n.Key).First();
                CheckPortExistInZone(ports, zoneId);
                // Results that share a zone take consecutive ports, so the order of data decides
                // which result gets which port.
                d.GridPortId = GetZonePortId(ports, zoneId);
            }
        }
        /// <summary>
        /// Round-robin within a zone in sorted port order: with 3 ports, successive calls use index
        /// 0, 1, 2, then 0 again. The stored value is the next index and may equal the port count;
        /// it is wrapped to 0 on the following call, not right away.
        /// </summary>
        private string GetZonePortId(Dictionary<string, List<grid_port>> ports, string zoneId)
        {
            List<grid_port> zonePorts = ports[zoneId];
            if (!assignZonePortIndex.ContainsKey(zoneId))
            {
                assignZonePortIndex.Add(zoneId, 0);
            }
            var index = assignZonePortIndex[zoneId];
            if (index == zonePorts.Count)
            {
                index = 0;
            }
            var portId = zonePorts[index].GRID_PORT_ID;
            assignZonePortIndex[zoneId] = index + 1;
            return portId;
        }
        /// <summary>
        /// Throws a BusinessException naming the rule, line and zone when no port carries the
        /// chosen zone id.
        /// </summary>
        private void CheckPortExistInZone(Dictionary<string, List<grid_port>> ports, string zoneId)
        {
            if (!ports.ContainsKey(zoneId))
            {
                throw new BusinessException(
                    string.Format(C.R("{0}[{1}]行号[{2}]区域[{3}]没有格口"), C.R("GRID_PORT_RULE_ID"),Rule.GRID_PORT_RULE_ID,Rule.LINE_ID,zoneId)
                    );
            }
        }

        private static void CheckLocExist(List<string> locConvergeIds, Dictionary<string, location> locConverges)
        {
            // Comparing counts works because locConvergeIds is distinct and locConverges only
            // holds keys drawn from it; Except then lists the locations not found.
            if (locConverges.Count < locConvergeIds.Count)
            {
                List<string> notExist = locConvergeIds.Except(locConverges.Keys).ToList();
                throw new BusinessException(
                   string.Format(C.R("集货位[{0}]货位中不存在"), notExist.Plain())
                   );
            }
        }
        private string GetDimensionId(AssignGridPortResult d)
        {
            // ASSIGN_DIMENSION is converted to an int and cast to the enum; a value other than
            // Customer, Order or Wave throws NotSupportedException.
            var dimension = (GridPortAssignDimension)Convert.ToInt32(this.Rule.ASSIGN_DIMENSION);
            switch (dimension)
            {
                case GridPortAssignDimension.Customer:
                    return d.CustomerId;
                case GridPortAssignDimension.Order:
                    return d.ShippingOrderId;
                case GridPortAssignDimension.Wave:
                    return d.WaveId;
                default:
                    break;
            }
            throw new NotSupportedException();
        }

        /// <summary>
        /// Keys match what GetDimensionId returns for each result. For the Wave dimension all rows
        /// form one group keyed by the first row's WAVE_ID; the wave query filters on one wave id,
        /// and the existence check has already rejected an empty list.
        /// </summary>
        private Dictionary<string, List<wave_pick_task_customer_loc_cg>> GroupAssignLocConverge(List<wave_pick_task_customer_loc_cg> assiginLocConverges)
        {
            if (this.Rule.ASSIGN_DIMENSION == GridPortAssignDimension.Wave.OrdinalCode())
            {
                return new Dictionary<string, List<wave_pick_task_customer_loc_cg>>() { 
                    { assiginLocConverges.First().WAVE_ID, assiginLocConverges}
                };
            }
            if (this.Rule.ASSIGN_DIMENSION == GridPortAssignDimension.Customer.OrdinalCode())
            {
                return assiginLocConverges.GroupBy(n => n.CUSTOMER_ID).ToDictionary(n => n.Key, n => n.ToList());
            }
            if (this.Rule.ASSIGN_DIMENSION == GridPortAssignDimension.Order.OrdinalCode())
            {
                return assiginLocConverges.GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToList());
            }
            throw new NotSupportedException();
 
        }
        private List<wave_pick_task_customer_loc_cg> GetAssiginLocConverges(QueryModel search)
        {
            // The rows are materialised here, so the groupings and checks that follow work in
            // memory.
            var assiginLocConverges = Repo.GetQueryableByQuery<wave_pick_task_customer_loc_cg>().Where(search).ToList();
            return assiginLocConverges;
        }
        private void CheckOrderDimension()
        {
            if (this.Rule.ASSIGN_DIMENSION != GridPortAssignDimension.Order.OrdinalCode())
            {
                throw new BusinessException(
                    string.Format(C.R("{0}[{1}]行号[{2}]按集货位对应储区必须设置指派维度为按客户"), C.R("GRID_PORT_RULE_ID"), Rule.GRID_PORT_RULE_ID, Rule.LINE_ID)
                    );
            }
        }

        /// <summary>
        /// Confirms the loaded rows cover what was searched for: at least one row for Wave, and
        /// every searched id for Customer and Order. The ids are read back from the QueryModel
        /// conditions the caller added, so the field names here must match those conditions.
        /// </summary>
        private void CheckAssiginLocConvergeExist(List<AssignGridPortResult> data, List<wave_pick_task_customer_loc_cg> assiginLocConverges, QueryModel search)
        {
            if (this.Rule.ASSIGN_DIMENSION == GridPortAssignDimension.Wave.OrdinalCode())
            {
                if (assiginLocConverges.Count == 0)
                {
                    throw new BusinessException(
                         string.Format(C.R("{0}[{1}]行号[{2}]波次单[{3}]未找到集货位"), C.R("GRID_PORT_RULE_ID"), Rule.GRID_PORT_RULE_ID, Rule.LINE_ID, data.First().WaveId)
                         );
                }
            }
            else if (this.Rule.ASSIGN_DIMENSION == GridPortAssignDimension.Customer.OrdinalCode())
            {
                List<String> ids =assiginLocConverges.GroupBy(n => n.CUSTOMER_ID).Select(n=>n.Key).ToList();
                IEnumerable<String> searchIds = search.Items.First(n => n.Field == "CUSTOMER_ID").Value as IEnumerable<String>;
                // Comparing counts assumes the searched ids are distinct; the wave query builds
                // them without repeats.
                if (searchIds.Count() > ids.Count)
                {
                    var notExistIds = searchIds.Except(ids);
                    throw new BusinessException(
                         string.Format(C.R("{0}[{1}]行号[{2}]波次单[{3}]客户[{4}]未找到集货位"), C.R("GRID_PORT_RULE_ID"), Rule.GRID_PORT_RULE_ID, Rule.LINE_ID, data.First().WaveId, notExistIds.Plain())
                         );
                }
            }
            else
            {
                // This branch serves the Order dimension on both paths; only the message differs.
                List<String> ids = assiginLocConverges.GroupBy(n => n.SHIPPING_ORDER_ID).Select(n => n.Key).ToList();
                IEnumerable<String> searchIds = search.Items.First(n => n.Field == "SHIPPING_ORDER_ID").Value as IEnumerable<String>;
                if (searchIds.Count() > ids.Count)
                {
                    var notExistIds = searchIds.Except(ids);
                    // The BySent message names the wave of the batch, while the ByRecv message
                    // names only the orders.
                    if (AssignType == AssignGridPortType.BySent)
                    {
                        throw new BusinessException(
                         string.Format(C.R("{0}[{1}]行号[{2}]波次单[{3}]订单[{4}]未找到集货位"), C.R("GRID_PORT_RULE_ID"), Rule.GRID_PORT_RULE_ID, Rule.LINE_ID, data.First().WaveId, notExistIds.Plain())
                         );
                    }
                    else
                    {
                        throw new BusinessException(
                            string.Format(C.R("{0}[{1}]行号[{2}]订单[{3}]未找到集货位"), C.R("GRID_PORT_RULE_ID"), Rule.GRID_PORT_RULE_ID, Rule.LINE_ID, notExistIds.Plain())
                            );
                    }
                    
                }
            }
           
        }
     
    }
}
