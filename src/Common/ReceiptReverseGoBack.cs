/*
 * Reverses an inbound receipt toward its opened state. CancelToOpen looks the order up by its own
 * or either external ID and rejects a missing, New, Cancelled or Closed order. It can then add a
 * custom processor for each recorded processing step, and it checks that every recorded step other
 * than New, Closed and Cancelled has a processor. Finally it walks the processors from the highest
 * step down, and each one whose status list holds the order's current status cancels the receipt
 * for every detail line. The order, its detail lines and its process-list rows are held in fields;
 * Init must run before Details or AllProcess are read, and it clears both caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common.Processor;
using Quantum.Framework;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
namespace  SCM.WMS7.Service.Common
{
    public partial class ReceiptReverseGoBack : BaseService,IInboundInfoService
    {
        /// <summary>
        /// Order being reversed, set by Init; it is null when no receipt matched, which
        /// CheckOrderExist rejects.
        /// </summary>
        private receipt _order;

        private List<receipt_process_list> _allProcess;
        private List<receipt_detail> _detail;

        /// <summary>
        /// Detail lines of _order, loaded on first read and cached until Init calls Reset; reading
        /// it before Init throws because _order is null.
        /// </summary>
        protected List<receipt_detail> Details
        {
            get
            {
                if (_detail == null)
                {
                    _detail = GetDetails(_order.RECEIPT_ID);
                }
                return _detail;
            }
        }

        private List<receipt_detail> GetDetails(string receiptId)
        {
            return _crud.GetByQuery<receipt_detail>(n => n.RECEIPT_ID == receiptId, true, false);
        }

        /// <summary>
        /// Steps with their processors; SetCustomStepProcessor fills it, and CheckOrderFlow and
        /// CancelToOpen read it.
        /// </summary>
        private List<ReceiptStepProcessorInfo> _processInfo;
        /// <summary>
        /// 执行订单撤单回退订单操作
        /// </summary>
        /// <param name="receiptOrderId"></param>
        public void CancelToOpen(string receiptOrderId)
        {
            Init(GetOrder(receiptOrderId));
            CheckOrderExist();
            // A New order is rejected here, as is a Cancelled or Closed one.
            CheckOrderStatus(SCM.WMS7.DTO.Enum.ReceiptStatus.New);
            //设置操作步骤
            if (IsSetCustomStep)
            {
                SetCustomStepProcessor(receiptOrderId);
            }
            // Runs after the custom processors are added, so the steps they cover pass the check.
            CheckOrderFlow();
            // Processors run from the highest step number down: for steps 30, 20 and 10 the order
            // is 30, 20, 10.
            foreach (ReceiptStepProcessorInfo info in _processInfo
                .Where(n => n.IsNeedProcess)
                .OrderByDescending(n => n.Step))
            {
                // A step acts only when the order's current status is among its listed statuses;
                // custom processors list the status the order had when they were added.
                if (info.Status.Contains(_order.RECEIPT_STATUS_SC))
                {
                    foreach (var receiptDetail in Details)
                    {
                        // Each detail line is bound to the processor in turn, with the third
                        // argument true, before CancelAll runs for the receipt ID; a receipt with
                        // three lines calls CancelAll three times.
                        info.Processor.SetProcessData(receiptDetail.RECEIPT_ID, receiptDetail.LINE_ID, true);
                        info.Processor.SetOptions(new ReceiptOptions()
                        {
                            SyncUpdateOrder = true
                        });
                        info.Processor.CancelAll(receiptDetail.RECEIPT_ID);
                    }
                }
            }
        }
        /// <summary>
        /// 订单状态检查
        /// </summary>
        /// <param name="status"></param>
        private void CheckOrderStatus(params int[] status)
        {
            // Any passed status that equals the order's current one is a failure; the message
            // lists the display names of the passed statuses for which the RECEIPT_STATUS
            // setting's HasProcess is true.
            if (status.Contains(_order.RECEIPT_STATUS_SC))
            {
                var setting = new SysCodeSetting(SysCodeSetting.RECEIPT_STATUS, _unity);
                List<string> disabledStatus = new List<string>();
                foreach (int s in status)
                {
                    if (setting.HasProcess(s))
                    {
                        disabledStatus.Add(setting.GetDetailName(s.ToString()));
                    }
                }
                throw new BusinessException(string.Format(("入库订单是{0}状态").R(), string.Join(",", disabledStatus)));
            }
            // Cancelled and Closed orders are rejected even when those statuses are not passed in.
            if (_order.RECEIPT_STATUS_SC.Equals(DTO.Enum.CommonStatus.Cancelled) || _order.RECEIPT_STATUS_SC.Equals(DTO.Enum.CommonStatus.Closed))
            {
                throw new BusinessException("Outbound_000405".R());
            }
        }

        /// <summary>
        /// 订单步骤检查
        /// </summary>
        private void CheckOrderFlow()
        {
            var allStep = _processInfo.Select(n => n.Step).ToArray();
           var startOrEndSteps = new int[] {
               DTO.Enum.OrderStatus.New,
                DTO.Enum.OrderOptionStep.Closed,
                DTO.Enum.OrderOptionStep.Cancelled
            };

            // Every process-list row outside New, Closed and Cancelled needs a processor with the
            // same step, else the first uncovered step's description is thrown.
            foreach (receipt_process_list p in AllProcess.Where(n => !startOrEndSteps.Contains(n.EXECUTE_RPSTEP_SC)))
            {
                if (!allStep.Contains(p.EXECUTE_RPSTEP_SC))
                {
                    throw new BusinessException("Outbound_000403".R() + ":" + p.EXECUTE_RPSTEP_DESCR.R());
                }
            }
        }

        /// <summary>
        /// 订单存在性检查
        /// </summary>
        private void CheckOrderExist()
        {
            if (_order == null)
            {
                throw new BusinessException("Outbound_000006".R());
            }
        }

        #region 数据检索与转换
        /// <summary>
        /// 获取所有订单处理步骤
        /// </summary>
        /// <returns></returns>
        private List<receipt_process_list> GetReceiptProcessList(string receiptId)
        {
            return _crud.GetByQuery<receipt_process_list>(n => n.RECEIPT_ID == receiptId, true, false);
        }

        protected List<receipt_process_list> AllProcess
        {
            get
            {
                if (_allProcess == null)
                {
                    _allProcess = GetReceiptProcessList(_order.RECEIPT_ID);
                }
                return _allProcess;
            }
        }

        /// <summary>
        /// Ties a step number to the order statuses at which it reverses, whether it should run,
        /// and the processor that does the work.
        /// </summary>
        private class ReceiptStepProcessorInfo
        {
            public int Step { get; set; }
            public List<int> Status { get; set; }
            public bool IsNeedProcess { get; set; }
            public InboundProcessor Processor { get; set; }
            public IOrderProcessor OrderProcessor { get; set; }
        }

        private receipt GetOrder(string receiptId)
        {
           // The ID may be the internal receipt ID or either external one; the first match wins,
           // and null comes back when none match.
           return _crud.GetByQuery<receipt>(q => q.RECEIPT_ID == receiptId || q.EXTERNAL_RECEIPT_ID == receiptId || q.EXTERNAL_RECEIPT_ID2 == receiptId, true, false).FirstOrDefault();
        }
        #endregion

        #region 入口

        CrudRepositoryBase _crud;
        IWmsWorkContext _unity;
        /// <summary>
        /// When true, CancelToOpen adds a ReceiptCustomProcessor for each recorded step before the
        /// flow check.
        /// </summary>
        public bool IsSetCustomStep { get; set; }

        /// <summary>
        /// The work context and its repository.
        /// </summary>
        public ReceiptReverseGoBack(IWmsWorkContext unity)
        {
            _unity = unity;
            _crud = unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// Each processing step of the receipt (other than New, Closed and Cancelled) that has no
        /// processor yet gets a custom step processor (ReceiptCustomProcessor), which resets that
        /// step when the order is reversed from its current status.
        /// </summary>
        private void SetCustomStepProcessor(string receiptId)
        {
            // Existing entries are kept, and a step already present is skipped below, so calling
            // this twice adds no duplicates.
            _processInfo ??= new List<ReceiptStepProcessorInfo>();
            var skipSteps = new int[] { DTO.Enum.OrderStatus.New, DTO.Enum.OrderOptionStep.Closed, DTO.Enum.OrderOptionStep.Cancelled };
            foreach (receipt_process_list p in GetReceiptProcessList(receiptId).Where(n => !skipSteps.Contains(n.EXECUTE_RPSTEP_SC)))
            {
                if (_processInfo.Any(n => n.Step == p.EXECUTE_RPSTEP_SC))
                {
                    continue;
                }
                var processor = _unity.Resolve<SCM.WMS7.Service.Common.Processor.ReceiptCustomProcessor>();
                processor.CustomStep = p.EXECUTE_RPSTEP_SC;
                processor.CustomStepDescription = p.EXECUTE_RPSTEP_DESCR;
                _processInfo.Add(new ReceiptStepProcessorInfo
                {
                    Step = p.EXECUTE_RPSTEP_SC,
                    Status = new List<int> { _order.RECEIPT_STATUS_SC },
                    IsNeedProcess = true,
                    Processor = processor
                });
            }
        }
        public void Init(receipt order)
        {
            _order = order;
            // Clearing the caches makes Details and AllProcess reload for the new order instead of
            // returning another receipt's rows.
            Reset();
        }
        
        private void Reset()
        {
            _allProcess = null;
            _detail = null;
        }
        #endregion
    }
}
