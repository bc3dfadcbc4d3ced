/*
 * Remembers which id and type pairs have been seen, so a caller can act on each pair once. IsLoged
 * looks the pair up in the map a subclass supplies, adds it when missing, and reports whether it
 * was already there. PerRequestLogIdCount keeps that map in PerRequestData under the given name,
 * so every instance built with the same name during one request shares a single map.
 */
using Quantum.FrameWorkCore.UserSession;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.LogIdCount
{
    public abstract class LogIdCountAbstrator
    {
        protected abstract Dictionary<string, List<string>> GetLogedIds();

        public LogIdCountAbstrator()
        {
            IsSupportEmptyId = true;
        }

        /// <summary>
        /// Example: IsLoged("A","x") returns false and records the pair, a repeat call returns
        /// true, and IsLoged("A","y") returns false again.
        /// </summary>
        public bool IsLoged(string id, string type)
        {
            var logedIds = GetLogedIds();
            // Empty ids are never recorded; with IsSupportEmptyId true (the default) they are
            // reported as not logged on every call.
            if (string.IsNullOrEmpty(id))
                return !IsSupportEmptyId;

            if (!(logedIds.ContainsKey(id) && logedIds[id].Contains(type)))
            {
                if (!logedIds.ContainsKey(id))
                    logedIds.Add(id, new List<string>());

                logedIds[id].Add(type);

                // Gives subclasses the chance to write the updated map back after each new pair.
                RecordLogedIds(logedIds);
                return false;
            }

            return true;
        }

        protected virtual void RecordLogedIds(Dictionary<string, List<string>> logedIds)
        {

        }

        public bool IsSupportEmptyId { get; set; }
    }

    public class PerRequestLogIdCount : LogIdCountAbstrator
    {
        string key;
        public PerRequestLogIdCount(string name)
        {
            this.key = InitKey(name);

            Dictionary<string, List<string>> logedIds = PerRequestData.GetCallContextValue(key) as Dictionary<string, List<string>>;
            // An existing map left by an earlier instance with the same name is reused; otherwise
            // one is stored now so GetLogedIds can find it later.
            if (logedIds == null)
            {
                logedIds = new Dictionary<string, List<string>>();
                PerRequestData.SetCallContextValue(key, logedIds);
            }
        }

        private string InitKey(string name)
        {
            return name + "-LogedIds";
        }


        protected override Dictionary<string, List<string>> GetLogedIds()
        {
            return PerRequestData.GetCallContextValue(key) as Dictionary<string, List<string>>;
        }

        protected override void RecordLogedIds(Dictionary<string, List<string>> logedIds)
        {
            PerRequestData.SetCallContextValue(key, logedIds);
        }
    }
}
