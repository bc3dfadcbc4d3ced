using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// Runs one action over many inputs in parallel: the inputs are split into groups, each group
    /// is handed to the action as one object (a List&lt;object&gt;), and the failures are collected so
    /// that BuildBigException can raise them together once every group has run.
    /// </summary>
    public class MultiTask
    {
        /// <summary>
        /// Splits <paramref name="inputs"/> into at most <paramref name="groupCount"/> groups of
        /// neighbouring items (sizes differ by at most one); each group is a List&lt;object&gt;.
        /// </summary>
        public static List<object> InputObjectsGroups(List<object> inputs, int groupCount)
        {
            var result = new List<object>();
            if (inputs == null || inputs.Count == 0)
            {
                return result;
            }
            groupCount = Math.Max(1, Math.Min(groupCount, inputs.Count));
            int size = inputs.Count / groupCount, rest = inputs.Count % groupCount, start = 0;
            for (int i = 0; i < groupCount; i++)
            {
                int count = size + (i < rest ? 1 : 0);
                result.Add(inputs.GetRange(start, count));
                start += count;
            }
            return result;
        }

        /// <summary>Splits <paramref name="inputs"/> into one group per processor (see InputObjectsGroups).</summary>
        public static List<object> SplitInputObjects(List<object> inputs)
        {
            return InputObjectsGroups(inputs, Environment.ProcessorCount);
        }

        /// <summary>
        /// Runs <paramref name="action"/> once for each input, at most
        /// <paramref name="maxDegreeOfParallelism"/> at a time, and returns the exceptions thrown
        /// (empty when every run succeeded).
        /// </summary>
        public List<Exception> Go(Action<object> action, List<object> inputs, int maxDegreeOfParallelism)
        {
            var errors = new ConcurrentQueue<Exception>();
            if (action == null || inputs == null || inputs.Count == 0)
            {
                return errors.ToList();
            }
            var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, maxDegreeOfParallelism) };
            Parallel.ForEach(inputs, options, input =>
            {
                try
                {
                    action(input);
                }
                catch (Exception ex)
                {
                    errors.Enqueue(ex);
                }
            });
            return errors.ToList();
        }

        /// <summary>Throws one BusinessException carrying every message of <paramref name="errors"/>; does nothing when there are none.</summary>
        public void BuildBigException(List<Exception> errors)
        {
            if (errors == null || errors.Count == 0)
            {
                return;
            }
            throw new BusinessException(string.Join(Environment.NewLine, errors.Select(e => e.Message)));
        }
    }
}
