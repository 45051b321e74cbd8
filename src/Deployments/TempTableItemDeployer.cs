/*
 * Loads one document table into a SQL Server temporary table on an already-open connection. Deploy
 * first creates the table from the item's name and column specification, then inserts each data
 * row through one parameterised INSERT built by AddSqlParameters. The # prefix makes the table
 * local to the session of the connection passed to the constructor, so later commands must use
 * that same connection to see it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using CloudStairsFramework.Domain.Configuration;
using CloudStairsFramework.Domain.DocumentDeployment;
using CloudStairsFramework.Domain.DocumentDeployment.Table;

namespace MsSqlEnvironment.Deployments
{
    class TempTableItemDeployer
    {
        private SqlConnection _sqlConnection;

        public TempTableItemDeployer(SqlConnection sqlConnection)
        {
            _sqlConnection = sqlConnection;
        }

        public void Deploy(TableDeploymentItemData tableItemData)
        {
            using (var createCommand = _sqlConnection.CreateCommand())
            {                
                // For TableName Orders and TableSpec "Id int, Name nvarchar(50)" this runs CREATE
                // TABLE #Orders (Id int, Name nvarchar(50)).
                createCommand.CommandText = "CREATE TABLE #" + tableItemData.TableName + " (" + tableItemData.TableSpec + ")";
                createCommand.ExecuteNonQuery();
            }

            var rowCount = tableItemData.TableData.Count();
            // An empty table is still created; returning here also keeps AddSqlParameters from
            // calling First on an empty sequence, which would throw.
            if (rowCount == 0)
            {
                return;    
            }
            
            // AddSqlParameters takes the parameter count from the first row. Every row must have
            // that many values, because they are assigned by position.
            // One prepared command is reused for all rows, and only the parameter values change
            // between executions.
            using (var insertCommand = AddSqlParameters(_sqlConnection.CreateCommand(), tableItemData))
            {
                    foreach (var dataRow in tableItemData.TableData)
                    {
                        // Pairs each value with its position so it lands in @param0, @param1 and
                        // so on, in column order.
                        foreach (var val in dataRow.Select((v, i) => new { Value = v, Index = i }))
                        {
                            insertCommand.Parameters[val.Index].Value = val.Value;
                        }
                        insertCommand.ExecuteNonQuery();
                    }
                
            }
        }

        private SqlCommand AddSqlParameters(SqlCommand insertCommand, TableDeploymentItemData tableItemData)
        {
            List<string> paramNames = new List<string>();

            // The first row fixes the column count: a row with three values yields @param0 to
            // @param2 and VALUES(@param0,@param1,@param2).
            for (int i = 0; i < tableItemData.TableData.First().Count(); i++)
            {
                var paramName = string.Format("@param{0}", i);
                paramNames.Add(paramName);
                // Each parameter starts with a null value; Deploy fills it for every row before
                // executing.
                insertCommand.Parameters.AddWithValue(paramName, null);
            }

            insertCommand.CommandText = "INSERT INTO #" + tableItemData.TableName + " VALUES(" + string.Join(",", paramNames.ToArray()) + ")";

            return insertCommand;
        }
    }
}
