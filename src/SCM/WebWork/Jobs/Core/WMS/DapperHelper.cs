/*
 * Wraps one database connection per instance with Dapper query and execute calls and one stored
 * transaction. The connection comes from ConnectionManager by warehouse settings, by a connection
 * string or by a connection name. This happens in a constructor or in a later CreateDapperHelper
 * call, which replaces the field. Callers open the connection, optionally begin the transaction,
 * pass a transaction into each call, then commit or roll back. The finalizer closes a connection
 * left open and disposes the stored transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Common;
using Dapper;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.EFEx;
using MySqlConnector;

namespace SCM.WebWork.Jobs.Core.WMS
{
    public class DapperHelper
    {
        private DbConnection dbConnection;
        IDbTransaction transaction;

        public void CreateDapperHelper(WHConfigQueryDTO whInfo)
        {
            // Only "utf8mb4" is passed through as the charset; any other value, empty or null,
            // becomes "utf8", so "latin1" gives "utf8".
            dbConnection = ConnectionManager.CreateConection( whInfo.WH_SERVER,  whInfo.WH_DATABASE,  whInfo.WH_DB_LOGIN_ID,  whInfo.WH_DB_LOGIN_PWD,  whInfo.WH_DATABASE_TYPE,  whInfo.WH_DB_PORT,(string.IsNullOrEmpty(whInfo.WH_DB_CHARACTERSET)|| whInfo.WH_DB_CHARACTERSET!="utf8mb4")?"utf8": whInfo.WH_DB_CHARACTERSET);
        }

        public void CreateDapperHelper(string DBconnctionstring)
        {
            dbConnection = ConnectionManager.CreateConection(DBconnctionstring);
        }

        public DapperHelper() { }

        public DapperHelper(WHConfigQueryDTO wareHouse)
        {
            CreateDapperHelper(wareHouse);
        }

        public DapperHelper(string conectionName)
        {
            CreateDapperHelperByConnectionName(conectionName);
        }


        private void CreateDapperHelperByConnectionName(string conectionName)
        {
            dbConnection = ConnectionManager.CreateConection(conectionName);
        }

        public DbConnection GetConnection()
        {
            return this.dbConnection;
        }

       /// <summary>
       /// Runs only when the garbage collector finalizes the instance, at a time it chooses, so it
       /// only covers connections the caller didn't close.
       /// </summary>
       ~DapperHelper()
        {
            if (null != dbConnection && dbConnection.State != ConnectionState.Closed)
            {
                dbConnection.Close();
            }
            transaction?.Dispose();
        }

        public List<T> Query<T>(string sql, object param = null, IDbTransaction transaction = null)
        {
            try
            {
                // Query and execute calls use only the transaction passed in, not the one stored
                // by OpenTransaction.
                return dbConnection.Query<T>(sql, param, transaction)?.ToList();
            }
            catch (Exception Eex)
            {
                throw Eex;
            }
        }

        /// <summary>
        /// 批量操作数据库
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sql"></param>
        /// <param name="param"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        public List<T> Query<T>(string sql,int commandTimeout, object param = null, IDbTransaction transaction = null)
        {
            try
            {
                // Dapper is told not to buffer and gets the command timeout in seconds; ToList
                // still reads every row into the list before returning.
                return dbConnection.Query<T>(sql, param, transaction,false, commandTimeout)?.ToList();
            }
            catch (Exception Eex)
            {
                throw Eex;
            }
        }

        public T QueryFirstOrDefault<T>(string sql, object param = null, IDbTransaction transaction = null, bool allowZeroDatetime=true)
        {
            try
            {
              
                // Passing false runs this call on a separate connection that does not allow zero
                // dates; the helper's own connection keeps its string.
                if (!allowZeroDatetime)
                {
                    // The string of an open connection can't be changed, and it no longer shows the
                    // password; CloneWith keeps the password.
                    using (var zeroDateConnection = ((MySqlConnection)dbConnection).CloneWith(dbConnection.ConnectionString + ";AllowZeroDateTime=False"))
                    {
                        // Works only on a MySqlConnection; any other connection type fails at the
                        // cast. The clone is disposed once the first row has been read.
                        return zeroDateConnection.QueryFirstOrDefault<T>(sql, param, transaction);
                    }
                }
                return dbConnection.QueryFirstOrDefault<T>(sql, param, transaction);
            }
            catch (Exception Eex)
            {
                throw Eex;
            }
        }

        public int Execute(string sql, object param = null, IDbTransaction transaction = null)
        {
            try
            {
                // Returns the number of rows Dapper reports as affected.
                return dbConnection.Execute(sql,
              param, transaction);
            }
            catch (Exception Eex)
            {
                throw Eex;
            }

        }

        public void OpenConnection()
        {
            // Does nothing when no connection has been created; an already open connection is left
            // as it is.
            if (this.dbConnection == null)
                return;

            if (this.dbConnection.State != ConnectionState.Open)
                this.dbConnection.Open();
        }

        public void CloseConnection()
        {
            // Expects a connection to have been created, unlike OpenConnection.
            if (this.dbConnection.State != ConnectionState.Closed)
                this.dbConnection.Close();
        }

        public void OpenTransaction(DbConnection _dbConnection=null)
        {
            // A transaction begun on another connection is still stored here, so this helper's
            // commit, rollback and finalizer act on it.
            if(_dbConnection != null)
            {
                transaction = _dbConnection.BeginTransaction();
                return;
            }

            // The connection must already be open, since ADO.NET throws when beginning a
            // transaction on a closed one; with no connection the stored transaction becomes null.
            transaction = this.dbConnection?.BeginTransaction();
        }

        public void CommitTransaction()
        {
            // Does nothing without a transaction; the field keeps the finished transaction
            // afterwards.
            transaction?.Commit();
        }

        public void CommitRollback()
        {
            transaction?.Rollback();
        }
    }
}
