/*
 * Groups a nullable LocDirection with one-by-one and circular lookup switches, a first-control
 * flag, direction type, field, type value and a QueryModel position.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
namespace SCM.WMS7.DTO.Api
{
    public class GoSkipSetting
    {
        public LocDirection? Direction { get; set; }
        public bool DirectionOneByOne { get; set; }
        public string DirectionType { get; set; }
        public string Field { get; set; }
        public bool IsFirstControl { get; set; }
        public bool IsLookupCircle { get; set; }
        public global::Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel Position { get; set; }
        public string TypeValue { get; set; }
    }
}
