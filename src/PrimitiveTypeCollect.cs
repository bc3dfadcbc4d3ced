/*
 * Classifies column CLR types as int, decimal or date types so callers can choose a display
 * format, and nullable forms are accepted. Each target Type is cached in a field by its private
 * property on first use.
 */
using System;

namespace SCM.WMS7.Service
{
    public class PrimitiveTypeCollect
    {

        private Type intType = null;

        private Type IntType
        {
            get
            {
                if (intType == null)
                {
                    intType = typeof(int);
                }

                return intType;
            }
        }

        private Type decimalType = null; 

        private Type DecimalType
        {
            get { 
                if(decimalType == null)
                {
                    decimalType = typeof(decimal);
                }

                return decimalType;
            }
        }

        private Type datetimeType = null;
        private Type Datetime2Type = null;
        private Type DatetimeType
        {
            get { 
                if(datetimeType == null)
                {
                    datetimeType = typeof(System.DateTime);
                }

                return datetimeType;
            }
        }

        private Type Datetime2
        {
            get
            {
                if (Datetime2Type == null)
                {
                    // Lets IsDatetime also accept the MySQL connector's MySqlDateTime type
                    // alongside DateTime.
                    Datetime2Type = typeof(global::MySql.Data.Types.MySqlDateTime);
                }

                return Datetime2Type;
            }
        }

        /// <summary>
        /// Matches only int and generic types over int, so long, short and other integer types
        /// return false.
        /// </summary>
        public bool IsInt(Type t)
        {

            return IsSamePrimitiveType(IntType,t);
        }


        public bool IsDecimal(System.Type t)
        {

            return IsSamePrimitiveType(DecimalType, t);

        }



        public bool IsDatetime(System.Type t)
        {

            return IsSamePrimitiveType(DatetimeType, t) || IsSamePrimitiveType(Datetime2,t);

        }

        private bool IsSamePrimitiveType(Type primitive,Type t)
        {
            // Matches the exact type, or any generic type whose first type argument is the target,
            // so int? (Nullable<int>) matches int. A null t throws when t.IsGenericType is read.
            return t == primitive || (t.IsGenericType && t.GetGenericArguments()[0] == primitive);
        }
    }
}
