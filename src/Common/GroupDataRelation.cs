/*
 * Groups items under a key item, so each key maps to the list of items added under it; keys are
 * compared by T's dictionary equality.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common
{
    public class GroupDataRelation<T> where T : class
    {
        Dictionary<T, List<T>> Relations { get; set; }

        public GroupDataRelation()
        {
            Relations = new Dictionary<T, List<T>>();
        }

        /// <summary>
        /// Appends to the group's list and creates the list on first use.
        /// </summary>
        public void Add(T org, T group)
        {
            if (!Relations.ContainsKey(group))
            {
                Relations.Add(group, new List<T>());
            }
            Relations[group].Add(org);
        }

        /// <summary>
        /// Stores the given list itself as the group; a key already present throws.
        /// </summary>
        public void Add(List<T> org, T group)
        {
            if (Relations.ContainsKey(group))
            {
                throw new ArgumentException("group data重复添加");
            }

            Relations.Add(group, org);
        }

        /// <summary>
        /// An unknown group yields a new empty list, which is not stored.
        /// </summary>
        public List<T> Get(T group)
        {
            if (!Relations.ContainsKey(group))
            {
                return new List<T>();
            }
            return Relations[group];
        }


    }
}
