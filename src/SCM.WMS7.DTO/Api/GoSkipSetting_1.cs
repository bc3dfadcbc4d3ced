using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
namespace SCM.WMS7.DTO.Api
{
    public class GoSkipSetting<T>
    {
        public string Direction { get; set; }
        public string DirectionType { get; set; }
        public string Field { get; set; }
        public bool IsLookupCircle { get; set; }
        public Func<List<string>, Expression<Func<shipping_pick_detail, bool>>> Position { get; set; }
    }
}
