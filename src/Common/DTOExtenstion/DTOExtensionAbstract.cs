/*
 * Base class for DTO extensions: it holds the property type an extension fills, the DTO type it
 * maps rows into, optional string parameters and a prefix, and leaves the loading itself to
 * Extend.
 */
using Quantum.FrameWorkCore.EFEx;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    public abstract class DTOExtensionAbstract<TModel> : IDTOExtension<TModel>, IDTOExtension
    {
        protected System.Type propType;
        protected System.Type dtoType;
        protected List<string> param;
        public string Prefix { get; set; }
        public abstract void Extend<TDTO>(CrudRepositoryBase repo, List<TDTO> objs);
        public Type DtoType
        {
            get
            {
                return dtoType;
            }
            set
            {
                this.dtoType = value;
            }
        }
        public DTOExtensionAbstract(Type dtoType)
        {
            this.dtoType = dtoType;
            // Both fields start as the constructor argument; a factory may later set DtoType to
            // the element type of a generic property, while propType keeps the property's own type
            // for finding that property on the DTO.
            this.propType = dtoType;
        }
        public void SetParam(params string[] param)
        {
            this.param = param.ToList();
        }
        public object AddDynamicField(object d, string key, string value)
        {
            // An existing key is removed before the new pair is added, so each key appears once.
            var dict = d as ICollection<KeyValuePair<String, Object>>;
            var dict2 = dict.ToDictionary(k => k.Key, v => v.Value);
            if (!dict2.ContainsKey(key))
            {
                dict.Add(new KeyValuePair<string, object>(key, value));
            }
            else
            {
                dict.Remove(dict.First(f => f.Key == key));
                dict.Add(new KeyValuePair<string, object>(key, value));
            }
            return d;
        }
    }
}
