/*
 * Converts between numbers and bijective base-26 letter strings, where A is 1 and Z is 26 and
 * there is no zero digit. It also builds date literals and single-row SQL for MySQL, SQL Server or
 * Oracle contexts, choosing the syntax by the context's database provider.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;

namespace SCM.WMS7.Service.Tools
{
    public class StrUtils
    {
        public StrUtils()
        {
        }

        /// <summary>
        /// 转换 A->1 AA->27 AAA->703
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static int System26ToNumber(string s)
        {
            // A null or empty string gives 0, the same result as invalid input.
            if (string.IsNullOrEmpty(s))
            {
                return 0;
            }

            int num = 0;
            // 从右向左的每位数
            int i = s.Length - 1;
            // 位上的数的级数增加
            int factor = 1;
            while (i >= 0)
            {
                char c = char.ToUpper(s[i]);
                // Lowercase letters are accepted because of ToUpper. Any other character makes the
                // whole result 0, so "A1" yields 0.
                if (c < 'A' || c > 'Z')
                {
                    return 0;
                }
                //相当于这个数字乘上etFactor级数的26
                num += (c - ('A' - 1)) * factor;
                // The loop walks from right to left, multiplying the place value by 26 each time.
                // For "AB": B adds 2×1, then A adds 1×26, giving 28.
                --i;
                factor *= 26;
            }
            return num;
        }

        /// <summary>
        /// 转换 1->A 27->AA 703->AAA
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public static string NumberToSystem26(int n)
        {
            //生成的字符串
            string s = string.Empty;
            //使用x保存n，为了使最后n保证为0
            int x = n;
            //辗转相除法
            while (x > 0)
            {
                int y = x % 26;
                // With no zero digit, a remainder of 0 stands for Z (26). For 52: y is 0, so it
                // becomes 26 and gives Z; x becomes (52−26)/26 = 1, which gives A; the result is
                // "AZ".
                y = y == 0 ? 26 : y;
                //结果创造字符串链
                s = (char)(y + 0x40) + s;
                //余数变为商
                x = (x - y) / 26;
            }
            // Zero or a negative n never enters the loop, so the result is an empty string.
            return s;
        }


        /// <summary>
        /// 转换为数据库日期表达式
        /// </summary>
        /// <param name="sDate"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public static string DB_ToDate(DateTime? sDate, DbContext context)
        {
            //--返回空值日期
            if (sDate == null || sDate == DateTime.MinValue)
            {
                // A null or MinValue date becomes a typed NULL expression on MySQL or Oracle.
                // Other providers get a null string back.
                string nullDate = null;
                if (context.Database.IsMySql())
                {
                    nullDate = " CAST(NULL AS DATETIME) ";
                }
                else if (context.Database.IsOracle())
                {
                    nullDate = " TO_DATE(NULL,'YYYY-MM-DD HH24:MI:SS') ";
                }

                return nullDate;
            }

            // The date is parsed back from its default text form, and the format below keeps only
            // whole seconds.
            var DateValue = DateTime.Parse(sDate.ToString());

            //--返回日期型
            string myDate = DateValue.ToString("yyyy-MM-dd HH:mm:ss");

            // On providers other than MySQL and Oracle, the formatted text is returned bare,
            // without quotes or a cast.
            if (context.Database.IsMySql())
            {
                myDate = string.Format(" CAST('{0}' AS DATETIME) ", myDate);
            }
            else if (context.Database.IsOracle())
            {
                myDate = string.Format(" TO_DATE('{0}','YYYY-MM-DD HH24:MI:SS') ", myDate);
            }

            return myDate;
        }

        public static string DB_ToSqlLimitRows(string strSql, DbContext context)
        {
            string limitSql = string.Empty;
           
            // The MySQL check stands apart from the SQL Server/Oracle chain that follows. A MySQL
            // context fails both later checks, so its LIMIT result is kept.
            if (context.Database.IsMySql())
            {
                limitSql = strSql + " LIMIT 1";
            }
            if (context.Database.IsSqlServer())
            {
                // The statement keeps its original case. Only the first "SELECT" gets TOP 1.
                int selectIndex = strSql.IndexOf("SELECT", StringComparison.OrdinalIgnoreCase);
                // For example, "select a from t" becomes "select TOP 1 a from t". SQL without the
                // word SELECT is returned unchanged.
                limitSql = selectIndex < 0 ? strSql : strSql.Insert(selectIndex + 6, " TOP 1");
            }
            else
            if (context.Database.IsOracle())
            {
                // The statement is wrapped as an inline view so that ROWNUM applies after any
                // WHERE or ORDER BY in it.
                limitSql = "SELECT * FROM (" + strSql + ") WHERE ROWNUM <= 1";

            }
          

            // Providers other than MySQL, SQL Server and Oracle get an empty string, not the
            // original SQL.
            return limitSql;
        }
    }
}
