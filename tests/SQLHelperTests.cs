/*
 * Each test builds its own SQLHelper and runs T-SQL through it against the server process. Rows
 * are inserted with fresh Guid titles, so each test can pick out its own row among the rows other
 * tests have added.
 */
using System;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using LiuYanban;
using Xunit;

// SQLHelper against the SQL Server stand-in that test.sh starts on 127.0.0.1:1433.
public class SQLHelperTests
{
    /// <summary>
    /// Id and PostDate are left out; the query test expects both back, with PostDate within a
    /// minute of now, so the table fills them in.
    /// </summary>
    const string Insert = @" insert into  [LiuYanbanDB].[dbo].[LiuYan]([Title],[Message],[NickName],[IsAnonymous],[IPAddress]) values(@Title,@Message,@NickName,@IsAnonymous,@IPAddress)";

    // The parameters MessageNew passes for a post.
    static SqlParameter[] Post(string title, string nickName)
    {
        return new[] {
            new SqlParameter("@Title", title),
            new SqlParameter("@Message", "你好"),
            new SqlParameter("@NickName", (object)nickName),
            new SqlParameter("@IsAnonymous", true),
            new SqlParameter("@IPAddress", "127.0.0.1")
        };
    }

    static string InsertPost(SQLHelper sh)
    {
        string title = Guid.NewGuid().ToString();
        Assert.Equal(1, sh.ExecuteNonQuery(Insert, Post(title, "Lin"), CommandType.Text));
        return title;
    }

    [Fact]
    public void ExecuteNonQueryInsertsOneRowThatExecuteScalarCounts()
    {
        var sh = new SQLHelper();
        string title = InsertPost(sh);
        object count = sh.ExecuteScalar("select count(*) from [LiuYanbanDB].[dbo].[LiuYan] where Title = @Title",
            new[] { new SqlParameter("@Title", title) }, CommandType.Text);
        // Assert.Equal compares objects here, so it passes only if the count comes back boxed as
        // an int 1, not as a long.
        Assert.Equal(1, count);
    }

    [Fact]
    public void ExecuteQueryGivesTheTableWithItsColumnsAndRows()
    {
        var sh = new SQLHelper();
        string title = InsertPost(sh);
        DataTable dt = sh.ExecuteQuery("select * FROM [LiuYanbanDB].[dbo].[LiuYan] order by PostDate desc", CommandType.Text);
        // Single fails if the Guid title matches no row or more than one.
        DataRow row = dt.Rows.Cast<DataRow>().Single(r => (string)r["Title"] == title);
        Assert.Equal(new[] { "Id", "Title", "Message", "NickName", "IsAnonymous", "IPAddress", "PostDate" },
            dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        Assert.Equal("你好", row["Message"]);
        // The bit column must come back as a bool, not as the number 1.
        Assert.Equal(true, row["IsAnonymous"]);
        Assert.InRange((DateTime)row["PostDate"], DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
    }

    [Fact]
    public void ExecuteReaderGivesOpenReadersWhoseCloseFreesTheHelper()
    {
        var sh = new SQLHelper();
        string title = InsertPost(sh);
        SqlDataReader reader = sh.ExecuteReader("select NickName from [LiuYanbanDB].[dbo].[LiuYan] where Title = @Title",
            new[] { new SqlParameter("@Title", title) }, CommandType.Text);
        Assert.True(reader.Read());
        Assert.Equal("Lin", reader.GetString(0));
        // The second ExecuteReader on the same helper runs only after this Close, and it must then
        // succeed.
        reader.Close();
        using (SqlDataReader all = sh.ExecuteReader("select count(*) from [LiuYanbanDB].[dbo].[LiuYan]", CommandType.Text))
        {
            Assert.True(all.Read());
            Assert.True(all.GetInt32(0) > 0);
        }
    }

    [Fact]
    public void BadStatementRaisesSqlExceptionAndTheNextCallStillWorks()
    {
        var sh = new SQLHelper();
        Assert.Throws<SqlException>(() => sh.ExecuteReader("select * from [LiuYanbanDB].[dbo].[NoSuchTable]", CommandType.Text));
        // A SqlParameter whose Value is null is not supplied at all, as a missing form field would be.
        Assert.Throws<SqlException>(() => sh.ExecuteNonQuery(Insert, Post("t", null), CommandType.Text));
        Assert.NotNull(sh.ExecuteQuery("select * FROM [LiuYanbanDB].[dbo].[LiuYan]", CommandType.Text));
    }
}
