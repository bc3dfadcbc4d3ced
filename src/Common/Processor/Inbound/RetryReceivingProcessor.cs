/*
 * Wraps inbound receiving so that each receive call runs inside a retry loop driven by an options
 * attribute and a small state tracker. RetryReceivingProcessor holds its own settings. For each
 * call it drives RetryTSManager through Init, IsRetryEnd, Prepare and Catch around a newly
 * resolved ReceivingProcessor that is given those settings. Catch keeps only concurrency conflicts
 * or listed business message codes as retryable, and IsRetryEnd turns a kept failure into a thrown
 * BusinessException. The last inner processor is remembered so that follow-up flow calls can be
 * passed on to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enums;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DataProcessEngine;
using SCM.WMS7.DataProcessEngine.Receive;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Processor.GeneratePutawayTaskProcess;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptPickTaskProcessor;
using EntityFramework.Repository;
using SCM.RoleManage.DTO;
using SCM.RoleManage.Contract.IService;
using SCM.Contract.WebApi;
using SCM.Contract.RoleManage;

namespace SCM.WMS7.Service.Common.Processor.Inbound
{
    /// <summary>
    /// Holds retry settings: a count capped at MaxTimes, plus a total time and a split count from
    /// which Period is derived. With the parameterless constructor the total is 2 seconds split
    /// into 4, so Period is 2000 / 4 = 500 ms.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class RetryTSAttribute : Attribute
    {
        /// <summary>
        /// Upper bound checked by the Times setter; assigning 4 throws ArgumentException.
        /// </summary>
        private static int MaxTimes = 3;//最大重试次数
        private TimeSpan _totalTimes;//需要重试的时间
        private int _retryTimes;//需要重试次数
        private TimeSpan _period;//连续重试之间的时间间隔，计算得出
        private int _splitTime;//按重试时间百分比分割重试次数                    
        private string _operate;//操作名称
        private List<string> _customizedRetryMessageCodes;//自定义的重试文案
        /// <summary>
        /// 使用默认值初始化。
        /// </summary>
        public RetryTSAttribute()
        {
            _retryTimes = 2;//默认重试2次
            _splitTime = 4;//默认将重试时间分割为4份

            _totalTimes = new TimeSpan(0, 0, 2);//需要重试的总时间2秒

            Calc();
        }
        /// <summary>
        /// 使用自定义值初始化。允计手工指定重试总时间，分割份数为4
        /// </summary>
        /// <param name="totoalSecond">需要重试总时间，单位秒</param>
        public RetryTSAttribute(int totoalSecond) : this(totoalSecond, 4)
        {
        }
        /// <summary>
        ///使用自定义值初始化。允计手工指定重试总时间和分割份数
        /// </summary>
        /// <param name="totoalSecond">需要重试总时间，单位秒</param>
        /// <param name="splitTime">分割份数</param>
        public RetryTSAttribute(int totoalSecond, int splitTime) : this()
        {
            // The parameterless constructor has already run, so this overrides its values and
            // recalculates. For example, (3, 4) gives Period 3000 / 4 = 750 ms, while totoalSecond
            // 0 sets the count to -1 and leaves Period at 500 ms.
            _totalTimes = new TimeSpan(0, 0, totoalSecond);//需要重试的总时间
            _splitTime = splitTime;

            Calc();
        }

        /// <summary>
        /// 需要重试的次数，默认为2，最大为3
        /// </summary>
        public int Times
        {
            get { return _retryTimes; }
            set
            {
                if (value > MaxTimes)
                {
                    throw new ArgumentException(C.R("Processor_Inbound_000004") + MaxTimes.ToString(), "Times");
                }
                _retryTimes = value;
            }
        }

        /// <summary>
        /// 重试间隔时间（总时间/分割份数）
        /// </summary>
        public TimeSpan Period
        {
            get { return _period; }
        }

        /// <summary>
        /// 重试总时间的分割份数，只读
        /// </summary>
        public int SplitTime
        {
            get { return _splitTime; }
        }

        /// <summary>
        /// 操作名称
        /// </summary>
        public string Operate
        {
            get { return _operate; }
            set { _operate = value; }
        }

        /// <summary>
        /// 自定义的重试文案集合
        /// </summary>
        public List<string> CustomizedRetryMessageCodes
        {
            get { return _customizedRetryMessageCodes; }
            set { _customizedRetryMessageCodes = value; }
        }

        /// <summary>
        /// 计算重试间隔，若总时间为0，重试次数等于-1
        /// </summary>
        private void Calc()
        {
            // A zero total skips the split check, so splitTime 0 does not throw here. The count of
            // -1 makes RetryTSManager.IsRetryEnd end before any attempt, since times 0 > -1.
            if (_totalTimes.TotalMilliseconds == 0)
            {
                _retryTimes = -1;
                return;
            }

            if (_splitTime <= 0)
            {
                throw new ArgumentException(C.R("Processor_Inbound_000005"), "splitTime");
            }
            // Integer division drops the remainder, so 1 second split into 3 gives 333 ms. Totals
            // above 2,147,483 seconds exceed int milliseconds and make Convert.ToInt32 throw
            // OverflowException.
            _period = new TimeSpan(0, 0, 0, 0, (Convert.ToInt32(_totalTimes.TotalMilliseconds) / _splitTime));
        }
    }

    /// <summary>
    /// Tracks one retry loop. times counts the attempts started, hasConcurrency marks a retryable
    /// failure of the last attempt, and lastException keeps that failure for reporting. Call Init
    /// first, then loop on IsRetryEnd, calling Prepare before each attempt and Catch on failure.
    /// </summary>
    public class RetryTSManager : IDisposable
    {
      
        private int times = 0;
        private RetryTSAttribute _options;
        private IWmsWorkContext _unity;
        private WHConfigQueryDTO _wh;//仓库配置
        private bool hasConcurrency = false;
        private Exception lastException;
        public bool IsRetry
        {
            get
            { 
                return times > 0; 
            }
        }

        public IWmsWorkContext Unity { get { return _unity; } }

        public void Init(RetryTSAttribute options)
        {
            _options = options;
            // Init changes the passed options object itself. With Times 0 the loop allows one
            // attempt, because afterwards times is 1 and 1 > 0 ends it. A Times of -1 is kept
            // unchanged.
            if (_options.Times > 0)
            {
                _options.Times = 0;//为避免嵌套，此处将设置为本方法只生效一次的重试
            }
            times = 0;
        }

        public bool IsRetryEnd()
        {
            // After a successful attempt the flag is still false, so the loop ends at once. After
            // a retryable failure the flag is cleared and the count check below decides.
            if (IsRetry)
            {
                if (!(hasConcurrency))
                {
                    return true;
                }
                else
                {
                    hasConcurrency = false;//循环重试时，将此标记置为false
                }
            }
            // With Times 0: before the first attempt times is 0, so the loop continues; after that
            // attempt times is 1, so a failed attempt ends the loop here.
            bool retryEnd = (times == -1 || times > _options.Times);
            if (retryEnd && lastException != null)
            {
                // A retryable business error is rethrown as it is, keeping its message code. Any
                // other kept error is replaced by a business error naming the operation, or a
                // resource text when Operate is empty.
                if (lastException is BusinessException)
                {
                    throw lastException;
                }
                string operate = string.IsNullOrEmpty(_options.Operate) ? C.R("Processor_Inbound_000006") : _options.Operate;
                throw new BusinessException(string.Format(C.R("Processor_Inbound_000007"), operate));
            }
            return retryEnd;
        }

        public void Prepare()
        {
            // Prepare runs again only if IsRetryEnd let the loop go on after an attempt. It then
            // throws the stored error instead of starting a new attempt, so each loop runs the
            // work at most once.
            if (IsRetry)
            {
                if (lastException != null)
                {
                    throw lastException;
                }
                else
                {
                    throw new BusinessException("重试失败");
                }
            }
            // Clearing lastException stops an earlier error from being reported for this attempt.
            times++;
            lastException = null;
        }

        public void Dispose()
        {
        }

        public void Catch(Exception ex)
        {
            bool isRetryMessageCode = false;
            // Only an EF concurrency conflict is kept, or a BusinessException whose non-empty
            // MesssageCode is in CustomizedRetryMessageCodes. Anything else leaves the retry loop,
            // including any business error when the list is null.
            if (ex is EFConcurrencyException)
            {
                isRetryMessageCode = true;
            }
            else if (ex is BusinessException &&  _options.CustomizedRetryMessageCodes != null  && !string.IsNullOrEmpty(((BusinessException)ex).MesssageCode)  && _options.CustomizedRetryMessageCodes.Contains(((BusinessException)ex).MesssageCode))
            {
                isRetryMessageCode = true;
            }
            if (!isRetryMessageCode) 
            {
                throw ex; 
            }
            lastException = ex;
            // The flag tells IsRetryEnd that the attempt failed, so it checks the count instead of
            // ending as a success.
            hasConcurrency = true;

        }
    }
    /// <summary>
    /// Implements IReceivingProcessor by storing settings itself and handing them to a new
    /// ReceivingProcessor on every receive call.
    /// </summary>
    public class RetryReceivingProcessor : IReceivingProcessor
    {
       
        private IWmsWorkContext _unity;
        /// <summary>
        /// One manager is reused and re-initialised by each Retry, so concurrent calls on one
        /// instance would share its counters.
        /// </summary>
        private RetryTSManager _manager = null;

        private ReceivingLpnOptions _lpnOptions;
        /// <summary>
        /// Set on each attempt and used later by the flow methods. It stays null until the first
        /// receive call, and it keeps the last attempt's processor even when that attempt threw.
        /// </summary>
        private ReceivingProcessor _lastReceivingProcessor;

        public RetryReceivingProcessor(IWmsWorkContext unity)
        {
            _unity = unity;
            _manager = new RetryTSManager();
        }

        /// <summary>
        /// Runs the receiving on a new inner ReceivingProcessor given this one's settings, within a retry round of the manager
        /// (a concurrency conflict, or a business error whose code the options list, is retried or reported by RetryTSManager).
        /// </summary>
        private T Retry<T>(string operate, Func<ReceivingProcessor, T> receiving)
        {
            var result = default(T);
            // No CustomizedRetryMessageCodes are given, so only EF concurrency conflicts are kept
            // as retryable here. Init lowers the default 2 retries to 0.
            _manager.Init(new RetryTSAttribute { Operate = operate });
            while (!_manager.IsRetryEnd())
            {
                _manager.Prepare();
                try
                {
                    // A fresh processor is resolved for each attempt, and every stored setting is
                    // applied before the receive delegate runs.
                    _lastReceivingProcessor = _unity.Resolve<ReceivingProcessor>();
                    _lastReceivingProcessor.Validation = Validation;
                    _lastReceivingProcessor.SerialNos = SerialNos;
                    _lastReceivingProcessor.Filter = Filter;
                    _lastReceivingProcessor.LpnIds = LpnIds;
                    _lastReceivingProcessor.IsManualDoNextAutoExecFlow = IsManualDoNextAutoExecFlow;
                    _lastReceivingProcessor.SetLpnOptions(_lpnOptions);
                    _lastReceivingProcessor.SetWeightList(_weightList);
                    _lastReceivingProcessor.SetUomId(_uomId);
                    _lastReceivingProcessor.SetLpnId(_lpnId);
                    result = receiving(_lastReceivingProcessor);
                }
                catch (Exception ex)
                {
                    _manager.Catch(ex);
                }
            }
            // Each failure either leaves through Catch or is thrown by IsRetryEnd, so the default
            // value is never returned for a failed attempt.
            return result;
        }

        public void RecevingLine(string receiptId, decimal lineId, SCM.WMS7.DTO.Other.LotAttributeInfo lotInfo, decimal qty)
        {
            Retry(nameof(RecevingLine), p =>
            {
                p.RecevingLine(receiptId, lineId, lotInfo, qty);
                // The generic Retry needs a result, so true is returned and then discarded.
                return true;
            });
        }

        public bool ReceivingMultiPOAndLot(List<string> receiptIds, string skuId, SCM.WMS7.DTO.Query.LotAttributeDTO skuLot,
            string toLpnId, string toLoc, decimal receivedQty, SCM.WMS7.Service.Common.DistributeOnlyFilterDetail.DistributeOnlyFilterDetailManager filerManager,
            ReceivingSkuDTO receivingSkuDto = null, bool onlyPartLot = false)
        {
            return Retry(nameof(ReceivingMultiPOAndLot), p => p.ReceivingMultiPOAndLot(receiptIds, skuId, skuLot, toLpnId, toLoc, receivedQty, filerManager, receivingSkuDto, onlyPartLot));
        }

        /// <summary>
        /// 入库验证
        /// </summary>
        public IValidation<List<receipt_detail>> Validation { get; set; }

        /// <summary>
        /// 入库SerialNo集合
        /// </summary>
        public List<string> SerialNos { get; set; }

        /// <summary>
        /// 过滤器
        /// </summary>
        public QueryModel Filter { get; set; }


        /// <summary>
        /// LpnIdList
        /// </summary>
        public List<string> LpnIds { get; set; }

        /// <summary>
        /// 是否是手工执行下个流程
        /// </summary>
        public bool IsManualDoNextAutoExecFlow { get; set; }

        /// <summary>
        /// 执行下个步骤
        /// </summary>
        public List<Task> DoNextAutoExecFlow()
        {
            // Before any receive call there is no flow to continue, so an empty list is returned.
            if (_lastReceivingProcessor != null)
            {
                return _lastReceivingProcessor.DoNextAutoExecFlow();
            }
            return new List<Task>();
        }

        public void SetCustomizeNextFlowGenreatePutawayTaskProcess(IPutawayGenerateTaskData customizeGenreatePutawayTaskProcess)
        {
            // Before a receive call the setting is dropped. It applies only to the latest call's
            // processor, and later calls resolve new processors that do not get it.
            if (_lastReceivingProcessor != null)
            {
                _lastReceivingProcessor.SetCustomizeNextFlowGenreatePutawayTaskProcess(
                    customizeGenreatePutawayTaskProcess);
            }
        }

        /// <summary>
        /// 设置Option
        /// </summary>
        public void SetLpnOptions(ReceivingLpnOptions lpnOptions)
        {
            // Only stored here; it is passed to the inner processor on the next Retry attempt.
            _lpnOptions = lpnOptions;
        }

        /// <summary>
        /// This private auto-property and the two below act as fields, and Retry passes their
        /// values to each new inner processor.
        /// </summary>
        private List<LpnReceivingWeightDTO> _weightList { set; get; }

        /// <summary>
        /// 设置重量
        /// </summary>
        public void SetWeightList(List<LpnReceivingWeightDTO> weightList)
        {
            _weightList = weightList;
        }

        private string _uomId { set; get; }

        /// <summary>
        /// 设置单位
        /// </summary>
        public void SetUomId(string uomId)
        {
            _uomId = uomId;
        }

        private string _lpnId { set; get; }

        /// <summary>
        /// 设置LpnId
        /// </summary>
        public void SetLpnId(string lpnId)
        {
            _lpnId = lpnId;
        }

        public void DoNextAutoExecFlowSync()
        {
            // Does nothing until a receive call has created an inner processor.
            if (_lastReceivingProcessor == null) return;

            _lastReceivingProcessor.DoNextAutoExecFlowSync();
        }
    }
}
