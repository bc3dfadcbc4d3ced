// Stand-in for the maker's framework (Quantum.FrameWorkCore.FileEx), which can't be had: writes workbooks as
// Excel XML spreadsheets (SpreadsheetML 2003, which Excel opens), one worksheet per table.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Aspose.Cells;

namespace Quantum.FrameWorkCore.FileEx
{
    public static class OperExcel
    {
        /// <summary>Writes every table of the data set to the file, each table a worksheet named after it.</summary>
        public static void WriteExcelFromDataSet(DataSet ds, string filePath)
        {
            var dir = global::System.IO.Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir))
                global::System.IO.Directory.CreateDirectory(dir);
            using (var stream = global::System.IO.File.Create(filePath))
                Write(ds.Tables.Cast<DataTable>(), stream);
        }

        /// <summary>
        /// Writes the rows (their public properties, as columns) to the stream as one worksheet; columnNames, when
        /// given, picks the properties (keys) and their headers (values). Gives false with the error message when
        /// writing fails.
        /// </summary>
        public static bool WriteExportExcelByType<T>(List<T> list, Stream stream, out string errorMessage, Dictionary<string, string> columnNames = null, SaveFormat saveFormat = SaveFormat.Excel97To2003)
        {
            errorMessage = null;
            try
            {
                var props = typeof(T).GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0
                    && (columnNames == null || columnNames.ContainsKey(p.Name))).ToList();
                var table = new DataTable(typeof(T).Name);
                foreach (var p in props)
                    table.Columns.Add(columnNames != null ? columnNames[p.Name] : p.Name, typeof(object));
                foreach (var item in list ?? new List<T>())
                    table.Rows.Add(props.Select(p => p.GetValue(item)).ToArray());
                // saveFormat is never read in this stub. The sheet is always written as
                // SpreadsheetML XML, whereas the Aspose.Cells format it names (Excel97To2003 by
                // default) is the binary .xls format.
                Write(new[] { table }, stream);
                return true;
            }
            catch (global::System.Exception e)
            {
                errorMessage = e.Message;
                return false;
            }
        }

        private static void Write(IEnumerable<DataTable> tables, Stream stream)
        {
            const string ss = "urn:schemas-microsoft-com:office:spreadsheet";
            using (var w = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, CloseOutput = false }))
            {
                w.WriteStartDocument();
                w.WriteProcessingInstruction("mso-application", "progid=\"Excel.Sheet\"");
                w.WriteStartElement("Workbook", ss);
                w.WriteAttributeString("xmlns", "ss", null, ss);
                var index = 0;
                foreach (var table in tables)
                {
                    index++;
                    w.WriteStartElement("Worksheet", ss);
                    w.WriteAttributeString("Name", ss, string.IsNullOrEmpty(table.TableName) ? "Sheet" + index : table.TableName);
                    w.WriteStartElement("Table", ss);
                    w.WriteStartElement("Row", ss);
                    foreach (DataColumn column in table.Columns)
                        WriteCell(w, ss, column.ColumnName);
                    w.WriteEndElement();
                    foreach (DataRow row in table.Rows)
                    {
                        w.WriteStartElement("Row", ss);
                        foreach (var value in row.ItemArray)
                            WriteCell(w, ss, value);
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                    w.WriteEndElement();
                }
                w.WriteEndElement();
                w.WriteEndDocument();
            }
        }

        private static void WriteCell(XmlWriter w, string ss, object value)
        {
            w.WriteStartElement("Cell", ss);
            w.WriteStartElement("Data", ss);
            var number = value is decimal || value is int || value is long || value is double || value is float || value is short;
            w.WriteAttributeString("Type", ss, number ? "Number" : "String");
            if (value == null || value is DBNull)
                w.WriteString(string.Empty);
            else if (value is global::System.DateTime date)
                w.WriteString(date.ToString("yyyy-MM-dd HH:mm:ss"));
            else
                w.WriteString(global::System.Convert.ToString(value, global::System.Globalization.CultureInfo.InvariantCulture));
            w.WriteEndElement();
            w.WriteEndElement();
        }
    }
}
