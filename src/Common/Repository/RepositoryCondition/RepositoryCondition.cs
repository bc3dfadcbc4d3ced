/*
 * Plain data holders that describe a multi-table query. They hold table definitions with their
 * join relations, plus the selected, summed, counted, sorted and constant fields, each tied to a
 * table and an alias. They contain no logic: every list property starts null, every bool false and
 * SeqNo 0 until a caller fills them.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.WMS7.DTO.MobileReq;

namespace SCM.WMS7.Service.Common.Repository.RepositoryCondition
{
    public class TableDef
    {
        public string TableName { get; set; }
        public string TableAlias { get; set; }
        public List<TableRelation> Relations { get; set; }
        public int SeqNo { set; get; }
        public bool IsPartRelation { get; set; }
    }

    public class FieldRelationTable
    {
        public string Field { get; set; }
        public string Table { get; set; }
        public string Alias { get; set; }
        public string Prefix { get; set; }

        public string FieldAlias { get; set; }
    }

    /// <summary>
    /// Extends a field-to-table mapping with a constant value and an IsNumber flag.
    /// </summary>
    public class ConstantFieldRelationTable : FieldRelationTable
    {
        public object Constant { get; set; }

        public bool IsNumber { get; set; }
    }

    /// <summary>
    /// Adds a Direction string to a field mapping, and nothing here restricts its values.
    /// </summary>
    public class FieldRelationTableSort : FieldRelationTable
    {
        public string Direction { get; set; }
    }

    public class TableRelation
    {
        public string RelationTableName { get; set; }
        public string RelationField { get; set; }
        public string Constant { get; set; }

        public string Field { get; set; }
    }


    /// <summary>
    /// Gathers one primary table, the other tables and the field lists for one query. IsGroup is a
    /// plain flag that has no effect inside this class.
    /// </summary>
    public class RepositoryConditionConfig
    {
        public bool IsGroup { get; set; }

        public TableDef PrimaryTableDef { get; set; }
        public List<TableDef> TableDefs { get; set; }

        public List<FieldRelationTable> SelectFieldRelationTables { get; set; }
        public List<FieldRelationTable> SumFieldRelationTables { get; set; }
        public List<FieldRelationTable> CountFieldRelationTables { get; set; }

        public List<FieldRelationTableSort> SortFieldRelationTables { get; set; }

        public List<ConstantFieldRelationTable> ConstantFields { get; set; }
    }

    /// <summary>
    /// Names the grouping and summing fields by plain string, and reuses the constant-field mapping
    /// for grouped queries.
    /// </summary>
    public class GroupRelationTableSetting
    {
        public List<string> GroupFields { get; set; }
        public List<string> SumFields { get; set; }
        public List<ConstantFieldRelationTable> ConstantFields { get; set; }
    }
}
