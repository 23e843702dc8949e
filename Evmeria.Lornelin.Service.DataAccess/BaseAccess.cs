/*
 * Writes log rows through stored procedures and maps CLR values to DbType values for derived
 * data-access classes. Each instance owns one SqlConnection, built in a constructor and shared by
 * both Log overloads and any subclass. Each Log call opens that connection, runs its procedure and
 * closes it again, so the connection sits closed between calls. A database error reaches the
 * caller only after the connection has been closed.
 */
using System;
using System.Data.SqlClient;
using System.Configuration;
using System.Data;

namespace Evmeria.Lornelin.Service.DataAccess
{
    public class BaseAccess
    {
        /// <summary>
        /// Created once per instance and reused by every call; this class only opens and closes it
        /// and never disposes it.
        /// </summary>
        protected SqlConnection conn;
        public BaseAccess()
        {
            // Reads the connection string from the DBConnection app setting, so that key must hold
            // a usable string before the first Open.
            conn = new SqlConnection(ConfigurationManager.AppSettings["DBConnection"]);
        }
        public BaseAccess(string dbConnection)
        {
            conn = new SqlConnection(dbConnection);
        }
        /// <summary>
        /// Runs Evmeria_LogInsert with three string parameters. The connection must be closed on
        /// entry, because SqlConnection.Open throws on a connection that is already open, so Log
        /// cannot run while other code on this instance holds conn open.
        /// </summary>
        public void Log(string src, string msg, string msgTpe)
        {
            SqlCommand sp = new SqlCommand("Evmeria_LogInsert", conn);
            // The using block disposes only the command; conn stays with the instance for later
            // calls.
            using (sp)
            {
                sp.CommandType = CommandType.StoredProcedure;
                SqlParameter paramlocation = new SqlParameter();
                paramlocation.ParameterName = "@Location";
                paramlocation.DbType = DbType.String;
                paramlocation.Value = src;
                sp.Parameters.Add(paramlocation);

                SqlParameter paramMsg = new SqlParameter();
                paramMsg.ParameterName = "@Message";
                paramMsg.DbType = DbType.String;
                paramMsg.Value = msg;
                sp.Parameters.Add(paramMsg);

                SqlParameter paramMsgTpe = new SqlParameter();
                paramMsgTpe.ParameterName = "@MessageType";
                paramMsgTpe.DbType = DbType.String;
                paramMsgTpe.Value = msgTpe;
                sp.Parameters.Add(paramMsgTpe);
                try
                {
                    conn.Open();
                    sp.ExecuteNonQuery();
                }
                finally
                {
                    // Runs even when ExecuteNonQuery throws, so a failed log call leaves the
                    // connection closed and the instance usable, while the exception still
                    // propagates.
                    conn.Close();
                }
            }
        }
        /// <summary>
        /// Follows the same open, execute and close flow against Evmeria_LogInsertExtendedV1_1,
        /// adding the Controller and TransactionGuid parameters; the transaction id is sent as a
        /// string.
        /// </summary>
        public void Log(string controller, string src, string transactionGuid, string msg, string msgTpe)
        {
            SqlCommand sp = new SqlCommand("Evmeria_LogInsertExtendedV1_1", conn);
            using (sp)
            {
                sp.CommandType = CommandType.StoredProcedure;
                SqlParameter paramController = new SqlParameter();
                paramController.ParameterName = "@Controller";
                paramController.DbType = DbType.String;
                paramController.Value = controller;
                sp.Parameters.Add(paramController);

                SqlParameter paramTransactionGuid = new SqlParameter();
                paramTransactionGuid.ParameterName = "@TransactionGuid";
                paramTransactionGuid.DbType = DbType.String;
                paramTransactionGuid.Value = transactionGuid;
                sp.Parameters.Add(paramTransactionGuid);

                SqlParameter paramlocation = new SqlParameter();
                paramlocation.ParameterName = "@Location";
                paramlocation.DbType = DbType.String;
                paramlocation.Value = src;
                sp.Parameters.Add(paramlocation);

                SqlParameter paramMsg = new SqlParameter();
                paramMsg.ParameterName = "@Message";
                paramMsg.DbType = DbType.String;
                paramMsg.Value = msg;
                sp.Parameters.Add(paramMsg);

                SqlParameter paramMsgTpe = new SqlParameter();
                paramMsgTpe.ParameterName = "@MessageType";
                paramMsgTpe.DbType = DbType.String;
                paramMsgTpe.Value = msgTpe;
                sp.Parameters.Add(paramMsgTpe);
                try
                {
                    conn.Open();
                    sp.ExecuteNonQuery();
                }
                finally
                {
                    conn.Close();
                }
            }
        }
        /// <summary>
        /// Chooses a DbType from the runtime type code of o, so a boxed value maps by its actual
        /// type. Types without a case fall through to String: a decimal 3.5m or a float gives
        /// DbType.String, while a char 'A' gives StringFixedLength. A null o throws at o.GetType().
        /// </summary>
        protected DbType GetDBType(object o)
        {
            DbType retVal;
            switch (Type.GetTypeCode(o.GetType()))
            {
                case TypeCode.Boolean:
                    retVal = DbType.Boolean;
                    break;
                case TypeCode.Double:
                    retVal = DbType.Double;
                    break;
                case TypeCode.Int16:
                    retVal = DbType.Int16;
                    break;
                case TypeCode.Int32:
                    retVal = DbType.Int32;
                    break;
                case TypeCode.Int64:
                    retVal = DbType.Int64;
                    break;
                case TypeCode.Char:
                    retVal = DbType.StringFixedLength;
                    break;
                case TypeCode.String:
                    retVal = DbType.String;
                    break;
                case TypeCode.DateTime:
                    retVal = DbType.DateTime;
                    break;
                default:
                    retVal = DbType.String;
                    break;
            }
            return retVal;
        }
    }
}
