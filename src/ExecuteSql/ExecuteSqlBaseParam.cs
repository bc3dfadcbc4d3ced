/*
 * Holds audit fields for SQL parameter objects: who created and last updated a row, and when. The
 * two user getters fall back to UserContext.GetUserSessionID() whenever no non-empty value was
 * set. A caller that never assigns them therefore still reads the current session's ID. The date
 * properties are plain storage with no fallback.
 */
using System;
using Quantum.FrameWorkCore.UserSession;

namespace SCM.WMS7.Service.ExecuteSql
{
    public class ExecuteSqlBaseParam
    {
        private string created_by;
        private DateTime created_datetime;
        private string updated_by;
        private DateTime updated_datetime;

        /// <summary>
        /// The fallback is computed on every read and never stored, so a null or empty value
        /// assigned here still reads back as the session ID.
        /// </summary>
        public string CREATED_BY
        {
            get
            {
                if (string.IsNullOrEmpty(created_by))
                {
                    return UserContext.GetUserSessionID();
                }
                return created_by;
            }
            set
            {
                created_by = value;
            }
        }
        public string UPDATED_BY
        {
            get
            {
                if (string.IsNullOrEmpty(updated_by))
                {
                    return UserContext.GetUserSessionID();
                }
                return updated_by;
            }
            set
            {
                updated_by = value;
            }
        }
        public DateTime CREATED_DATE
        {
            set
            {
                created_datetime = value;
            }
            get
            {
                return created_datetime;
            }
        }
        public DateTime UPDATED_DATE
        {
            set
            {
                updated_datetime = value;
            }
            get
            {
                return updated_datetime;
            }
        }
    }
}
