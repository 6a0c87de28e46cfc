/*
 * Renders a named NVelocity template from the site's ~/Templates folder, exposing the given object
 * to the template as $data and returning the merged output as a string.
 */
using System.Web.Hosting;
using System.IO;

namespace LiuYanban
{
    public class Common_Nvelocity
    {
        public static string RenderHTML(string TemplateName, object Data)
        {

            // A fresh engine is built and initialised on each call, so no engine or template state
            // is kept between renders.
            NVelocity.App.VelocityEngine velocity = new NVelocity.App.VelocityEngine();
            Commons.Collections.ExtendedProperties ep = new Commons.Collections.ExtendedProperties();
            ep.AddProperty("resource.loader", "file");
            ep.AddProperty("file.resource.loader.path", HostingEnvironment.MapPath("~/Templates"));
            velocity.Init(ep);

            NVelocity.VelocityContext VelocityContext = new NVelocity.VelocityContext();
            VelocityContext.Put("data", Data);

            NVelocity.Template template = velocity.GetTemplate(TemplateName);
            StringWriter sw = new StringWriter();
            template.Merge(VelocityContext, sw);
            return sw.GetStringBuilder().ToString();
        }
    }

}
