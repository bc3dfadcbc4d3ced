/*
 * Carries one number-generator definition for editing: key, table and column names, prefix,
 * suffix, leading zeros and length, date format and reset flags, and the start and next numbers.
 * It is declared in the Edit namespace although it is kept with the query DTOs. Its properties
 * match NextNumberGenQueryDTO name for name and type for type.
 */
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class NextNumberGenDTO
    {
        public string KEY_NAME { get; set; }
        // The format columns of next_number_gen that SaveNextNumberGen maps the DTO onto.
        public string ALPHA_PREFIX { get; set; }
        public string LEADING_ZEROS { get; set; }
        public decimal TOTAL_LENGTH { get; set; }
        public string ALPHA_SUFFIX { get; set; }
        public decimal? BUFFER_SIZE { get; set; }
        public string COLUMN_NAME { get; set; }
        public string DATE_FORMAT { get; set; }
        /// <summary>
        /// The IS_* flags are strings, not bool, and no allowed values are fixed here.
        /// </summary>
        public string IS_DATE_BASED { get; set; }
        public string IS_GUID { get; set; }
        public string IS_INCREASE_LENGTH { get; set; }
        public string IS_REF_TO_TABLE { get; set; }
        public string IS_RESET_MONTH { get; set; }
        public string IS_RESET_YEAR { get; set; }
        public string LETTER_PREFIX { get; set; }
        /// <summary>
        /// An int, so it is limited to 2,147,483,647, while START_NUMBER and TOTAL_LENGTH are
        /// decimal.
        /// </summary>
        public int NEXT_NUMBER { get; set; }
        public string NUMBER_CARRY { get; set; }
        public string NUMBER_COMBINATION { get; set; }
        public decimal START_NUMBER { get; set; }
        public string TABLE_DESCRIPTION { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
