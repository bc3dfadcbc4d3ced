/*
 * Rebuilds a JSON object so that each property name is lowercased and each underscore followed by
 * a letter is removed, with that letter upper-cased. It recurses into nested objects. The input
 * object is left unchanged, and a new JObject is returned.
 */
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace SCM.WMS7.Service.Common.Extensions
{
    public static class JObjectExtensions
    {
        /// <summary>
        ///将JObject中所有属性名称由下划线转办峰形式
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static JObject ToConvertToCamelCase(this JObject obj)
        {
            //将属性名称中的下划线去掉，并将下划线后的第一个字母转换为大写
            Regex regex = new Regex("_([a-z])");
            JObject convertedJObect = new JObject();
            foreach (JProperty proObj in obj.Properties())
            {
                // The name is lowercased before the regex runs, so ORDER_ID becomes order_id and
                // then orderId. An underscore before a digit is kept, so LINE_2_ID becomes
                // line_2Id.
                string proName = regex.Replace(proObj.Name.ToLower(), match => match.Groups[1].Value.ToUpper());
                JToken proValue = proObj.Value;
                //判断当前JObject是否还有下级JObject,如果有需递归
                if (proValue.Type == JTokenType.Object)
                {
                    proValue = ToConvertToCamelCase((JObject)proValue);
                }
                // JObject.Add throws if two source names collapse to the same result, for example
                // AB and ab both becoming ab.
                convertedJObect.Add(proName, proValue);
            }
            return convertedJObect;
        }
    }
}
