/*
 * Lists all stored messages, newest PostDate first. It loads the whole LiuYan table into a
 * DataTable through SQLHelper.ExecuteQuery, HTML-encodes every non-null string cell in place, and
 * hands the title and rows to MessageShow.html for rendering.
 */
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using System.Data;

namespace LiuYanban
{
    /// <summary>
    /// MessageShow 的摘要说明
    /// </summary>
    public class MessageShow : IHttpHandler
    {

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/html";
            SQLHelper sh = new SQLHelper();
            string sql = @" select * FROM [LiuYanbanDB].[dbo].[LiuYan] order by PostDate desc";
            DataTable dt = sh.ExecuteQuery(sql, CommandType.Text);
            // Encoding must happen before rendering because the template receives the cell values
            // as they are; a message "<b>" is then shown as the text "&lt;b&gt;".
            HtmlEncodeTextColumns(dt);
            var Data = new { Title = "留言列表", Rows = dt.Rows };
            string Html = Common_Nvelocity.RenderHTML("MessageShow.html", Data);
            context.Response.Write(Html);
        }

        /// <summary>
        /// Rewrites string cells of the table in place; each cell is encoded once per call.
        /// </summary>
        private static void HtmlEncodeTextColumns(DataTable dt)
        {
            foreach (DataColumn col in dt.Columns)
            {
                // Only string-typed columns are encoded; other columns pass through unchanged.
                if (col.DataType != typeof(string))
                {
                    continue;
                }
                // Columns loaded from a reader can come back read-only and length-limited.
                // Encoding makes text longer, e.g. "<" (1 char) becomes "&lt;" (4 chars), so both
                // limits are lifted before writing.
                col.ReadOnly = false;
                col.MaxLength = -1;
                foreach (DataRow row in dt.Rows)
                {
                    // Database NULLs are skipped, since casting DBNull to string would throw.
                    if (row[col] != System.DBNull.Value)
                    {
                        row[col] = HttpUtility.HtmlEncode((string)row[col]);
                    }
                }
            }
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
