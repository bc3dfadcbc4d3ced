/*
 * Orders warehouse locations by row distance from a start row, fanning outward: the row just
 * before the start, then the one just after, then two away on each side, and so on. InitStartIndex
 * sets the start row, which is otherwise 0. The PT_LOGICAL_LOC entry point builds the row map from
 * the database and hands it to CalcAdjacentLoc.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.LocationManage
{
    public class CalcAdjacentLocService
    {
        private CrudRepositoryBase repo;

        /// <summary>
        /// Row the search fans out from; its own row never appears in the result.
        /// </summary>
        private int startIndex;

        public CalcAdjacentLocService(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        /// <summary>
        /// 设置起始行的位置下标
        /// </summary>
        public void InitStartIndex(int startIndex)
        {
            this.startIndex = startIndex;
        }
        /// <summary>
        /// The given locations in the order CalcAdjacentLoc gives, their row being the location's
        /// PT_LOGICAL_LOC; locations whose PT_LOGICAL_LOC is not a number are left out.
        /// </summary>
        public List<string> CalcAdjacentLocByPtLogicalLoc(List<string> locIds)
        {
            var indexLocMap = repo.GetQueryableByQuery<SCM.WMS7.Model.Models.location>(n => locIds.Contains(n.LOC))
                .Select(n => new { n.LOC, n.PT_LOGICAL_LOC })
                .ToList()
                .Where(n => int.TryParse(n.PT_LOGICAL_LOC, out _))
                .GroupBy(n => int.Parse(n.PT_LOGICAL_LOC))
                .ToDictionary(g => g.Key, g => g.Select(n => n.LOC).ToList());
            return CalcAdjacentLoc(indexLocMap);
        }

        /// <param name="indexLocMap">key：行序号  Value：该行所有的货位集合</param>
        public List<string> CalcAdjacentLoc(Dictionary<int, List<string>> indexLocMap)
        {
            if (!indexLocMap.Any())
            {
                return new List<string>();
            }
            var result = new List<string>() ;
            var rowIndexes = indexLocMap.Keys.ToList();
            var maxRowValue = rowIndexes.Max();
            var minRowValue = rowIndexes.Min();
            // n is the distance from startIndex. Example: rows {1,2,4,5} with startIndex 3 give
            // rows 2 and 4 at n=1, then 1 and 5 at n=2; at n=3, 0 and 6 both lie outside 1..5, so
            // the loop stops.
            var n = 1;
            while (true)
            {
                var prevRowIndex = startIndex - n;
                var nextRowIndex = startIndex + n;
                // Stops only once both sides are past the outermost rows, so a start row outside
                // the range still ends, after some empty steps.
                if (prevRowIndex < minRowValue && nextRowIndex > maxRowValue)//超出货架边界
                {
                    break;
                }
                if (indexLocMap.ContainsKey(prevRowIndex))
                    result.AddRange(indexLocMap[prevRowIndex]);
                if (indexLocMap.ContainsKey(nextRowIndex))
                    result.AddRange(indexLocMap[nextRowIndex]);

                n++;
            }

            return result;
            
        }
    }
}
