// Part of the stand-ins for the other systems of the suite: the records those systems keep (attachments,
// transport modes, holidays, items, messages, ...), in memory, one list per record type. The stand-ins keep
// what callers give them here and answer from it; the host or a test can put records in the same way.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.StandIns
{
    public static class SuiteStore
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<Type, List<object>> Lists = new Dictionary<Type, List<object>>();

        public static void Put<T>(T record)
        {
            if (record == null)
                return;
            lock (Sync)
                ListOf(typeof(T)).Add(record);
        }

        /// <summary>Replaces the records that match with the given one, or adds it when none matches.</summary>
        public static void Upsert<T>(T record, Func<T, bool> sameAs)
        {
            if (record == null)
                return;
            lock (Sync)
            {
                var list = ListOf(typeof(T));
                list.RemoveAll(o => sameAs((T)o));
                list.Add(record);
            }
        }

        public static List<T> All<T>()
        {
            lock (Sync)
                return ListOf(typeof(T)).Cast<T>().ToList();
        }

        public static int Remove<T>(Func<T, bool> match)
        {
            lock (Sync)
                return ListOf(typeof(T)).RemoveAll(o => match((T)o));
        }

        public static void Clear()
        {
            lock (Sync)
                Lists.Clear();
        }

        private static List<object> ListOf(Type type)
        {
            if (!Lists.TryGetValue(type, out var list))
            {
                list = new List<object>();
                Lists[type] = list;
            }
            return list;
        }
    }
}
