/*
 * A named and described table with its ConstraintField columns; Columns is null until assigned.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.InvEx
{
    public class ConstraintTable
    {
        public List<ConstraintField> Columns { get; set; }
        public string TableDescription { get; set; }
        public string TableName { get; set; }
    }
}
