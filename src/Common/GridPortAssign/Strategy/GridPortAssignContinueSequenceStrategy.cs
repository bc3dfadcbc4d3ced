/*
 * Splits each wave's results by dimension value and gives them ports listed in grid_port_sequence,
 * in proportion to each port's QTY, starting at the rule's start port and moving through ports in
 * sorted order. For each wave, one query loads the sequence rows that match the rule's dimension,
 * formula and line, and the results are grouped by dimension value and then by sequence number. In
 * each group every port step receives a capacity, units are dealt one at a time up to those
 * capacities, and rows are laid over the ports in list order by REQ_QTY. The last port used
 * becomes the start for the next dimension group in the same wave.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using FENLARIA.WMS7.Service.Common.GridPortAssign.Strategy;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.GridPortAssign.Strategy
{
    public class GridPortAssignContinueSequenceStrategy : GridPortAssignSequenceStrategy
    {
        public GridPortAssignContinueSequenceStrategy(CrudRepositoryBase repo)
            : base(repo)
        {
        }

        public override void Calculator(List<AssignGridPortResult> data)
        {
            // Every result gets the rule's EXECUTE_SEQ_NO, so each dimension group below holds a
            // single sequence group.
            Dictionary<AssignGridPortResult, int> dataSequence = GetDataSequence(data);
            //一次处理一个波次单,因为波次单内包含各个序号的规则，
            //这里按序号和指派维度在进行格口分组，查询出各个分组的格口列表
            var waveDataGroup = dataSequence.GroupBy(n=>n.Key.WaveId);
            //一次处理一个波次单
            foreach (var waves in waveDataGroup)
            {
                //分组查询当前波次单时的格口
                QueryModel querySearch = new QueryModel();
                //波次单
                querySearch.Items.Add(new ConditionItem()
                {
                    Field = grid_port_sequence._.WAVE_ID,
                    Value = waves.Key
                });
                //序号
                var sequences = waves.Select(n => n.Value).Distinct().ToList();
                querySearch.Items.Add(new ConditionItem()
                {
                    Field = grid_port_sequence._.SEQUENCE,
                    Method = QueryMethod.In,
                    Value = sequences
                });
                //维度
                querySearch.Items.Add(new ConditionItem()
                {
                    Field = grid_port_sequence._.ASSIGN_DIMENSION,
                    Value = this.Rule.ASSIGN_DIMENSION
                });
                //指派方式
                querySearch.Items.Add(new ConditionItem()
                {
                    Field = grid_port_sequence._.ASSIGN_FORMULA,
                    Value = this.Rule.ASSIGN_FORMULA
                });
                //规则明细顺序
                querySearch.Items.Add(new ConditionItem()
                {
                    Field = grid_port_sequence._.LINE_ID,
                    Value = this.Rule.LINE_ID
                });
                //根据指派维度进行分组
                var assignGridPortSequences = Repo.GetQueryableByQuery<grid_port_sequence>().Where(querySearch).ToList().GroupBy(n=>n.ASSIGN_RULE_DIMENSION)
                    .ToDictionary(n=>n.Key,n=>n.ToList());
                //维度分组的数据
                var waveAssignDimensionDatas = waves.GroupBy(n => n.Key.GridPortAssignDimensionValue).ToDictionary(n=>n.Key,n=>n);
                // Reset for each wave, so every wave begins at the rule's start port.
                string startPortId = this.Rule.ASSIGN_START_GRID_PORT_ID;
                foreach (var assignDimensionDatas in waveAssignDimensionDatas)
                {
                    //维度分组对应于当前波次单的数据
                    var dimensionDatas = assignDimensionDatas.Value;
                    //按序号分组当前的数据
                    var assignGridPortData = dimensionDatas.GroupBy(n => n.Value).ToDictionary(n => n.Key, n => n.Select(i => i.Key).ToList()).ToList();
                    // Keeps the port list of the last sequence group, so its last port can be
                    // carried over after the loop.
                    List<ContinueSequenceAssignData> assignDatasList = null;
                    foreach (var d in assignGridPortData)
                    {
                        // Each sequence group restarts from the same start port, not from the
                        // previous sequence group's last port.
                        string lastPort = startPortId;
                        //根据序号查询当前序号对应的格口
                        //当前序号对应的指派流向
                        var seqAssignGridPort = assignGridPortSequences[assignDimensionDatas.Key].Where(n => n.SEQUENCE == d.Key).ToDictionary(n => n.GRID_PORT_ID, n => n.QTY);
                        // The lookup above throws KeyNotFoundException if the query found no rows
                        // for this dimension value; a QTY total of zero here makes the division
                        // below throw DivideByZeroException.
                        int currentPortnum = seqAssignGridPort.Sum(n => n.Value);
                        //当前分组的数量
                        int currentGroupNum = d.Value.Sum(n => n.REQ_QTY);
                        //每个流向的数量
                        var seqAssignGridPortNum = currentGroupNum / currentPortnum;
                        // Units per QTY use integer division, so capacities can sum to less than
                        // the group's REQ_QTY: 11 units over QTYs 2 and 3 gives 2 per QTY and
                        // capacities 4 and 6.
                        List<ContinueSequenceAssignData> assignDatas=new List<ContinueSequenceAssignData>();
                        List<grid_port> ports = Repo.GetByQuery<grid_port>(n => seqAssignGridPort.Keys.Contains(n.GRID_PORT_ID)).ToList();
                        // Sorting fixes the ring order in which ports follow the start port.
                        ports = Sort(ports);
                        int sortIndex = 0;
                        foreach (var seq in seqAssignGridPort)
                        {
                            grid_port port;
                            // The first step uses the start port itself, and First throws if that
                            // port is not among this sequence's ports; later steps take the port
                            // after the previous one in sorted order, wrapping from the end back
                            // to index 0.
                            if (sortIndex == 0)
                            {
                                port = ports.First(n=>n.GRID_PORT_ID == lastPort);
                            }
                            else
                            {
                                int index = ports.FindIndex(n => n.GRID_PORT_ID == lastPort)+1;
                                if (index == ports.Count)
                                {
                                    index = 0;
                                }
                                port = ports[index];
                            }
                            lastPort = port.GRID_PORT_ID;
                            // The port is reached by walking the sorted ring, and its capacity is
                            // the units per QTY times the QTY of the entry enumerated at this
                            // step.
                            ContinueSequenceAssignData sequenceAssignData = new ContinueSequenceAssignData() 
                            {
                                GRID_PORT_ID = port.GRID_PORT_ID,
                                AVAILABLE_NUM = seqAssignGridPortNum * seq.Value
                            };
                            assignDatas.Add(sequenceAssignData);
                            // sortIndex only marks that the first step has passed; a QTY of 0 on
                            // the first entry keeps it at 0, so the next step takes the start port
                            // again.
                            sortIndex = sortIndex + seq.Value;
                        }
                        assignDatasList = assignDatas.ToList();
                        int ind = 0;
                        // Hands out one unit at a time round-robin across ports until each reaches
                        // its capacity, so 5 units on ports with capacity 3 and 2 end as 3 and 2.
                        // The loop stops when no port has room.
                        while (true)
                        {
                            if (ind == assignDatasList.Count()) 
                            {
                                ind = 0;
                            }
                            // The search scans from the current position to the end, then wraps to
                            // the start of the list.
                            var first= assignDatasList.GetRange(ind, assignDatasList.Count()-ind).Concat(assignDatasList.GetRange(0, ind)).Where(n => n.AssignNum < n.AVAILABLE_NUM).FirstOrDefault();
                            if (first == null) 
                            {
                                break;
                            }
                            first.AssignNum += 1;
                            ind = assignDatasList.IndexOf(first);
                            ind = ind + 1;
                        }
                        // Example: AssignNum 3 and 2 with rows of REQ_QTY 2, 1, 2. The first port
                        // ends at 3 and takes rows 0 and 1 (0 to 2 to 3), and the second ends at 5
                        // and takes row 2. A row that crosses a port's end stays on the port where
                        // it began, and the overshoot comes out of the next port's share.
                        int startIndex=0;
                        int end = 0;
                        int row = 0;
                        foreach (var getGridPort in assignDatasList)
                        {
                            end += getGridPort.AssignNum;
                            // Rows are filled in list order; each row takes as many units as its
                            // REQ_QTY.
                            while (startIndex < end)
                            {
                                d.Value[row].GridPortId = getGridPort.GRID_PORT_ID;
                                startIndex += d.Value[row].REQ_QTY;
                                row++;
                            }
                        }
                    }
                    // The next dimension group in this wave starts from this port, and the first
                    // step above reuses it rather than moving past it.
                    startPortId = assignDatasList.Last().GRID_PORT_ID;
                }
               
            }
        }       

        /// <summary>
        /// The sequence of each result: the execution sequence number of the rule line it is assigned by,
        /// the number grid_port_sequence keeps the line's ports under.
        /// </summary>
        private Dictionary<AssignGridPortResult, int> GetDataSequence(List<AssignGridPortResult> data)
        {
            return data.ToDictionary(n => n, n => (int)this.Rule.EXECUTE_SEQ_NO);
        }
    }
}
