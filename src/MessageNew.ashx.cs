/*
 * Serves the new-message page and stores posted messages. Without a Save value in the request it
 * renders MessageNew.html with a prompt title. With one, it reads the form fields and the client
 * address, inserts one LiuYan row through SQLHelper's parameterised ExecuteNonQuery, and redirects
 * to MessageShow.ashx when exactly one row was written, otherwise writing a failure text.
 */
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;

namespace LiuYanban
{
    /// <summary>
    /// MessageNew 的摘要说明
    /// </summary>
    public class MessageNew : IHttpHandler
    {

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/HTML";
            string Html = "";
            SQLHelper sh = new SQLHelper();
            string save = context.Request["Save"];
            // An absent or empty Save field means the form is being opened rather than submitted.
            if (string.IsNullOrEmpty(save))
            {
                var Data = new { Title = "请发表您的留言" };
                Html = Common_Nvelocity.RenderHTML("MessageNew.html", Data);
                context.Response.Write(Html);
            }
            else
            {
                string title = context.Request["title"];
                string message = context.Request["message"];
                string nickname = context.Request["NickName"];
                // Only the exact value "on", which an HTML checkbox sends when ticked, counts as
                // true; a missing field gives null and so false.
                bool isanonymous = context.Request["IsAnonymous"] == "on";
                string ipaddress = context.Request.UserHostAddress;
                string sql = @" insert into  [LiuYanbanDB].[dbo].[LiuYan]([Title],[Message],[NickName],[IsAnonymous],[IPAddress]) values(@Title,@Message,@NickName,@IsAnonymous,@IPAddress)";
                // Request text is bound as parameters rather than concatenated into the statement.
                SqlParameter[] spl = new SqlParameter[]{
                new SqlParameter("@Title",title),
                new SqlParameter("@Message",message),
                new SqlParameter("@NickName",nickname),
                new SqlParameter("@IsAnonymous",isanonymous),
                new SqlParameter("@IPAddress",ipaddress)
            };
                int i = sh.ExecuteNonQuery(sql, spl, System.Data.CommandType.Text);
                // A single-row insert reports 1 affected row; any other count, such as 0, is
                // treated as failure.
                if (i == 1)
                {
                    // Redirect ends the response here, so nothing else is written for a successful
                    // post.
                    context.Response.Redirect("MessageShow.ashx");

                }
                else
                {
                    context.Response.Write("留言失败");
                }
            }

        }
        public bool IsReusable
        {
            get
            {
                // Returning false makes ASP.NET create a new handler instance for every request.
                return false;
            }
        }
    }
}
