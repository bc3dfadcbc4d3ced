/*
 * Maps a list of entities to DTOs and then fills child collections on those DTOs with one grouped
 * query per child type, instead of one query per row. The constructor finds the key property on T
 * and the matching property on TDTO, either by name or through the named-method mapping in
 * SearchMap. It then maps the given data and collects each row's key value. Each Include call
 * queries the child entities whose key is among those values, groups them by key, maps each group
 * and sets it on the DTO whose key matches. Include returns the same object, so calls can be
 * chained.
 */
using System;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Search
{
    /// <summary>
    /// Pair of named mapping methods. When present it is used both to map rows and to find the TDTO
    /// property that the key maps to.
    /// </summary>
    public class SearchMap
    {
        public DTO.Enum.NamedMethod From { set; get;}
        public DTO.Enum.NamedMethod To { set; get;}
    }

    /// <summary>
    /// SQL语句优化辅助类
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="TDTO"></typeparam>
    public class SubquerySearch<T, TDTO>
        where T : class, new()
        where TDTO : class, new()
    {

        private IWmsWorkContext _unity;
        private List<TDTO> _dtos;
        /// <summary>
        /// 实体映射后的集合
        /// </summary>
        public List<TDTO> Dtos
        {
            get { return _dtos; }
        }
        /// <summary>
        /// Key values of the current data, in row order. They are refreshed only when ResetData
        /// gets a non-empty list, and they form the IN list of each Include query.
        /// </summary>
        private List<String> _keyValues;
        private SearchMap _map;
        private String _keyName;//关键字
        private PropertyInfo _keyProp;//T属性
        private PropertyInfo _keyDTOProp;//TDTO属性
        private Func<T, string> _keyFunc;//T根据属性获取值的委托

        /// <summary>
        /// 查询数据构建对象，主数据必须存在
        /// </summary>
        /// <param name="unity">工作单元</param>
        /// <param name="keyName">数据关键字名称</param>
        /// <param name="map">映射关系对象</param>
        public SubquerySearch(IWmsWorkContext unity, String keyName, SearchMap map) : this(unity, null, keyName, map) { }

        /// <summary>
        /// 查询数据构建对象，不存在映射关系
        /// </summary>
        /// <param name="unity">工作单元</param>
        /// <param name="data">已存在数据</param>
        /// <param name="keyName">数据关键字名称</param>
        public SubquerySearch(IWmsWorkContext unity, List<T> data, String keyName) : this(unity, data, keyName, null) { }

        /// <summary>
        /// 查询数据构建对象
        /// </summary>
        /// <param name="unity">工作单元</param>
        /// <param name="data">已存在数据</param>
        /// <param name="keyName">数据关键字名称</param>
        /// <param name="map">映射关系对象</param>
        public SubquerySearch(IWmsWorkContext unity, List<T> data, String keyName, SearchMap map)
        {
            _unity = unity;
            _keyName = keyName;
            _map = map;
            Init(data);
        }

        private void Init(List<T> data)
        {
            // The key property must be of type string, since its getter is compiled into a Func<T,
            // string>. Init needs _keyName and _map already set, which is why the constructor
            // assigns them before calling it.
            _keyProp = typeof(T).GetProperty(_keyName);
            _keyFunc = DefaultLambdaExpression.Property<T, string>(_keyProp);
            if (_map == null)
            {//若从T到TDTO没有映射关系时
                _keyDTOProp = typeof(TDTO).GetProperty(_keyName);
            }
            else
            {
                NamedMethodMapping<T, TDTO> mapping = new NamedMethodMapping<T, TDTO>(_map.From, _map.To);
                // With a map, the DTO key can have a different name, so it is found from the
                // mapping rather than by _keyName.
                _keyDTOProp = mapping.GetMapProperty(_keyName);
            }
            ResetData(data);
        }

        /// <summary>
        /// 重置数据
        /// </summary>
        /// <param name="data"></param>
        public void ResetData(List<T> data)
        {
            // Null or empty data leaves an empty DTO list and keeps the old key values. Include
            // then does nothing, because it checks Dtos.Count first.
            if (data == null || data.Count == 0)
            {
                _dtos = new List<TDTO>();
                return;
            }
            if (_map == null)
            {
                _dtos = SCM.WMS7.DTO.AutoMapper.Map<T, TDTO>(data, false).ToList();
            }
            else
            {
                _dtos = SCM.WMS7.DTO.AutoMapper.Map<T, TDTO>(data, _map.From, _map.To).ToList();
            }
            // Key values are read from the entities here, while Include reads them from the DTOs,
            // so both must give the same text for a match.
            _keyValues = data.Select(_keyFunc).ToList();

        }

        /// <summary>
        /// 获取关联的子查询数据
        /// </summary>
        /// <typeparam name="TSub">子查询的实体类型</typeparam>
        /// <typeparam name="TSubDTO">子查询的DTO类型</typeparam>
        /// <param name="subKeyName">子查询关联关键字名称</param>
        /// <param name="where">子查询条件</param>
        /// <returns></returns>
        public SubquerySearch<T, TDTO> Include<TSub, TSubDTO>(String subKeyName = null, Expression<Func<TSub, bool>> where = null)
            where TSub : class, new()
            where TSubDTO : class, new()
        {
            if (Dtos.Count > 0)
            {
                //根据DTO类型定位要赋值的DTO属性名称
                Type tSubType = typeof(TSubDTO);
                // Picks the first TDTO property whose type is TSubDTO itself, or a generic type
                // such as List<TSubDTO> whose first type argument is TSubDTO. If there is none,
                // Include does nothing.
                PropertyInfo to = typeof(TDTO).GetProperties().FirstOrDefault(n => tSubType == n.PropertyType || (n.PropertyType.IsGenericType && tSubType == n.PropertyType.GenericTypeArguments[0]));
                if (to != null)
                {
                    if (subKeyName == null)
                    {
                        subKeyName = _keyName; //在子查询中的名称和在主查询中的名称相同
                    }
                    DefaultLambdaExpression<TSub> expression = new DefaultLambdaExpression<TSub>();
                    // Builds a condition of the form key IN (_keyValues) on the child entity. When
                    // subKeyName is left null, the child key must have the same name as the parent
                    // key.
                    expression.Contains(typeof(TSub).GetProperty(subKeyName), _keyValues);//子查询条件
                    if (where != null)
                    {
                        expression.Append(where);//追加查询条件
                    }
                    // One query returns the child rows already grouped by the value of subKeyName,
                    // keyed by that value as text.
                    Dictionary<String, List<TSub>> dic = _unity.CR<CrudRepository<TSub>>().GetGroupByQuery(expression.GetExpression(), subKeyName);//分组查询子数据
                    foreach (var item in Dtos)
                    {
                        String keyValue = _keyDTOProp.GetValue(item).ToString(); //DTO上的_keyValue的值
                        // DTOs with no child rows keep whatever the property already held, so a
                        // missing group does not clear an earlier value.
                        if (dic.ContainsKey(keyValue))
                        {
                            List<TSubDTO> tsubDtos = null;
                            if (_map == null)
                            {
                                tsubDtos = SCM.WMS7.DTO.AutoMapper.Map<TSub, TSubDTO>(dic[keyValue], false).ToList();
                            }
                            else
                            {
                                tsubDtos = SCM.WMS7.DTO.AutoMapper.Map<TSub, TSubDTO>(dic[keyValue], _map.From, _map.To).ToList();
                            }
                            to.SetValue(item, tsubDtos);
                        }
                    }
                }
            }
            return this;
        }
    }
}
