using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.InvCount.Random.RandomDimension
{
    /// <summary>Random sampling helpers of the random inventory count.</summary>
    public static class MathEx
    {
        /// <summary>
        /// <paramref name="count"/> different random numbers from <paramref name="min"/> to
        /// <paramref name="max"/> (both included), in the order drawn; all of the range when it
        /// holds no more than count numbers.
        /// </summary>
        public static List<int> GetRandomNums(int min, int max, int count)
        {
            var pool = Enumerable.Range(min, max < min ? 0 : max - min + 1).ToList();
            if (count >= pool.Count)
            {
                return pool;
            }
            var result = new List<int>(count);
            for (int i = 0; i < count; i++)
            {
                // Partial Fisher-Yates: the drawn number is swapped out of the remaining pool.
                int j = System.Random.Shared.Next(i, pool.Count);
                (pool[i], pool[j]) = (pool[j], pool[i]);
                result.Add(pool[i]);
            }
            return result;
        }
    }
}
