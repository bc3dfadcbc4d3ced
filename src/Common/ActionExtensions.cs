/*
 * Fills in MVC action arguments that model binding left empty, by reading the request body or form
 * directly. MakeParameter classifies the request by Content-Type, picks reference-type parameters
 * whose argument is missing, null or no different from a freshly constructed instance, and hands
 * them to the JSON, form or XML reader. Each reader converts text into the parameter's type
 * through GetInstance or GetXmlInstance and stores it through SetActionArgumentsValue, which
 * applies the optional processValueFunc. The JSON path falls back from whole-body, to
 * named-member, to property-by-property binding, and finally to reading the body as url-encoded
 * keys rebuilt into nested JSON. Missing string parameters are then set to empty strings for every
 * content type.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WCFEx.ToApi.Common.Converters;
using Quantum.Framework.Core.StandardLib.JsonEx;
using SCM.WMS7.Service.Common.Converts;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace SCM.WMS7.Service.Common
{
    public static class ActionExtensions
    {
        /// <summary>
        /// Request body kinds that MakeParameter tells apart; NORMAL means none of the recognised
        /// types, so no body-based binding is attempted.
        /// </summary>
        private enum ContentType : int
        {
            NORMAL = 0,
            JSON = 1,
            FORM = 2,
            XML = 3
        }
        /// <summary>
        /// Works only by rewriting context.ActionArguments, so it must run before the action
        /// executes. When processValueFunc is given, it receives each rebuilt value, and whatever
        /// it returns becomes the argument.
        /// </summary>
        public static void MakeParameter(this ActionExecutingContext context, Func<object, object> processValueFunc = null)
        {
            var mContentType = GetContentType(context.HttpContext.Request);
            var mArguments = context.ActionArguments;
            if (mContentType != ContentType.NORMAL)
            {
                // Only class-typed, non-string parameters are candidates, and only when binding
                // gave nothing usable: no entry, a null entry, or an instance that
                // IsNoValueInstance reports as empty. Example: a bound Order whose properties all
                // equal those of new Order() is rebuilt from the body, while one with any property
                // changed is left alone.
                var mParameters = context.ActionDescriptor?.Parameters?.Where(x => x.ParameterType.IsClass && x.ParameterType != typeof(string) && (!mArguments.TryGetValue(x.Name, out object mValue) || mValue == null || IsNoValueInstance(mValue)))?.ToList();
                if (mParameters != null && mParameters.Count > 0)
                {
                    switch (mContentType)
                    {
                        case ContentType.JSON:
                            {
                                MakJsonParameter(context, mParameters, processValueFunc);
                                break;
                            }
                        case ContentType.FORM:
                            {
                                MakFormParameter(context, mParameters, processValueFunc);
                                break;
                            }
                        case ContentType.XML:
                            {
                                MakXmlParameter(context, mParameters, processValueFunc);
                                break;
                            }
                        default:
                            break;
                    }
                }
            }

            // Runs for every content type, NORMAL included: each string parameter with no entry or
            // a null entry becomes "", so actions never receive a null string from here. Strings
            // that are already bound, even to empty text, are kept.
            var mStringParametes = context.ActionDescriptor?.Parameters?.Where(x => x.ParameterType == typeof(string) && (!mArguments.TryGetValue(x.Name, out object mValue) || mValue == null))?.ToArray();
            if (!StringHelper.IsEmpty(mStringParametes))
            {
                foreach (var item in mStringParametes)
                {
                    context.ActionArguments[item.Name] = "";
                }
            }
        }

        /// <summary>
        /// Form binding works per parameter: a value posted under the parameter's own name wins;
        /// otherwise a new instance is filled property by property from form fields named after the
        /// properties.
        /// </summary>
        private static void MakFormParameter(ActionExecutingContext context, IList<ParameterDescriptor> parameters, Func<object, object> processValueFunc)
        {
            foreach (var mParameter in parameters)
            {
                // Types with a TypeCode other than Object are converted directly from the field
                // named after the parameter.
                if (Type.GetTypeCode(mParameter.ParameterType) != TypeCode.Object)
                {
                    GetFromValue(context.HttpContext.Request, mParameter.Name, mParameter.ParameterType, (value) =>
                    {
                        SetActionArgumentsValue(context, value, mParameter.Name, processValueFunc);
                    });
                }
                else if (mParameter.ParameterType != typeof(object) && mParameter.ParameterType.IsClass)
                {
                    bool mSetValue = false;
                    object mInstance = null;
                    GetFromValue(context.HttpContext.Request, mParameter.Name, mParameter.ParameterType, (value) =>
                    {
                        mInstance = value;
                        mSetValue = true;
                    });

                    // Reached when neither the parameter name nor name + "Value" produced a value.
                    // The type needs a public parameterless constructor; if construction or a
                    // property set throws, the message is logged at debug level and the loop
                    // stops, keeping any properties already set.
                    if (mSetValue == false || mInstance == null)
                    {
                        try
                        {
                            mInstance = Activator.CreateInstance(mParameter.ParameterType);
                            var mPropertys = mParameter.ParameterType.GetProperties();
                            foreach (var mProperty in mPropertys)
                            {
                                GetFromValue(context.HttpContext.Request, mProperty.Name, mProperty.PropertyType, (value) =>
                                {
                                    mSetValue = true;
                                    mProperty.SetValue(mInstance, value, null);
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogDebug(ex.Message);
                        }
                    }

                    // mSetValue is true only if at least one field matched, so when no field
                    // matches, the argument stays as binding produced it.
                    if (mSetValue)
                    {
                        SetActionArgumentsValue(context, mInstance, mParameter.Name, processValueFunc);
                    }
                }
            }
        }

        /// <summary>
        /// callBack runs only with a non-null converted value, which lets callers tell "nothing
        /// posted" apart from a real value. Example: for name "qty" the lookup tries "qty", then
        /// "qtyValue".
        /// </summary>
        private static void GetFromValue(HttpRequest request, string name, Type type, Action<object> callBack)
        {
            object formValue = null;
            // File-list types take every uploaded file, not only those posted under this name; the
            // list may be empty but is not null, so the callback still runs.
            if (type == typeof(List<IFormFile>) || type == typeof(IList<IFormFile>))
            {
                formValue = request.Form.Files.ToList();
            }
            else
            {
                var data = HttpRequestExtions.Item(request, name);
                if (string.IsNullOrEmpty(data))
                {
                    data = HttpRequestExtions.Item(request, $"{name}Value");
                }

                if (!string.IsNullOrEmpty(data))
                {
                    formValue = GetInstance(data, type);
                }
            }

            if (formValue != null)
            {
                callBack(formValue);
            }
        }

        /// <summary>
        /// JSON binding: the body is read once and shared by all parameters. Each parameter then
        /// tries, in order, the whole body as its type, the body member named after the parameter,
        /// a new instance filled from top-level members that match property names, and finally the
        /// body read as url-encoded keys.
        /// </summary>
        private static void MakJsonParameter(ActionExecutingContext context, IList<ParameterDescriptor> parameters, Func<object, object> processValueFunc)
        {
            string bodyData = null;
            Dictionary<string, object> dictValues = null;
            foreach (var mParameter in parameters)
            {
                object value = null;
                if (bodyData == null)
                {
                    // Rewinds a body that earlier code already consumed, then enables buffering so
                    // the stream can be read here and again later. ReadToEnd is waited on
                    // synchronously because this method is synchronous.
                    if (context.HttpContext.Request.Body.Position != 0)
                    {
                        context.HttpContext.Request.Body.Seek(0, SeekOrigin.Begin);
                    }
                    context.HttpContext.Request.EnableBuffering();
                    bodyData = new StreamReader(context.HttpContext.Request.Body).ReadToEndAsync().GetAwaiter().GetResult();
                }
                value = GetInstance(bodyData, mParameter.ParameterType);
                if (value == null)
                {
                    if (dictValues == null)
                    {
                        // Parsed at most once and reused. A body that does not parse as a JSON
                        // object yields an empty dictionary, which skips the next two steps.
                        // DateParseHandling.None in JsonSettings keeps date-like strings as
                        // strings here.
                        dictValues = GetInstance<Dictionary<string, object>>(bodyData) ?? new Dictionary<string, object>();
                    }

                    if (dictValues.ContainsKey(mParameter.Name))
                    {
                        // Handles a wrapped body such as {"order": {...}} for a parameter named
                        // order: the member is re-serialized and deserialized as the parameter
                        // type. The key lookup is case-sensitive.
                        value = GetInstance(JsonConvert.SerializeObject(dictValues[mParameter.Name]), mParameter.ParameterType);
                    }
                    // Last JSON attempt, only for concrete types with a public parameterless
                    // constructor. Top-level members whose names exactly match property names are
                    // converted one at a time, so a member that fails to convert is dropped
                    // (GetInstance returns null) instead of failing the whole object.
                    if (dictValues?.Count > 0 && value == null && !mParameter.ParameterType.IsAbstract && mParameter.ParameterType.GetConstructor(Type.EmptyTypes) != null)
                    {
                        var mProperties = mParameter.ParameterType.GetProperties();
                        value = Activator.CreateInstance(mParameter.ParameterType);
                        foreach (var mProperty in mProperties)
                        {
                            if (dictValues.TryGetValue(mProperty.Name, out object mValue))
                            {
                                if (mProperty.PropertyType == typeof(string))
                                {
                                    // String properties take JSON strings as they are. Other
                                    // tokens, such as numbers or objects, are re-serialized and
                                    // passed to GetInstance, which returns that JSON text
                                    // unchanged for string targets, e.g. 5 becomes "5".
                                    if (mValue is string newValue)
                                    {
                                        mValue = newValue;
                                    }
                                    else
                                    {
                                        mValue = GetInstance(JsonConvert.SerializeObject(mValue), mProperty.PropertyType);
                                    }
                                }
                                else
                                {
                                    mValue = GetInstance(JsonConvert.SerializeObject(mValue), mProperty.PropertyType);
                                }
                                if (mValue != null)
                                {
                                    mProperty.SetValue(value, mValue, null);
                                }
                            }
                        }
                    }
                }

                if (value == null)
                {
                    // Fallback for form-style text in a body labelled as JSON. Example:
                    // "order[items][0][qty]=3" is rebuilt as {"order":{"items":[{"qty":"3"}]}} and
                    // then deserialized.
                    var mCollectionValues = HttpUtility.ParseQueryString(bodyData);
                    if (mCollectionValues != null && mCollectionValues.Count > 0)
                    {
                        // If the rebuild fails, the raw body is kept. Otherwise bodyData is
                        // replaced with the rebuilt JSON, so later parameters start from that
                        // text, while dictValues stays as parsed from the original body.
                        bodyData = GetNameValueCollectionBodyString(mCollectionValues) ?? bodyData;
                        value = GetInstance(bodyData, mParameter.ParameterType);
                    }
                }

                if (value != null)
                {
                    SetActionArgumentsValue(context, value, mParameter.Name, processValueFunc);
                }
            }
        }

        /// <summary>
        /// Chooses the container for the next key segment: a numeric next segment means a list, any
        /// other segment means a dictionary. When there is no next segment it returns null, so the
        /// caller stores the posted string as the leaf.
        /// </summary>
        private static object GetNextValue(MatchCollection matchs, int index)
        {
            index++;
            if (index >= matchs.Count)
            {
                return null;
            }

            if (int.TryParse(GetMatchValue(matchs[index]), out int _))
            {
                return new List<object>();
            }
            else
            {
                return new Dictionary<string, object>();
            }
        }
        /// <summary>
        /// Turns bracketed form keys into nested JSON. Each key is split into word segments that
        /// walk down from the root dictionary, creating dictionaries or lists as GetNextValue
        /// decides and storing the form value at the last segment.
        /// </summary>
        private static string GetNameValueCollectionBodyString(NameValueCollection collectionValues)
        {
            try
            {
                Dictionary<string, object> dict = new Dictionary<string, object>();
                // Keys are sorted with every run of digits left-padded to 10 places, so list
                // indices come in numeric order: "a[2]" becomes "a[0000000002]" and sorts before
                // "a[10]", which becomes "a[0000000010]". The List.Insert below depends on this,
                // since index n can only be inserted once items 0 to n-1 exist.
                foreach (var mKey in collectionValues.AllKeys.OrderBy(x => Regex.Replace(x ?? "", @"\d+", m => m.Value.PadLeft(10, '0'))))
                {
                    // Matches bare words and bracketed words, so "order[items][0]" yields "order",
                    // "[items]" and "[0]"; GetMatchValue strips the brackets.
                    var mArray = Regex.Matches(mKey, @"([\w]+)|\[([\w]+)\]", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
                    if (mArray.Count > 0)
                    {
                        object mParent = dict;
                        for (int i = 0, c = mArray.Count; i < c; i++)
                        {
                            object temp = null;
                            var mPKey = GetMatchValue(mArray[i]);
                            if (mParent is Dictionary<string, object> mParentDict)
                            {
                                // An existing node is reused, so keys that share a prefix build
                                // into the same object. For a key posted more than once,
                                // NameValueCollection's indexer returns one comma-joined string.
                                if (!mParentDict.TryGetValue(mPKey, out temp))
                                {
                                    temp = GetNextValue(mArray, i) ?? collectionValues[mKey];
                                    mParentDict.TryAdd(mPKey, temp);
                                }
                            }
                            else if (mParent is List<object> mArray2)
                            {
                                // A non-numeric segment under a list makes int.Parse throw. A gap
                                // in indices does the same at Insert, e.g. items[0] then items[2]
                                // calls Insert(2) on a one-item list. Both cases end in the catch
                                // below.
                                var index = int.Parse(mPKey);
                                if (index < mArray2.Count)
                                {
                                    temp = mArray2[index];
                                }
                                else
                                {
                                    temp = GetNextValue(mArray, i) ?? collectionValues[mKey];
                                    mArray2.Insert(index, temp);
                                }
                            }
                            // If a shorter key already stored a string at this node, the deeper
                            // segments of a longer key find neither a dictionary nor a list, and
                            // they are dropped.
                            mParent = temp;
                        }
                    }
                }

                return JsonConvert.SerializeObject(dict);
            }
            catch (Exception ex)
            {
                // Any exception is logged and becomes null, so MakJsonParameter keeps the raw body
                // text.
                LogEx.LogError(ex);
                return null;
            }
        }

        /// <summary>
        /// Returns the inner text (group 2) for "[x]" matches and the whole match for bare words.
        /// </summary>
        private static string GetMatchValue(Match match)
        {
            if (string.IsNullOrEmpty(match.Groups[2].Value))
            {
                return match.Value;
            }
            return match.Groups[2].Value;
        }

        /// <summary>
        /// XML binding reads the body once, as the JSON path does, and deserializes the entire body
        /// for each candidate parameter with DataContractSerializer; there is no per-member
        /// fallback.
        /// </summary>
        private static void MakXmlParameter(ActionExecutingContext context, IList<ParameterDescriptor> parameters, Func<object, object> processValueFunc)
        {
            string bodyData = null;
            foreach (var mParameter in parameters)
            {
                object value = null;
                if (bodyData == null)
                {
                    if (context.HttpContext.Request.Body.Position != 0)
                    {
                        context.HttpContext.Request.Body.Seek(0, SeekOrigin.Begin);
                    }
                    context.HttpContext.Request.EnableBuffering();
                    bodyData = new StreamReader(context.HttpContext.Request.Body).ReadToEndAsync().GetAwaiter().GetResult();
                }
                value = GetXmlInstance(bodyData, mParameter.ParameterType);
                if (value != null)
                {
                    SetActionArgumentsValue(context, value, mParameter.Name, processValueFunc);
                }
            }
        }
        /// <summary>
        /// Null values are ignored, so this never overwrites an argument with null from a failed
        /// conversion. processValueFunc runs before storing, and its result is stored as it is.
        /// </summary>
        private static void SetActionArgumentsValue(ActionExecutingContext context, object value, string name, Func<object, object> processValueFunc)
        {
            if (value != null)
            {
                if (processValueFunc != null)
                {
                    value = processValueFunc(value);
                }

                context.ActionArguments[name] = value;
            }
        }

        /// <summary>
        /// Reports whether a bound value carries no data: null, an empty array or collection, or an
        /// object whose every public property matches a freshly constructed instance. Simple types
        /// are compared by value and nested objects are checked recursively. A type without a
        /// public parameterless constructor throws in Activator.CreateInstance and lands in the
        /// catch, returning false; a type with no public properties also returns false. Both are
        /// therefore treated as bound.
        /// </summary>
        private static bool IsNoValueInstance(object value)
        {
            try
            {
                if (value == null)
                {
                    return true;
                }
                var mType = value.GetType();
                if (value is Array mArray && mArray.Length == 0)
                {
                    return true;
                }
                else if (value is ICollection mCollection && mCollection.Count == 0)
                {
                    return true;
                }
                var mDefault = Activator.CreateInstance(mType);
                var mPropertys = mType.GetProperties();
                if (mPropertys.Length == 0)
                {
                    return false;
                }
                bool mTrue = true;
                foreach (var item in mPropertys)
                {
                    if (Type.GetTypeCode(item.PropertyType) != TypeCode.Object)
                    {
                        var vv = item.GetValue(value, null);
                        var dd = item.GetValue(mDefault, null);
                        // vv == dd compares boxed references, so equal numbers generally fail it
                        // and are settled by Equals. A null vv with a non-null default throws
                        // here, and the catch returns false.
                        if (vv == dd || vv.Equals(dd))
                        {
                            continue;
                        }
                        else
                        {
                            mTrue = false;
                            break;
                        }
                    }
                    else
                    {
                        // Object-typed properties recurse, and a null nested value counts as
                        // empty.
                        if (!IsNoValueInstance(item.GetValue(value)))
                        {
                            mTrue = false;
                            break;
                        }
                    }
                }
                return mTrue;
            }
            catch
            {
                return false;
            }

        }
        /// <summary>
        /// Backing field for JsonSettings, built on first use and then reused by every GetInstance
        /// call.
        /// </summary>
        private static JsonSerializerSettings _IgnoreDataContractRule;

        private static JsonSerializerSettings JsonSettings
        {
            get
            {
                if (_IgnoreDataContractRule == null)
                {
                    _IgnoreDataContractRule = new JsonSerializerSettings();
                    // Documents nested deeper than 64 levels throw, and GetInstance turns that
                    // into null.
                    _IgnoreDataContractRule.MaxDepth = 64;
                    // Keeps date-looking strings as strings when the target is object or a
                    // dictionary, leaving DateTime targets to DatetimeJsonConvert.
                    _IgnoreDataContractRule.DateParseHandling = DateParseHandling.None;
                    // JSON nulls are skipped during deserialization, so property defaults survive.
                    _IgnoreDataContractRule.NullValueHandling = NullValueHandling.Ignore;
                    //XmlSerializable类型的序列化方法，原生JSON序列化为空的问题,反序列化不支持！
                    _IgnoreDataContractRule.Converters.Add(new XmlSerializableConverter());
                    //NameValueCollection类型的序列化方法，原生JSON序列化为空的问题,反序列化不支持！
                    _IgnoreDataContractRule.Converters.Add(new SpecialDictionaryConverter());
                    _IgnoreDataContractRule.Converters.Add(new DatetimeJsonConvert());
                    _IgnoreDataContractRule.Converters.Add(new DataContractJsonSerializerConverter(true, true));
                    _IgnoreDataContractRule.Converters.Add(new IntJsonConvert());
                    _IgnoreDataContractRule.Converters.Add(new QueryMethodConverter());

                }
                return _IgnoreDataContractRule;
            }
        }

        /// <summary>
        /// Typed wrapper over GetInstance; a failed conversion gives default(T), which is null for
        /// the reference types used here.
        /// </summary>
        private static T GetInstance<T>(string jsonString)
        {
            var value = GetInstance(jsonString, typeof(T));
            if (value == null)
            {
                value = default;
            }
            return (T)value;
        }

        /// <summary>
        /// Every JSON conversion in this file passes through here. String targets get the raw text
        /// back unparsed, including any quotes; other types are deserialized with JsonSettings, and
        /// failures are logged at debug level and return null.
        /// </summary>
        private static object GetInstance(string jsonString, Type jsonType)
        {
            if (jsonType == typeof(string))
            {
                return jsonString;
            }

            try
            {
                return JsonConvert.DeserializeObject(jsonString, jsonType, JsonSettings);
            }
            catch (Exception ex)
            {
                LogEx.LogDebug(ex.Message);
            }
            return null;
        }
        /// <summary>
        /// Reads the text as UTF-8 and deserializes it with DataContractSerializer, so the root
        /// element name and namespace must match the type's data contract. Failures are logged at
        /// debug level and return null.
        /// </summary>
        private static object GetXmlInstance(string jsonString, Type jsonType)
        {
            try
            {
                MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(jsonString));
                using (stream)
                {
                    DataContractSerializer ser = new DataContractSerializer(jsonType);
                    return ser.ReadObject(stream);
                }
            }
            catch (Exception ex)
            {
                LogEx.LogDebug(ex.Message);
            }
            return null;
        }
        /// <summary>
        /// Checks JSON first, then XML, then form, each as a case-insensitive substring match on
        /// Content-Type; HasFormContentType covers url-encoded and multipart posts. Anything else,
        /// including text/xml or a missing header, is NORMAL.
        /// </summary>
        private static ContentType GetContentType(HttpRequest request)
        {
            ContentType mContentType = ContentType.NORMAL;
            if (request.ContentType?.Contains("application/json", StringComparison.CurrentCultureIgnoreCase) == true)
            {
                mContentType = ContentType.JSON;
            }
            else if (request.ContentType?.Contains("application/xml", StringComparison.CurrentCultureIgnoreCase) == true)
            {
                mContentType = ContentType.XML;
            }
            else if (request.HasFormContentType || request.ContentType?.Contains("x-www-form-urlencoded", StringComparison.CurrentCultureIgnoreCase) == true)
            {
                mContentType = ContentType.FORM;
            }
            return mContentType;
        }
    }
}
