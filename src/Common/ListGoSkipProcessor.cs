/*
 * Filters an in-memory list down to the entries that match a chosen anchor entry on the fields
 * named in a skip setting. CalcSkipIndex from the GoSkipProcessor base picks the anchor.
 * RegenerateSkipDataSetting rewrites the setting's position conditions as equality with the
 * anchor's values, and those conditions are applied to the list through a dynamic Where.
 */
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;


namespace SCM.WMS7.Service.Common
{
    public class ListGoSkipProcessor<T> : GoSkipProcessor<T> where T : class, DTO.Api.IsDataCompleted
    {
        protected override bool IsMulitPositionItem => true;

        /// <summary>
        /// A null setting returns the input list itself, and a negative index returns an empty
        /// list. Otherwise the result holds every element, the anchor included, whose position
        /// fields equal the anchor's.
        /// </summary>
        public List<T> CalcSkipDatas(List<T> allData, GoSkipSetting skipSetting)
        {
            if (skipSetting == null) return allData;

            var result = new List<T>();

            int skipIndex = CalcSkipIndex(allData, skipSetting);

            if (skipIndex < 0) return result;

            T itData = allData[skipIndex];

            skipSetting = RegenerateSkipDataSetting(itData, skipSetting);

            return allData.AsQueryable().Where(skipSetting.Position).ToList();
        }

        /// <summary>
        /// Changes the passed setting in place and returns the same object, so the caller's
        /// GoSkipSetting keeps the EQ conditions afterwards. If a Field is not a public property of
        /// T, GetProperty returns null and GetValue throws.
        /// </summary>
        private GoSkipSetting RegenerateSkipDataSetting(T data, GoSkipSetting skipSetting)
        {
            var type = typeof(T);

            foreach (var item in skipSetting.Position.Items)
            {
                var val = type.GetProperty(item.Field).GetValue(data);
                item.Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.EQ;
                item.Value = val;
            }

            return skipSetting;
        }
    }
}
