/*
 * Hands out pre-generated numbers per table name from in-memory queues. A queue is refilled from
 * NextNumGenService, for the warehouse given at construction, whenever it holds fewer numbers than
 * requested. Numbers left in a queue stay there across calls on the same instance.
 */
using SCM.RoleManage.DTO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.NextNumGen
{
    /// <summary>
    /// 号码提供者
    /// </summary>
    public class NextNumGenProvide
    {
        private WHConfigQueryDTO _wh;
        private NextNumGenService _service;
        private Dictionary<string, Queue<string>> _nums;
        public NextNumGenProvide(NextNumGenService service, WHConfigQueryDTO wh)
        {
            _wh = wh;
            _service = service;
            _nums = new Dictionary<string, Queue<string>>();
        }

        /// <summary>
        /// 是否可用
        /// </summary>
        private bool isEnable = false;

        /// <summary>
        /// 是否可用
        /// </summary>
        public bool IsEnable { get => isEnable; set => isEnable = value; }

        /// <summary>
        /// 预生成号码
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="count"></param>
        public void PreGenNumber(string tableName, int count)
        {
            // The queue is created before the service is asked, so the table has an entry even
            // when the service returns nothing.
            if (!_nums.ContainsKey(tableName))
            {
                _nums.Add(tableName, new Queue<string>());
            }
            var numQueue = _nums[tableName];
            var numResult = _service.GenNextNumStr(tableName, count, wh: this._wh);
            if (numResult.Count == 0)
            {
                return;
            }
            // Batches of fewer than 100 are appended to the existing queue. At 100 or more, a new
            // queue of old numbers followed by new ones replaces the dictionary entry, so an
            // earlier reference to the old queue does not see the new numbers.
            if (numResult.Count < 100)
            {
                foreach (var item in numResult)
                {
                    numQueue.Enqueue(item);
                }
            }
            else
            {
                var arr = new string[numQueue.Count];
                numQueue.CopyTo(arr, 0);
                var temp = arr.Concat(numResult).ToList();

                _nums[tableName] = new Queue<string>(temp);
            }
        }

        /// <summary>
        /// 出队号码
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public string GetNextNum(string tableName)
        {
            return GetNextNum(tableName, 1).FirstOrDefault();
        }

        /// <summary>
        /// 出队号码
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public List<string> GetNextNum(string tableName, int count)
        {
            List<string> result = new List<string>();
            if (count <= 0)
            {
                return result;
            }
            if (!_nums.ContainsKey(tableName))
            {
                PreGenNumber(tableName, count);
            }
            var numQueue = _nums[tableName];
            // The refill asks for count more numbers, not just the shortfall. With 3 queued and
            // count 5, 5 are fetched, 8 are queued and 3 remain after dequeuing. The entry is
            // re-read because PreGenNumber may have replaced the queue.
            if (numQueue.Count == 0 || numQueue.Count < count)
            {
                PreGenNumber(tableName, count);
                numQueue = _nums[tableName];
            }
            // If the service supplied fewer numbers than needed, Dequeue on the emptied queue
            // throws InvalidOperationException.
            for (int i = 0; i < count; i++)
            {
                result.Add(numQueue.Dequeue());
            }
            return result;
        }

    }
}
