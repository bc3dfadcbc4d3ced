/*
 * Keeps callbacks to run on a shipping order detail before its status is updated, invoked in the
 * order they were registered.
 */
using System;
using System.Collections.Generic;

using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.Common.ProcessHook
{
    public class DefaultOutboundProcessorHook : IOutboundProcessorHook
    {
        List<Action<shipping_order_detail>> doBeforeUpdateStatusFuncs;
        public DefaultOutboundProcessorHook()
        {
            doBeforeUpdateStatusFuncs = new List<Action<shipping_order_detail>>();
        }

        /// <summary>
        /// 注册钩子回调
        /// </summary>
        /// <param name="func"></param>
        public void RegisterDoBeforeUpdateStatus(Action<shipping_order_detail> func)
        {
            // Delegate equality (same method and target) is used, so registering the same delegate
            // twice has no effect.
            if (doBeforeUpdateStatusFuncs.Contains(func))
            {
                return;
            }
            doBeforeUpdateStatusFuncs.Add(func);
        }

        /// <summary>
        /// 实际执行钩子
        /// </summary>
        /// <param name="detail"></param>
        public void DoBeforeUpdateStatus(shipping_order_detail detail)
        {
            // An exception from one callback stops the rest; a callback that registers another
            // during this loop makes the List enumeration throw.
            foreach (var func in doBeforeUpdateStatusFuncs)
            {
                func.Invoke(detail);
            }
        }
    }
}
