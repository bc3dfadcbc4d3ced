/*
 * Finds which item in a list to move to next, skipping completed items, and can rotate the list so
 * that item comes first. CalcSkipIndex runs the steps. CalcPositionItemIndex finds an anchor item
 * and stores its index, plus whether it was the fallback first item, in two fields.
 * CalcGoDirectIndex then reads those fields and applies the one-by-one or field-based rules, with
 * optional wrap-around. The fields are rewritten on each call, so the two steps must run in that
 * order.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Sample;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Common
{
    public class GoSkipProcessor<T> where T : class, SCM.WMS7.DTO.Api.IsDataCompleted
    {

        /// <summary>
        /// Anchor index set by CalcPositionItemIndex, or -1 when no uncompleted anchor was found.
        /// </summary>
        int positionItemIndex;
        /// <summary>
        /// True when no Position match existed and the first item became the anchor, which lets
        /// IsFirstControl select that item itself.
        /// </summary>
        bool positionItemIsFirst;

        /// <summary>
        /// False unless overridden, so the first Position match is used; an override returning true
        /// takes the last match.
        /// </summary>
        protected virtual bool IsMulitPositionItem { get; }

        /// <summary>
        /// Rotates the list so the chosen item leads and keeps the order otherwise; e.g. five items
        /// with skip index 2 become items 2, 3, 4, 0, 1. A skip index of 0, -1 or Count and above
        /// gives an unchanged copy.
        /// </summary>
        public List<T> AdjustIndex(List<T> data, GoSkipSetting skipSetting)
        {
            List<T> dataReturn = new List<T>();
            int skipIndex = CalcSkipIndex(data, skipSetting);
            if (skipIndex > 0 && skipIndex < data.Count)
            {
                dataReturn.AddRange(data.Skip(skipIndex));
                dataReturn.AddRange(data.Take(skipIndex));
            }
            else
            {
                dataReturn = new List<T>(data);
            }
            return dataReturn;

        }


        /// <summary>
        /// A null or empty list returns -1, and a null setting is replaced by defaults. The index,
        /// setting and list are logged as JSON.
        /// </summary>
        public int CalcSkipIndex(List<T> data, GoSkipSetting skipSetting)
        {
            int index = -1;
            if (data == null || data.Count == 0)
            {
                return index;
            }
            if (skipSetting == null)
            {
                skipSetting = new GoSkipSetting();
            }

            //计算当前的商品数据，进行处理 
            CalcPositionItemIndex(data, skipSetting);

            index = CalcGoDirectIndex(data, skipSetting);
            Quantum.FrameWorkCore.Log.LogEx.LogInfo("CalcSkipIndex_index:" + index.ToString());
            Quantum.FrameWorkCore.Log.LogEx.LogInfo("CalcSkipIndex_skipSetting:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(skipSetting));
            Quantum.FrameWorkCore.Log.LogEx.LogInfo("CalcSkipIndex_data:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(data));
            return index;
        }

        private int CalcGoDirectIndex(List<T> data, GoSkipSetting skipSetting)
        {
            //index 经过 skipSetting 的type 处理，得到新的index
            if (positionItemIndex < 0)
            {
                return positionItemIndex;
            }

            int itemIndex = positionItemIndex;
            // One-by-one mode steps from the anchor to the nearest uncompleted item and ignores
            // any field.
            if (skipSetting.DirectionOneByOne)
            {
                if (skipSetting.Direction == null || skipSetting.Direction == DTO.Enum.LocDirection.Down)
                {
                    // The fallback first anchor may be chosen itself when IsFirstControl is set;
                    // otherwise the search starts after the anchor, e.g. anchor 2 with item 3
                    // completed and item 4 open gives 4.
                    if (positionItemIsFirst && skipSetting.IsFirstControl)
                    {
                        itemIndex = data.FindIndex(itemIndex, n => !n.IsCompleted);

                    }
                    else
                    {
                        itemIndex = data.FindIndex(itemIndex + 1, n => !n.IsCompleted);
                    }

                }
                if (skipSetting.Direction == DTO.Enum.LocDirection.Up)
                {
                    // Nothing lies before the first item, so -1 is set and the wrap step below
                    // decides.
                    if (itemIndex == 0)
                    {
                        itemIndex = -1;
                    }
                    else
                    {
                        itemIndex = data.FindLastIndex(itemIndex - 1, n => !n.IsCompleted);
                    }

                }

                //处理  下一个自动匹配
                if (skipSetting.IsLookupCircle && ((itemIndex < 0) || itemIndex == data.Count))
                {
                    if (skipSetting.Direction == null || skipSetting.Direction == DTO.Enum.LocDirection.Down)
                    {
                        itemIndex = 0;
                        itemIndex = data.FindIndex(itemIndex, n => !n.IsCompleted);//将从0 开始 跳过已经提交的数据，直到找到，匹配的数据。

                    }
                    else
                    {
                        itemIndex = data.Count - 1;
                        itemIndex = data.FindLastIndex(itemIndex, n => !n.IsCompleted);
                    }

                }

                return itemIndex;
            }
            else
            {
                string field = skipSetting.Field;
                // With no Field and no DirectionType there is nothing to filter on, so the anchor
                // index is returned.
                if ((!string.IsNullOrEmpty(skipSetting.Field) || skipSetting.DirectionType != null) == false)
                {
                    return itemIndex;
                }

                // A set DirectionType overrides Field: its name is Pascal-cased and passed through
                // MapField to name a property of T; an unknown property leaves the anchor index
                // unchanged.
                if (skipSetting.DirectionType != null)
                {
                    field = (skipSetting.DirectionType.ToString()).ToPascalCase();
                }
                if (skipSetting.DirectionType != null)
                {
                    field = SCM.WMS7.Service.Common.Utility.MapField(field, SCM.WMS7.DTO.Enum.NamedMethod.Snake, SCM.WMS7.DTO.Enum.NamedMethod.Pascal);
                }

                var fieldInfo = typeof(T).GetProperty(field);
                if (fieldInfo != null)
                {
                    if (skipSetting.Direction == null || skipSetting.Direction == DTO.Enum.LocDirection.Down)
                    {
                        // Searches from the anchor, inclusive, for an uncompleted item whose
                        // property text does not contain TypeValue; the up branch searches
                        // backward from the anchor.
                        itemIndex = data.FindIndex(itemIndex, n =>
                        {
                            return !n.IsCompleted
                        && !Convert.ToString(fieldInfo.GetValue(n)).Contains(skipSetting.TypeValue);

                        });

                    }
                    if (skipSetting.Direction == DTO.Enum.LocDirection.Up)
                    {
                        itemIndex = data.FindLastIndex(itemIndex, n =>
                        {
                            return !n.IsCompleted
                        && !Convert.ToString(fieldInfo.GetValue(n)).Contains(skipSetting.TypeValue);

                        });

                    }

                    //处理  下一个自动匹配
                    if (skipSetting.IsLookupCircle)
                    {
                        if (itemIndex < 0 || itemIndex == data.Count)
                        {
                            itemIndex = 0;
                            itemIndex = data.FindIndex(itemIndex, n => !n.IsCompleted);//将从0 开始 跳过已经提交的数据，直到找到，匹配的数据。
                        }
                    }

                }
                return itemIndex;
            }

        }



        /// <summary>
        /// 计算匹配对象
        /// </summary>
        private void CalcPositionItemIndex(List<T> data, GoSkipSetting skipSetting)
        {
            int index = 0;
            T itemConvertValue = default(T);
            positionItemIsFirst = false;
            if (skipSetting.Position != null)
            {
                var matchData = data.AsQueryable().Where(skipSetting.Position);
                if (IsMulitPositionItem == false)
                {
                    itemConvertValue = matchData.FirstOrDefault();
                }
                else
                {
                    itemConvertValue = matchData.LastOrDefault();
                }
            }
            // With no Position condition or no match, the first item is used.
            if (itemConvertValue == null)
            {
                itemConvertValue = data.First();
                positionItemIsFirst = true;
            }

            if (itemConvertValue != null)
            {
                index = data.IndexOf(itemConvertValue);
                // A completed anchor moves forward to the next uncompleted item and wraps to the
                // list start only if IsLookupCircle is set; the index is -1 if no such item
                // remains.
                if (itemConvertValue.IsCompleted)
                {
                    index = data.FindIndex(index, n => !n.IsCompleted);
                    if (index < 0 && skipSetting.IsLookupCircle)
                    {
                        index = data.FindIndex(n => !n.IsCompleted);
                    }
                }
                if (index >= 0)
                {
                    itemConvertValue = data[index];
                }
            }
            else
            {
                index = -1;

            }

            positionItemIndex = index;
        }

    }
}
