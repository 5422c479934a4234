/*
 * Static helpers that run SQL against the database named by the connectionString app setting. Each
 * call opens a new connection and closes it before returning. The query helpers fill and return a
 * DataTable. The write helpers run a command that returns no rows, and one of them also reads back
 * an integer output parameter. ExecuteStoredProc runs inside a transaction, while the SQL-text
 * helpers rethrow errors with the SQL appended to the message.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;

public class Data
{


    /// <summary>
    /// Runs a stored procedure with no parameters inside a transaction and commits only after Fill
    /// has loaded every row. On any failure it rolls back if the transaction had begun and rethrows
    /// the original exception unchanged.
    /// </summary>
    public static DataTable ExecuteStoredProc(String storedprocname)
    {
        DataTable dt = new DataTable();
        
        string connectionString = ConfigurationManager.AppSettings["connectionString"];
        using (SqlConnection myConnection = new SqlConnection(connectionString))
        {
            SqlTransaction sqlTran = null;
            try
            {
                myConnection.Open();
                sqlTran = myConnection.BeginTransaction();
                using (SqlCommand myCommand = new SqlCommand(storedprocname, myConnection, sqlTran))
                {
                    myCommand.CommandType = CommandType.StoredProcedure;
                    using (SqlDataAdapter myAdapter = new SqlDataAdapter(myCommand))
                    {
                        myAdapter.Fill(dt);
                        sqlTran.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred: " + ex.Message);
                if (sqlTran != null)
                {
                    sqlTran.Rollback();
                }
                throw;
            }
            finally
            {
                myConnection.Close();
            }
            return dt;
        }
    }

    /// <summary>
    /// Runs a SQL text query and returns its rows. Any error is rethrown as a plain Exception whose
    /// message ends with " - " and the SQL, so the original exception type is not kept.
    /// </summary>
    public static DataTable ExecuteSQL(string SQL)
    {
        DataTable TempTable = new DataTable();
        SqlConnection cn = new SqlConnection();
        cn.ConnectionString = ConfigurationManager.AppSettings["connectionString"];
        
        SqlDataAdapter RSTemp = new SqlDataAdapter(SQL, cn);

        try
        {
            if (cn.State == ConnectionState.Closed)
                cn.Open();
            RSTemp.Fill(TempTable);
        }
        catch (Exception ex)
        {
            throw new Exception(ex.Message + " - " + SQL);
        }
        finally
        {
            cn.Close();
        }
        return TempTable;
    }
    
    /// <summary>
    /// Takes the same steps as ExecuteSQL; the adapter's command type stays Text, so the string
    /// runs as SQL text.
    /// </summary>
    public static DataTable ExecuteSQLStoredProc(string SQL)
    {
        DataTable TempTable = new DataTable();
        SqlConnection cn = new SqlConnection();
        cn.ConnectionString = ConfigurationManager.AppSettings["connectionString"];

        SqlDataAdapter RSTemp = new SqlDataAdapter(SQL, cn);

        try
        {
            if (cn.State == ConnectionState.Closed)
                cn.Open();
            RSTemp.Fill(TempTable);
        }
        catch (Exception ex)
        {
            throw new Exception(ex.Message + " - " + SQL);
        }
        finally
        {
            cn.Close();
        }
        return TempTable;
    }

    /// <summary>
    /// Runs a statement that returns no rows, wrapping errors the same way as ExecuteSQL.
    /// </summary>
    public static void ExecuteSQLNonQ(string SQL)
    {
        SqlConnection cn = new SqlConnection(ConfigurationManager.AppSettings["connectionString"]);
        SqlCommand cmd = new SqlCommand(SQL, cn);

        try
        {
            if (cn.State == ConnectionState.Closed)
                cn.Open();
            cmd.ExecuteNonQuery();

        }
        catch (Exception ex)
        {
            throw new Exception(ex.Message + " - " + SQL);
        }
        finally
        {
            cn.Close();
        }
    }

    /// <summary>
    /// Attaches a new connection to the caller's prepared command, replacing any connection set on
    /// it before. The open happens before the try, so an open failure propagates without the Debug
    /// message.
    /// </summary>
    public static void SaveRecord(SqlCommand cmd)
    {
        SqlConnection cn = new SqlConnection(ConfigurationManager.AppSettings["connectionString"]);
        cmd.Connection = cn;

        if (cn.State == ConnectionState.Closed)
        {
            cn.Open();
        }

        try
        {
            cmd.ExecuteNonQuery();
        }
        catch (SqlException ex)
        {
            System.Diagnostics.Debug.WriteLine(ex.Message);
            throw ex;
        }
        finally
        {
            cn.Close();
        }
    }

    public static int SaveAndReturnRecord(SqlCommand cmd)
    {
        SqlParameter outputParam = new SqlParameter();
        outputParam.Direction = ParameterDirection.Output;
        outputParam.SqlDbType = SqlDbType.Int;
        outputParam.ParameterName = "@RetValue";

        cmd.Parameters.Add(outputParam);

        SqlConnection cn = new SqlConnection(ConfigurationManager.AppSettings["connectionString"]);
        cmd.Connection = cn;

        if (cn.State == ConnectionState.Closed)
        {
            cn.Open();
        }

        try
        {
            cmd.ExecuteNonQuery();
        }
        catch (SqlException ex)
        {
            System.Diagnostics.Debug.WriteLine(ex.Message);
            throw ex;
        }
        finally
        {
            cn.Close();
        }

        return (int)cmd.Parameters["@RetValue"].Value;
    }
}
