/*
 * Maps grid_port_sequence as a keyless EF Core type that is read through queries and never tracked
 * or saved, and lists five of its column names as string constants in the nested class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table grid_port_sequence: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("grid_port_sequence")]
    public partial class grid_port_sequence
    {
        public string ASSIGN_DIMENSION { get; set; }
        public string ASSIGN_FORMULA { get; set; }
        public string ASSIGN_RULE_DIMENSION { get; set; }
        public string GRID_PORT_ID { get; set; }
        public decimal LINE_ID { get; set; }
        public int QTY { get; set; }
        public int SEQUENCE { get; set; }
        public string WAVE_ID { get; set; }

        /// <summary>The column names, for building queries by name.</summary>
        public static class _
        {
            public const string ASSIGN_DIMENSION = "ASSIGN_DIMENSION";
            public const string ASSIGN_FORMULA = "ASSIGN_FORMULA";
            public const string LINE_ID = "LINE_ID";
            public const string SEQUENCE = "SEQUENCE";
            public const string WAVE_ID = "WAVE_ID";
        }
    }
}
