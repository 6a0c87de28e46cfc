/*
 * Drives the two handlers over HTTP: posts go to MessageNew.ashx as form fields, and the listing
 * is read back from MessageShow.ashx. A Guid goes into every value so the test finds its own
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

// The jobs through the site that test.sh starts at http://127.0.0.1:8080/.
public class SiteTests
{
    /// <summary>
    /// Redirects are not followed, so a post's 302 and its Location header stay visible to the
    /// assertions.
    /// </summary>
    static readonly HttpClient Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri("http://127.0.0.1:8080/") };

    static Task<HttpResponseMessage> Post(string title, string nickName, bool anonymous)
    {
        // The Save field marks a real post; without it, MessageNew answers with the form, as the
        // first test shows.
        var fields = new Dictionary<string, string> { { "title", title }, { "message", "留言内容" }, { "NickName", nickName }, { "Save", "发表" } };
        if (anonymous)
        {
            fields["IsAnonymous"] = "on";
        }
        return Client.PostAsync("MessageNew.ashx", new FormUrlEncodedContent(fields));
    }

    [Fact]
    public async Task MessageNewWithoutSaveShowsTheForm()
    {
        string html = await Client.GetStringAsync("MessageNew.ashx");
        Assert.Contains("请发表您的留言", html);
        foreach (string field in new[] { "title", "message", "NickName", "IsAnonymous", "Save" })
        {
            Assert.Contains("name=\"" + field + "\"", html);
        }
    }

    [Fact]
    public async Task PostedMessagesAreListedNewestFirstEncodedAndAnonymousWhereAsked()
    {
        string id = Guid.NewGuid().ToString("N");
        HttpResponseMessage response = await Post("<b>" + id + "</b>", "Hidden" + id, true);
        Assert.Equal(HttpStatusCode.Found, response.StatusCode);
        Assert.EndsWith("MessageShow.ashx", response.Headers.Location.ToString());
        Assert.Equal(HttpStatusCode.Found, (await Post("later " + id, "Lin" + id, false)).StatusCode);

        string html = await Client.GetStringAsync("MessageShow.ashx");
        int first = html.IndexOf("&lt;b&gt;" + id + "&lt;/b&gt;");
        int later = html.IndexOf("later " + id);
        // The later post must come first in the page, and the earlier title must be found
        // HTML-encoded after it.
        Assert.True(later >= 0 && first > later, html);
        Assert.DoesNotContain("Hidden" + id, html);
        Assert.Contains("匿名", html.Substring(first));
        // The named post's nickname must lie between the two titles, while the anonymous post
        // shows 匿名 and never its hidden nickname.
        Assert.Contains("Lin" + id, html.Substring(later, first - later));
    }
}
