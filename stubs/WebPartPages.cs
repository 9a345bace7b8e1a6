// Stand-ins for the SharePoint page around web parts (Microsoft.SharePoint.WebPartPages): the web part zone,
// a field-provider web part and the sign-in.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;

namespace Microsoft.SharePoint.WebPartPages
{
    /**
     * Holds the web parts declared in it and does what SharePoint's page does for them: keeps their
     * personalization, connects field providers to consumers, renders each part and, in edit mode, its editors.
     */
    [ParseChildren(false)]
    public class WebPartZone : Control
    {
        private readonly Dictionary<WebPart, Dictionary<string, string>> before = new Dictionary<WebPart, Dictionary<string, string>>();

        private IEnumerable<WebPart> Parts
        {
            get { return Controls.OfType<WebPart>(); }
        }

        /** [Personalizable] properties; Title is one on .NET, but Mono's WebPart lacks the attribute */
        private static IEnumerable<PropertyInfo> Personalizable(WebPart part)
        {
            return part.GetType().GetProperties().Where(p => p.Name == "Title" || p.IsDefined(typeof(PersonalizableAttribute), true));
        }

        private string StoreOf(WebPart part)
        {
            return Page.Server.MapPath("~/App_Data/Personalization/" + Path.GetFileName(Page.Request.FilePath) + "." + part.ID + ".xml");
        }

        private static string Text(PropertyInfo p, WebPart part)
        {
            return TypeDescriptor.GetConverter(p.PropertyType).ConvertToInvariantString(p.GetValue(part));
        }

        /** runs before the parts' PreRender */
        protected override void OnPreRender(EventArgs e)
        {
            foreach (WebPart part in Parts)
            {
                if (File.Exists(StoreOf(part)))
                {
                    foreach (XElement stored in XElement.Load(StoreOf(part)).Elements())
                    {
                        PropertyInfo p = part.GetType().GetProperty(stored.Name.LocalName);
                        p.SetValue(part, TypeDescriptor.GetConverter(p.PropertyType).ConvertFromInvariantString(stored.Value));
                    }
                }

                before[part] = Personalizable(part).ToDictionary(p => p.Name, p => Text(p, part));
            }

            foreach (IWebPartField provider in Parts.OfType<IWebPartField>())
            {
                foreach (WebPart consumer in Parts)
                {
                    foreach (MethodInfo m in consumer.GetType().GetMethods().Where(m => m.IsDefined(typeof(ConnectionConsumerAttribute), true)))
                    {
                        m.Invoke(consumer, new object[] { provider });
                    }
                }
            }

            base.OnPreRender(e);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            MethodInfo renderContents = typeof(WebControl).GetMethod("RenderContents", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (WebPart part in Parts)
            {
                // store what the part's PreRender changed
                List<PropertyInfo> changed = Personalizable(part).Where(p => Text(p, part) != before[part][p.Name]).ToList();
                if (changed.Count > 0)
                {
                    string file = StoreOf(part);
                    XElement stored = File.Exists(file) ? XElement.Load(file) : new XElement("personalization");
                    foreach (PropertyInfo p in changed)
                    {
                        stored.SetElementValue(p.Name, Text(p, part));
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    stored.Save(file);
                }

                writer.Write("<div id=\"" + part.ClientID + "\" class=\"" + part.CssClass + "\">");
                renderContents.Invoke(part, new object[] { writer });
                writer.Write("</div>");

                MethodInfo createEditorParts = part.GetType().GetMethod("CreateEditorParts");
                if (Page.Request.QueryString["ToolPaneView"] == "2" && createEditorParts != null)
                {
                    foreach (EditorPart editor in (EditorPartCollection)createEditorParts.Invoke(part, null))
                    {
                        editor.RenderControl(writer);
                    }
                }
            }
        }
    }

    /** a web part that provides the value of the query-string parameter named in Parameter, null when absent */
    public class QueryStringFieldProvider : WebPart, IWebPartField
    {
        public string Parameter { get; set; }

        public PropertyDescriptor Schema
        {
            get { return null; }
        }

        public void GetFieldValue(FieldCallback callback)
        {
            callback(Page.Request.QueryString[Parameter]);
        }
    }

    /** signs the request in as the farm's signed-in account (farm.xml, attribute signedin) */
    public class SignInModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.AuthenticateRequest += delegate
            {
                string login = (string)Stubs.Farm.Load().Attribute("signedin");
                if (login != null)
                {
                    application.Context.User = new GenericPrincipal(new GenericIdentity(login), new string[0]);
                }
            };
        }

        public void Dispose()
        {
        }
    }
}
