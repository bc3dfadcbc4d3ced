/*
 * Numbers the assignments of each task when the template's DISTRIBUTION_MODE is "10". Within one
 * customer and shipping order, the assignments of each task get consecutive RUNNING_NO values in
 * SeqNo order. Tasks whose TaskId contains the order id start at 1; other tasks continue after the
 * highest MAX_SEQ_NO stored for the wave. Each number is also copied to matching pack entries in
 * mutilPiecePickCaseDetails, and related splitDetails pairs are collected into
 * splitRemovedDetails.
 */
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo
{
    /// <summary>
    /// 计算流水号装饰者
    /// </summary>
    public partial class CalculatorPickTaskInfoCalcRunningNoDecorator : CalculatorPickTaskInfoDecorator
    {
        public CalculatorPickTaskInfoCalcRunningNoDecorator(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override void Decorator()
        {
            if (!IsValid())
            {
                return;
            }
            CalcRunningNo();
        }

        private bool IsValid()
        {
            return Template.DISTRIBUTION_MODE == "10";
        }

        /// <summary>
        /// 计算流水号
        /// 流水号：同一订单同一任务同一客户号 作为第几份任务
        /// </summary>
        public void CalcRunningNo()
        {
            // Grouping first by customer and then by shipping order means that one order shared by
            // two customers is numbered separately for each customer.
            var customerTasks = waitAssignInfoLists.SelectMany(x => x).GroupBy(x => x.CustomerId).ToList();
            IEnumerable<IGrouping<string, WavePickTaskInfo>> orderGroup = null;
            customerTasks.ForEach(x =>
            {
                if (orderGroup == null)
                {
                    orderGroup = x.GroupBy(n => n.ShippingOrderId);
                    return;
                }
                orderGroup = orderGroup.Concat(x.GroupBy(n => n.ShippingOrderId));
            });
            orderGroup.ToList().ForEach(x =>
            {
                // Grouping by TaskId inside each order group restarts the numbering, at 1 or at
                // the stored base, for every task.
                var group = x.GroupBy(n => n.TaskId).ToList();
                group.ForEach(n =>
                {
                    int num = 1;
                    // Ordering by SeqNo (the info's sequence in its task) keeps the numbering stable:
                    // the earliest gets the lowest number.
                    var tasks = n.OrderBy(m => m.SeqNo).ToList();
                    // n.Key is the TaskId and x.Key is the shipping order id; the test is a
                    // substring check.
                    if (n.Key.Contains(x.Key))
                    {
                        tasks.ForEach(m =>
                        {
                            m.RUNNING_NO = num;
                            // Every non-CombineCase entry in a pack detail with the same pack code
                            // gets this number. When several assignments share a PackId, the last
                            // one numbered overwrites the earlier values.
                            mutilPiecePickCaseDetails.ForEach(w =>
                            {
                                if (w.PackCode == m.PackId)
                                {
                                    w.ASSIGN_INFO_LIST.ForEach(l =>
                                    {
                                        if ((int)l.Mode != (int)WavePickTaskMode.CombineCase)
                                        {
                                            l.RUNNING_NO = num;
                                        }
                                    });
                                }
                            });

                            num++;
                            // A pair whose value list holds several numbered assignments is
                            // appended once for each of them.
                            splitRemovedDetails.AddRange(splitDetails.Where(n => n.Value != null && n.Value.Contains(m)));
                        });
                    }
                    else
                    {
                        // The base is the largest MAX_SEQ_NO among runningNoTasks rows whose
                        // SHIPPING_ORDER_ID equals the template's WaveNbr, or 0 when there is
                        // none. Example: base 7 with three assignments gives 8, 9 and 10. The base
                        // is read again for each task but not updated here, so two tasks in this
                        // branch both start after 7.
                        var currentRunningNo = runningNoTasks.Where(n => n.SHIPPING_ORDER_ID == Template.WaveNbr).Max(n => n.MAX_SEQ_NO);
                        currentRunningNo = currentRunningNo == null ? 0 : currentRunningNo;
                        tasks.ForEach(m =>
                        {
                            m.RUNNING_NO = (decimal)currentRunningNo + num;
                            mutilPiecePickCaseDetails.ForEach(w =>
                            {
                                if (w.PackCode == m.PackId)
                                {
                                    w.ASSIGN_INFO_LIST.ForEach(l =>
                                    {
                                        if ((int)l.Mode != (int)WavePickTaskMode.CombineCase)
                                        {
                                            l.RUNNING_NO = (decimal)currentRunningNo + num;
                                        }
                                    });
                                }
                            });

                            num++;
                            splitRemovedDetails.AddRange(splitDetails.Where(n => n.Value != null && n.Value.Contains(m)));
                        });
                    }
                });
            });
        }
    }
}
