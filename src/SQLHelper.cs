/*
 * Wraps ADO.NET calls against the SQL Server database named by the connString configuration entry,
 * offering non-query, scalar, reader and DataTable execution, each with and without parameters.
 * Every method takes the instance's single connection from getConn, builds a new SqlCommand on it
 * into the shared sqlCom field, runs it and leaves the connection closed, except ExecuteReader,
 * whose returned reader closes it when the caller closes the reader. Parameterised variants clear
 * the command's parameters afterwards, on success and on failure. Because connection, command and
 * reader live in fields, one instance handles one call at a time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;


namespace LiuYanban
{
    public class SQLHelper
    {
        /// <summary>
        /// Created lazily by getConn and reused by every Execute method of this instance; it is
        /// opened at the start of each call and closed by its end or by the reader.
        /// </summary>
        SqlConnection sqlConn = null;
        /// <summary>
        /// Each Execute method overwrites this with its new command, and the catch blocks use it to
        /// clear parameters.
        /// </summary>
        SqlCommand sqlCom = null;

        /// <summary>
        /// Holds the reader from the latest ExecuteReader or ExecuteQuery call.
        /// </summary>
        SqlDataReader sdr = null;            // 声明SqlDataReader对象

        /// <summary>
        /// 构造函数
        /// </summary>
        public SQLHelper()
        {

        }
        #region 执行基本SQL语句
        #region 连接状态
        /// <summary>
        /// 连接数据库
        /// </summary>
        private SqlConnection getConn()
        {
            // The connection string is read from configuration on every call; if no entry named
            // connString exists, the lookup returns null and this line throws
            // NullReferenceException.
            string connectionString = ConfigurationManager.ConnectionStrings["connString"].ConnectionString;
            // The connection is created and opened once. Later calls reopen it, because the other
            // Execute methods close it in their finally blocks and ExecuteReader's reader closes it.
            if (sqlConn == null)
            {
                sqlConn = new SqlConnection(connectionString);
                sqlConn.Open();
            }
            if (sqlConn.State == ConnectionState.Closed)
            {
                sqlConn.Open();
            }
            return sqlConn;
        }
        #endregion
        #region  执行无返回值的SQL语句：Insert、Update、Delete、Create、Drop等

        #region 不带参数的

        /// <summary>
        /// 执行无返回值的SQL语句：Insert、Update、Delete、Create等（-1代表命令未执行）
        /// </summary>
        /// <param name="strSql">要执行的SQL语句</param>
        /// <param name="ct">命令类型（命令类型：CommandType，有以下3类。CommandType.Text：语句----CommandType.StoreProcedure：存储过程----CommandType.TableDirect：表名)</param>
        /// <returns>返回一个整型数数，用于指示受影响的行数</returns>
        public int ExecuteNonQuery(string strSql, CommandType ct)
        {
            // The initial 0 never reaches the caller on failure, since the catch rethrows; callers
            // get either the count from SqlCommand.ExecuteNonQuery or an exception.
            int result = 0;                                    // 创建整型变量于接收执行命令后返回的结果
            try
            {
                sqlCom = new SqlCommand(strSql, getConn());  // 创建SqlCommand对象，并将数据连接和SQL语句作为参数传入
                sqlCom.CommandType = ct;                       // 设置命令类型  
                result = sqlCom.ExecuteNonQuery();             // 接收整形的执行结果                 
            }
            catch (Exception e)
            {
                // The exception still propagates to the caller, and the finally block below runs
                // first, so the connection is closed before the caller sees the error.
                throw e;                                       // 如果连接数据库时发生错误，则返回该错误的详细信息
            }
            finally
            {
                // Runs on success and failure alike, so each call leaves the connection Closed and
                // the next call's getConn reopens it.
                if (sqlConn != null && sqlConn.State == ConnectionState.Open)
                {
                    sqlConn.Close();                              // 确保数据库连接一定关闭
                }
            }
            return result;                                       // 返回受影响行数的结果
        }

        #endregion

        #region 带参数的

        /// <summary>
        /// 执行无返回值的SQL语句：Insert、Update、Delete、Create、Drop等（-1代表命令未执行）
        /// </summary>
        /// <param name="strSql">要执行的SQL语句</param>
        /// <param name="sqlPara">SQL语句中的参数</param>
        /// <param name="ct">命令类型（命令类型：CommandType，有以下3类。CommandType.Text：语句----CommandType.StoreProcedure：存储过程----CommandType.TableDirect：表名)</param>
        /// <returns>返回一个整型数数，用于指示受影响的行数</returns>
        public int ExecuteNonQuery(string strSql, SqlParameter[] sqlPara, CommandType ct)
        {
            int result = 0;                                // 创建整型变量于接收执行命令后返回的结果
            try
            {
                sqlCom = new SqlCommand(strSql, getConn());  // 创建SqlCommand对象，并将数据连接和SQL语句作为参数传入
                sqlCom.CommandType = ct;                       // 设置命令类型  
                sqlCom.Parameters.AddRange(sqlPara);           // 将参数集合加入数据库命令
                result = sqlCom.ExecuteNonQuery();             // 接收整形的执行结果
                // A SqlParameter can belong to only one SqlParameterCollection at a time, so
                // detaching them lets the caller add the same objects to a later command.
                sqlCom.Parameters.Clear();                     // 清除参数集合  
            }
            catch (Exception e)
            {
                // The null check matters when no command was ever built on this instance, for
                // example when getConn throws on the first call.
                sqlCom?.Parameters.Clear();                    // 出错时也清除参数集合，参数可以再用
                throw e;                                       // 如果连接数据库时发生错误，则返回该错误的详细信息
            }
            finally
            {
                if (sqlConn != null && sqlConn.State == ConnectionState.Open)
                {
                    sqlConn.Close();                              // 确保数据库连接一定关闭
                }
            }
            return result;                                       // 返回受影响行数的结果
        }

        #endregion

        #endregion

        #region 执行返回第一列的第一行的结果集SQL语句：Select（返回一个Object类型值）

        #region 不带参数的

        /// <summary>
        /// 执行返回第一列的第一行的结果集SQL语句（返回一个Object类型值）
        /// </summary>
        /// <param name="strSql">要执行的SQL语句</param>
        /// <param name="ct">命令类型（命令类型：CommandType，有以下3类。CommandType.Text：语句----CommandType.StoreProcedure：存储过程----CommandType.TableDirect：表名）</param>
        /// <returns>返回一个Object类型的值，您需要对该值进行强制类型转换，转换成您期望的类型。用您想要的类型即可，如：(DateTime)、(string)、(int)<查询结果的首行首列的值></returns>
        public object ExecuteScalar(string strSql, CommandType ct)
        {
            object result;                                     // 创建变量用于接收执行命令后返回的结果

            try
            {
                sqlCom = new SqlCommand(strSql, getConn());  // 创建SqlCommand对象，并将数据连接和SQL语句作为参数传入
                sqlCom.CommandType = ct;                       // 设置命令类型  
                // ExecuteScalar yields the first column of the first row, null when the query
                // returns no rows, and DBNull.Value when that cell holds SQL NULL.
                result = sqlCom.ExecuteScalar();               // 接收第一列的第一行的结果集
            }
            catch (Exception e)
            {
                throw e;                                       // 如果连接数据库时发生错误，则返回该错误的详细信息
            }
            finally
            {
                if (sqlConn != null && sqlConn.State == ConnectionState.Open)
                {
                    sqlConn.Close();                              // 确保数据库连接一定关闭
                }
            }
            // The caller must cast the value, and should check for null and DBNull first, e.g.
            // (int)result fails on either.
            return result;                                       // 返回第一列的第一行的结果集  
        }

        #endregion

        #region 带参数的

        /// <summary>
        /// 执行返回第一列的第一行的结果集SQL语句（返回一个Object类型值）
        /// </summary>
        /// <param name="strSql">要执行的SQL语句</param>
        /// <param name="sqlPara">SQL语句中的参数</param>
        /// <param name="ct">命令类型（命令类型：CommandType，有以下3类。CommandType.Text：语句----CommandType.StoreProcedure：存储过程----CommandType.TableDirect：表名）</param>
        /// <returns>返回一个Object类型的值，您需要对该值进行强制类型转换，转换成您期望的类型。用您想要的类型即可，如：(DateTime)、(string)、(int)<查询结果的首行首列的值></returns>
        public object ExecuteScalar(string strSql, SqlParameter[] sqlPara, CommandType ct)
        {
            object result;                                     // 创建变量用于接收执行命令后返回的结果

            try
            {
                sqlCom = new SqlCommand(strSql, getConn());  // 创建SqlCommand对象，并将数据连接和SQL语句作为参数传入
                sqlCom.CommandType = ct;                       // 设置命令类型  
                sqlCom.Parameters.AddRange(sqlPara);           // 将参数集合加入数据库命令  
                // A query returning several rows still yields only the first row's first column;
                // the other rows are ignored.
                result = sqlCom.ExecuteScalar();               // 接收第一列的第一行的结果集
                // Same reason as the other Parameters.Clear calls: it frees the parameters for
                // reuse. On an exception the catch below clears them.
                sqlCom.Parameters.Clear();                     // 清除参数集合
            }
            catch (Exception e)
            {
                sqlCom?.Parameters.Clear();                    // 出错时也清除参数集合，参数可以再用
                throw e;                                       // 如果连接数据库时发生错误，则返回该错误的详细信息
            }
            finally
            {
                if (sqlConn != null && sqlConn.State == ConnectionState.Open)
                {
                    sqlConn.Close();                              // 确保数据库连接一定关闭
                }
            }
            return result;                                       // 返回第一列的第一行的结果集  
        }

        #endregion

        #endregion

        #region 执行SQL语句返回关于数据库当前行的只进流-SqlDataReader：Select（返回一个SqlDataReader对象，使用一次之后就立即关闭）

        #region 不带参数的

        /// <summary>
        /// 执行返回数据集的SqlDataReader对象[使用过之后，它就会自动销毁，所以，返回一个SqlDataReader结果集，用于读取数据，使用一次，用完之后关闭数据库连接！！]
        /// </summary>
        /// <param name="strSql">要执行的SQL语句</param>
        /// <param name="ct">命令类型（命令类型：CommandType，有以下3类。CommandType.Text：语句----CommandType.StoreProcedure：存储过程----CommandType.TableDirect：表名）</param>
        /// <returns>返回一个SqlDataReader对象，用于获取数据（第一步：需要使用一个全局的SqlDataReader对象，在获取之前需要先对其赋值返回的数据；第二步：需要在输出之后调用其Close()方法关闭该对象！）</returns>
        public SqlDataReader ExecuteReader(string strSql, CommandType ct)
        {
            // SqlDataReader专门用于读取数据，但是该对象在输出的时候，必须在对象关闭之前输出，否则就会出现该对象中无数据的情况，应该写在using(){}中，这样使用之后，它就会自动销毁了！
            try
            {
                // Unlike the other Execute methods there is no finally that closes the connection,
                // because the returned reader still needs it open.
                sqlCom = new SqlCommand(strSql, getConn());  // 创建SqlCommand对象，并将数据连接和SQL语句作为参数传入
                sqlCom.CommandType = ct;                       // 设置命令类型  

                /*设置SqlDataReader对象关闭的同时，数据库连接对象也会关闭！关键是CommandBehavior.CloseConnection这一个命令！！表示关闭的同时数据库连接也关闭*/
                // 之前版本使用的是  sdr = sqlCom.ExecuteReader();  但是现在发现它不能关闭自己本身创建的Connection数据库连接，只能关闭创建它的那个SqlDataReader，其他的要去手工关闭，很麻烦！所以需要使用CommandBehavior.CloseConnection这个枚举关闭Connection！
                sdr = sqlCom.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (Exception e)
            {
                // On success the reader stays open and closing it closes the connection.
                if (sqlConn != null && sqlConn.State == ConnectionState.Open)
                {
                    sqlConn.Close();                              // 确保数据库连接一定关闭
                }
                throw e;                                       // 如果连接数据库时发生错误，则返回该错误的详细信息
            }
            // The caller owns the returned reader and must close or dispose it; until then sqlConn
            // stays open, and closing the reader also closes sqlConn.
            return sdr;                                          // 返回一个SqlDataReader结果集
        }

        #endregion

        #region 带参数的

        /// <summary>
        /// 执行返回数据集的SqlDataReader对象[使用过之后，它就会自动销毁，所以，返回一个SqlDataReader结果集，用于读取数据，使用一次，用完之后关闭数据库连接！！]
        /// </summary>
        /// <param name="strSql">要执行的SQL语句</param>
        /// <param name="sqlPara">SQL语句中的参数</param>
        /// <param name="ct">命令类型（命令类型：CommandType，有以下3类。CommandType.Text：语句----CommandType.StoreProcedure：存储过程----CommandType.TableDirect：表名）</param>
        /// <returns>返回一个SqlDataReader对象，用于获取数据（第一步：需要使用一个全局的SqlDataReader对象，在获取之前需要先对其赋值返回的数据；第二步：需要在输出之后调用其Close()方法关闭该对象！）</returns>
        public SqlDataReader ExecuteReader(string strSql, SqlParameter[] sqlPara, CommandType ct)
        {
            // SqlDataReader专门用于读取数据，但是该对象在输出的时候，必须在对象关闭之前输出，否则就会出现该对象中无数据的情况，应该写在using(){}中，这样使用之后，它就会自动销毁了！
            try
            {
                // Same flow as the parameterless ExecuteReader, with the given parameters attached
                // to the command before it runs.
                sqlCom = new SqlCommand(strSql, getConn());  // 创建SqlCommand对象，并将数据连接和SQL语句作为参数传入
                sqlCom.CommandType = ct;                       // 设置命令类型  
                sqlCom.Parameters.AddRange(sqlPara);           // 将参数集合加入数据库命令  

                /*设置SqlDataReader对象关闭的同时，数据库连接对象也会关闭！关键是CommandBehavior.CloseConnection这一个命令！！表示关闭的同时数据库连接也关闭*/
                // 之前版本使用的是  sdr = sqlCom.ExecuteReader();  但是现在发现它不能关闭自己本身创建的Connection数据库连接，只能关闭创建它的那个SqlDataReader，其他的要去手工关闭，很麻烦！所以需要使用CommandBehavior.CloseConnection这个枚举关闭Connection！
                sdr = sqlCom.ExecuteReader(CommandBehavior.CloseConnection);
                // Parameters are detached as soon as the reader exists; reading the rows
                // afterwards does not go through this collection.
                sqlCom.Parameters.Clear();                     // 清除参数集合 
            }
            catch (Exception e)
            {
                sqlCom?.Parameters.Clear();                    // 出错时也清除参数集合，参数可以再用
                // On success the reader stays open and closing it closes the connection.
                if (sqlConn != null && sqlConn.State == ConnectionState.Open)
                {
                    sqlConn.Close();                              // 确保数据库连接一定关闭
                }
                throw e;                                       // 如果连接数据库时发生错误，则返回该错误的详细信息
            }
            // As above, the connection is still open here and closes only when the caller closes
            // this reader.
            return sdr;                                          // 返回一个SqlDataReader结果集
        }

        #endregion

        #endregion

        #endregion

        #region 查询结果集，使用DataTable获取查询值
        #region 不带参数的
        /// <summary>
        /// 执行返回数据集DataTable[使用一次之后就会自动释放掉！多条记录存一张表中]
        /// </summary>
        /// <param name="strSql">要执行的SQL语句</param>
        /// <param name="ct">命令类型（命令类型：CommandType，有以下3类。CommandType.Text：语句----CommandType.StoreProcedure：存储过程----CommandType.TableDirect：表名）</param>
        /// <returns>返回一个DataTable结果集对象，用于获取数据（使用起来：先创建一个结果集对象，然后调用它，然后return result;返回即可！）</returns>
        public DataTable ExecuteQuery(string strSql, CommandType ct)
        {
            DataTable result;
            try
            {
                // Created inside the try so that any failure, including one while loading, leaves
                // nothing to return and the exception reaches the caller.
                result = new DataTable();                    // 创建一个DataTable对象，这个对象有点类似“仓库”，会存储你获取到的多行记录
                sqlCom = new SqlCommand(strSql, getConn());  // 创建SqlCommand对象，并将数据连接和SQL语句作为参数传入
                sqlCom.CommandType = ct;                       // 设置命令类型  
                // Disposing the reader at the end of the using block also closes sqlConn because
                // of CloseConnection, so on success the finally check finds the connection already
                // closed.
                using (sdr = sqlCom.ExecuteReader(CommandBehavior.CloseConnection)) 
                {   // 设置SqlDataReader对象关闭的同时，数据库连接对象也会关闭！关键是CommandBehavior.CloseConnection这一个命令！！表示关闭的同时数据库连接也关闭
                    // Load reads every row and builds the columns from the reader's schema, so an
                    // empty result gives a table with its columns and zero rows.
                    result.Load(sdr);                        // 使用Datatable的Load()方法，将SqlDataReader对象加载到DataTable对象中并返回一个DataTable结果集对象
                }
            }
            catch (Exception e)
            {
                throw e;                                       // 如果连接数据库时发生错误，则返回该错误的详细信息
            }
            finally
            {
                // Covers failures before a reader existed, such as a SQL error in ExecuteReader,
                // which would otherwise leave getConn's open connection open.
                if (sqlConn != null && sqlConn.State == ConnectionState.Open)
                {
                    sqlConn.Close();                              // 确保数据库连接一定关闭
                }
            }
            // The table is fully loaded and independent of the connection, so it stays usable
            // after the connection has closed.
            return result;                                       // 返回一个DataTable结果集
        }
        #endregion

        #region 带参数的

        /// <summary>
        /// 执行返回数据集DataTable[使用一次之后就会自动释放掉！多条记录存一张表中]
        /// </summary>
        /// <param name="strSql">要执行的SQL语句</param>
        /// <param name="sqlPara">SQL语句中的参数</param>
        /// <param name="ct">命令类型（命令类型：CommandType，有以下3类。CommandType.Text：语句----CommandType.StoreProcedure：存储过程----CommandType.TableDirect：表名）</param>
        /// <returns>返回一个DataTable结果集对象，用于获取数据（使用起来：先创建一个结果集对象，然后调用它，然后return result;返回即可！）</returns>
        public DataTable ExecuteQuery(string strSql, SqlParameter[] sqlPara, CommandType ct)
        {
            DataTable result;
            try
            {
                result = new DataTable();                    // 创建一个DataTable对象，这个对象有点类似“仓库”，会存储你获取到的多行记录
                sqlCom = new SqlCommand(strSql, getConn());  // 创建SqlCommand对象，并将数据连接和SQL语句作为参数传入
                sqlCom.CommandType = ct;                       // 设置命令类型  
                // The same SqlParameter objects must not already belong to another command's
                // collection, or AddRange throws; the Clear calls below keep that true for reuse.
                sqlCom.Parameters.AddRange(sqlPara);           // 将参数集合加入数据库命令  

                using (sdr = sqlCom.ExecuteReader(CommandBehavior.CloseConnection))
                {   // 设置SqlDataReader对象关闭的同时，数据库连接对象也会关闭！关键是CommandBehavior.CloseConnection这一个命令！！表示关闭的同时数据库连接也关闭
                    result.Load(sdr);                        // 使用Datatable的Load()方法，将SqlDataReader对象加载到DataTable对象中并返回一个DataTable结果集对象
                }
                // Reached only after the reader has been disposed and the rows copied into the
                // table.
                sqlCom.Parameters.Clear();                   // 清除参数集合 
            }
            catch (Exception e)
            {
                // Clears on failure too, so a parameter array whose query failed can be passed to
                // another call.
                sqlCom?.Parameters.Clear();                    // 出错时也清除参数集合，参数可以再用
                throw e;                                       // 如果连接数据库时发生错误，则返回该错误的详细信息
            }
            finally
            {
                if (sqlConn != null && sqlConn.State == ConnectionState.Open)
                {
                    sqlConn.Close();                              // 确保数据库连接一定关闭
                }
            }
            // Same shape as the parameterless ExecuteQuery, so callers such as MessageShow can
            // encode or change cells without any database access.
            return result;                                       // 返回一个DataTable结果集
        }
        #endregion

        #endregion



    }
}
