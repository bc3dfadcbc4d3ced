/*
 * Holds settings with no logic of its own: a start and end value, a list of int lengths, one
 * overall int length, a separator string, and five field groups that each repeat a begin string,
 * an end string, a type and a length.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.LocationManage
{
    public class CreatedLocationinfo
    {
        public string LoactionStarteValue { get; set; }

        public string LoactionEndValue { get; set; }
        public List<int> LocationValueLength { get; set; }

        public int LocationLength { get; set; }

        public string SeperatorChar { get; set; }

        /// <summary>
        /// Field1 through Field5 share the same four properties, so a change to the shape of one
        /// group belongs in all five.
        /// </summary>
        public string Field1BeginStr { get; set; }
        public string Field1EndStr { get; set; }

        public string Field1Type { get; set; }
        public int Field1Length { get; set; }
        public string Field2BeginStr { get; set; }
        public string Field2EndStr { get; set; }
        public string Field2Type { get; set; }
        public int Field2Length { get; set; }


        public string Field3BeginStr { get; set; }
        public string Field3EndStr { get; set; }
        public string Field3Type { get; set; }
        public int Field3Length { get; set; }


        public string Field4BeginStr { get; set; }
        public string Field4EndStr { get; set; }
        public string Field4Type { get; set; }
        public int Field4Length { get; set; }


        public string Field5BeginStr { get; set; }
        public string Field5EndStr { get; set; }
        public string Field5Type { get; set; }
        public int Field5Length { get; set; }
    }
}
