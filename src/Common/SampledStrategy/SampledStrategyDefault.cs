/*
 * Abstract base for sampling strategies over items of type T, where subclasses implement
 * RandomFetch by combining GetRate, GetRandomNumByRate and FetchRandom. The rate comes from an
 * optional injected ISampledRateGenerate. When the parameterless constructor is used, GetRate
 * yields 0, which GetRandomNumByRate turns into a count of 0.
 */
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.TaskEx;
using Quantum.FrameWorkCore.Dapper;
using System.Collections.Generic;
using System.Linq;
using System;
using Dapper;
using Newtonsoft.Json.Linq;
using Microsoft.EntityFrameworkCore;
using Dapper.Contrib.Extensions;
using Quantum.Framework;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.Common.SampledStrategy
{
    /// <summary>
    /// 抽检策略默认实现
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class SampledStrategyDefault<T> : ISampledStrategy<T>, ISampledRateGenerate
    {
        private ISampledRateGenerate sampledRateGenerate;

        /// <summary>
        /// 顺序抽取算法
        /// </summary>
        /// <param name="allData"></param>
        /// <returns></returns>
        public abstract List<T> RandomFetch(List<T> allData);

        public SampledStrategyDefault()
        {

        }

        public SampledStrategyDefault(ISampledRateGenerate sampledRateGenerate)
        {
            this.sampledRateGenerate = sampledRateGenerate;
        }

        /// <summary>
        /// 获取当前抽检比率
        /// </summary>
        /// <returns></returns>
        public int GetRate()
        {
            // No generator means no rate: 0 rather than an exception.
            if (sampledRateGenerate == null)
            {
                return 0;
            }
            return sampledRateGenerate.GetRate();
        }

        /// <summary>
        /// 根据抽检率去获取需要随机抽取的数量
        /// </summary>
        /// <param name="totalRandomCount">应抽样本数</param>
        /// <param name="rate">抽取率</param>
        protected int GetRandomNumByRate(int totalRandomCount, int rate)
        {
            if (rate <= 0)
            {
                return 0;
            }
            // Rounds up in decimal, so any positive rate takes at least one item from a non-empty
            // set. For example, 7 items at 15% gives 1.05, which rounds up to 2, while 0 items
            // gives 0.
            return Convert.ToInt32(Math.Ceiling((decimal)totalRandomCount * rate / 100.0m));
        }

        /// <summary>
        /// 从数据中随机抽取制定数量的记录，将抽取的记录从数据中移除
        /// </summary>
        /// <param name="data"></param>
        /// <param name="randomNum"></param>
        /// <returns></returns>
        protected List<T> FetchRandom(List<T> data, decimal randomNum)
        {
            // Draws without replacement by removing each picked index, so the caller's list is
            // left holding only the items not picked. The count is expected to be no larger than
            // data.Count, and a fractional count such as 2.5 loops three times.
            Random random = new Random();
            List<T> list = new List<T>();
            while (randomNum > 0)
            {
                var index = random.Next(data.Count);
                var t = data.Get(index);
                data.RemoveAt(index);
                list.Add(t);
                randomNum--;
            }
            return list;
        }


    }
}
