/*
 * Splits an in-memory sequence into consecutive batches and hands them out one at a time through
 * GetProcessData, while IsProcessEnd tells a caller's loop when to stop. The cursor lives in the
 * page info plus the skip, count and remainder fields, so Reset or DivideEqually should run before
 * the first GetProcessData call of a pass, not in the middle of one. DivideEqually turns the page
 * size into an even share size, and GetProcessData then gives the leftover items to the earliest
 * batches. DivideEquallyNew and ImportDataListByBatch compute slices directly and leave the cursor
 * untouched.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 批处理
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class BatchProcess<T>
    {
        private static readonly int DEFAULT_COUNT = 20;
        /// <summary>
        /// 数据信息
        /// </summary>
        private IEnumerable<T> _data;
        /// <summary>
        /// 分页参数
        /// </summary>
        private PageInfo _pageInfo;
        /// <summary>
        /// 当前批次数据数
        /// </summary>
        private int _currentCount;
        /// <summary>
        /// 全部数据数
        /// </summary>
        private int _totalCount;
        /// <summary>
        /// 是否开始处理
        /// </summary>
        private bool _isStart;
        /// <summary>
        /// 跳过数量
        /// </summary>
        private int _skipCount;
        /// <summary>
        /// 余数数量(表示重新平均分配后,剩下的数量)
        /// </summary>
        private int _remainder;
        /// <summary>
        /// 已经使用的余数数量
        /// </summary>
        private int _remaindered;

        //构造函数
        public BatchProcess(IEnumerable<T> data) : this(data, DEFAULT_COUNT) { }

        public BatchProcess(IEnumerable<T> data, int batchCount)
        {
            // A zero or negative size falls back to 20, and null data becomes an empty list, so
            // later Count and Skip calls never see null.
            if (batchCount <= 0) { batchCount = DEFAULT_COUNT; }
            if (data == null) { data = new List<T>(); }
            _data = data;
            // The count is taken once here, so items added to a backing collection later are not
            // reflected in TotalCount.
            _totalCount = _data.Count();
            _pageInfo = new PageInfo { CurrentPage = 0, PageSize = batchCount };
        }

        /// <summary>
        /// 重置数据
        /// </summary>
        /// <param name="data"></param>
        public void Reset(List<T> data)
        {
            // Only the data, count, start flag and page number are reset here; the page size and
            // any remainder left by DivideEqually carry over.
            if (data == null) { data = new List<T>(); }
            _isStart = false;
            _data = data;
            _totalCount = _data.Count();
            _pageInfo.CurrentPage = 0;
        }

        /// <summary>
        /// 判断是否已经处理完成
        /// </summary>
        public bool IsProcessEnd
        {
            // Example with 45 items and size 20: after the first batch the skip is 0 and 0+20<45,
            // after the second 20+20<45, and the third returns 5 items, so 5<20 ends the loop.
            get
            {
                //判断全部数据数量是否为0，为0则表示现在已经完成处理
                return _totalCount == 0 ||
                    (//判断是否已经开始处理
                     _isStart &&
                    (     //已经开始处理
                          //判断当前数据处理数量是否为0，为0则表示已经处理完成
                          _currentCount == 0 ||
                          //判断数据返回数量是否小于处理批次数量，如果小于则表示所余数据只有一批次数据了
                          _currentCount < _pageInfo.PageSize ||
                          //判断跳过处理条数是否小于总数据数量，如果小于则需要继续处理余下数据
                          (_skipCount + _pageInfo.PageSize < _data.Count()) == false
                    ));
            }
        }

        /// <summary>
        /// 总处理数量
        /// </summary>
        public int TotalCount
        {
            get { return _totalCount; }
        }

        /// <summary>
        /// 批量获取数据
        /// </summary>
        /// <returns></returns>
        public List<T> GetProcessData()
        {
            // The empty-batch shortcut applies only after the first call, because _currentCount is
            // still 0 before any batch has been read.
            if (!_isStart)
            {
                _isStart = true;
            }
            else
            {
                //判断现在已有数据数量是否为0，为0则无需继续处理，直接返回
                if (_currentCount == 0)
                {
                    return new List<T>();
                }
            }
            _skipCount = _pageInfo.PageSize * _pageInfo.CurrentPage;
            int _takeCount = _pageInfo.PageSize;
            //如果余数大于0 || 已使用余数数量大于0 表示需要获取剩余数
            if (_remainder > 0 || _remaindered > 0)
            {
                // Each extra item already handed out shifts the start. With 10 items split three
                // ways (size 3, remainder 1), the batches are items 0-3, then skip 3+1 takes 4-6,
                // then skip 6+1 takes 7-9.
                _skipCount += _remaindered;
                if (_remainder > 0)
                {
                    _remainder--;
                    _remaindered++;
                    _takeCount++;
                }
            }
            List<T> targetData = _data.Skip(_skipCount).Take(_takeCount).ToList();
            _currentCount = targetData.Count;
            // The page advances even when the batch is empty, so the next skip moves past the end
            // and keeps returning nothing.
            GoNextPage();
            return targetData;
        }

        /// <summary>
        /// 前往下个批次
        /// </summary>
        private void GoNextPage()
        {
            _pageInfo.CurrentPage++;
        }

        /// <summary>
        /// 按批次序号(从0开始)取该批次的数据; 超出范围返回空集合
        /// </summary>
        public List<T> ImportDataListByBatch(int batchIndex)
        {
            // This uses the plain page size and ignores remainder shifts, so after DivideEqually
            // its slices can differ from those of GetProcessData.
            return _data.Skip(batchIndex * _pageInfo.PageSize).Take(_pageInfo.PageSize).ToList();
        }

        /// <summary>
        /// 分配份数
        /// </summary>
        public void DivideEqually(int cardinal)
        {
            if (_data == null || TotalCount == 0) { return; }
            // cardinal must be non-zero, or the division throws. More shares than items give one
            // item a share.
            if (cardinal > TotalCount) { cardinal = TotalCount; }
            // After this, TotalCount reports the share size rather than the item count. For
            // example, 10 items in 3 shares give a size of 3 and a remainder of 1.
            int pageSize = TotalCount / cardinal;
            _remainder = TotalCount % cardinal;
            _totalCount = pageSize;
            // A new page info restarts at batch 0, but the start flag and last count are left
            // unchanged.
            _pageInfo = new PageInfo { CurrentPage = 0, PageSize = _totalCount };
        }

        /// <summary>
        /// 分配份数
        /// </summary>
        public List<List<T>> DivideEquallyNew(int cardinal)
        {
            List<List<T>> lstResult = new List<List<T>>();
            int totalCount = _data.Count();
            if (_data == null || totalCount == 0) { return lstResult; }
            // The split is returned as separate lists and no instance field is changed. A cardinal
            // of zero makes this division throw.
            int pageSize = totalCount / cardinal;
            int remainder = totalCount % cardinal;
            int skipCount = 0;

            for (int i = 0; i < cardinal; i++)
            {
                int takeCount = pageSize;
                // Leftover items go one each to the earliest shares. For example, 10 items in 3
                // shares give sizes 4, 3 and 3.
                if (remainder > 0)
                {
                    takeCount++;
                    remainder--;
                }

                // When there are more shares than items, the loop stops at the first empty share.
                // For example, 2 items in 5 shares give two lists of one item each.
                if (takeCount == 0)
                {
                    break;
                }

                List<T> subData = _data.Skip(skipCount).Take(takeCount).ToList();
                skipCount += takeCount;
                lstResult.Add(subData);
            }
            return lstResult;
        }
    }
}
