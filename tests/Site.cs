/*
 * Builds a throwaway ASP.NET site in a new temp folder and starts it. The constructor copies three
 * assemblies from the test run's base directory into the site's bin. It writes App_Data/farm.xml
 * with its date placeholders filled in, and a web.config that holds the given appSettings and
 * registers the sign-in module, before Host.Create starts the application on that folder. Page
 * then writes an .aspx into the folder, Render sends a page name and query through the host and
 * returns the HTML, and Part cuts one web part's output out of that HTML.
 */
using System;
using System.IO;
using System.Linq;

namespace SolnoVik.Tests
{
    /** a site of the tests' own: the example's bin, the test farm, a web.config, and pages of spotlights */
    public class Site
    {
        /// <summary>
        /// The GUID in "N" format is 32 hex digits without hyphens, so each Site gets a folder of
        /// its own.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "spotlight-" + Guid.NewGuid().ToString("N"));
        private readonly Host host;

        public Site(Func<string, string> farm = null, string appSettings = "")
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(Dir, "bin"));
            Directory.CreateDirectory(Path.Combine(Dir, "App_Data"));
            foreach (string f in new[] { "Host.exe", "SolnoVik.dll", "Stubs.dll" })
            {
                File.Copy(Path.Combine(bin, f), Path.Combine(Dir, "bin", f));
            }

            DateTime today = DateTime.Today;
            // {today} and {tomorrow} become full yyyy-MM-dd dates, while {md} keeps only month and
            // day.
            string text = File.ReadAllText(Path.Combine(bin, "farm.xml")).Replace("{today}", today.ToString("yyyy-MM-dd"))
                .Replace("{tomorrow}", today.AddDays(1).ToString("yyyy-MM-dd")).Replace("{md}", today.ToString("MM-dd"));
            // The optional farm function receives the already filled text, so a test can edit the
            // farm before it is written.
            File.WriteAllText(Path.Combine(Dir, "App_Data", "farm.xml"), farm == null ? text : farm(text));
            File.WriteAllText(Path.Combine(Dir, "web.config"), "<configuration><appSettings>" + appSettings +
                "</appSettings><system.web><httpModules><add name='SignIn' type='Microsoft.SharePoint.WebPartPages.SignInModule, Stubs'/>" +
                "</httpModules></system.web></configuration>");
            // The host comes last, after bin and web.config exist, because the application is
            // created on this folder.
            host = Host.Create(Dir);
        }

        /** writes NAME.aspx: a field provider of the query's 'profile' and one spotlight a markup, with IDs NAME1, NAME2.. */
        public string Page(string name, params string[] spotlights)
        {
            File.WriteAllText(Path.Combine(Dir, name + ".aspx"),
                "<%@ Page Language='C#' %>\n<%@ Register TagPrefix='SP' Namespace='Microsoft.SharePoint.WebPartPages' Assembly='Stubs' %>\n" +
                "<%@ Register TagPrefix='SV' Namespace='SolnoVik' Assembly='SolnoVik' %>\n<SP:WebPartZone runat='server' ID='Zone'>\n" +
                "<SP:QueryStringFieldProvider runat='server' ID='Provider' Parameter='profile'/>" +
                string.Concat(spotlights.Select((s, i) => "<SV:MiroDex runat='server' ID='" + name + (i + 1) + "' " + s + "/>\n")) +
                "</SP:WebPartZone>");
            return name + ".aspx";
        }

        public string Render(string page, string query = "")
        {
            return host.Process(page, query);
        }

        /** what the page renders inside the web part's div */
        public static string Part(string html, string id)
        {
            // This finds the part's opening div, then the '>' that ends that tag, so the content
            // starts right after it.
            int start = html.IndexOf('>', html.IndexOf("<div id=\"" + id + "\"")) + 1;
            int end = html.IndexOf("<div id=", start);
            // The content runs up to the next part's div, or to the end of the HTML for the last
            // part; for `<div id="a1" class="">X</div><div id=` this gives "X</div>".
            string part = html.Substring(start, (end < 0 ? html.Length : end) - start);
            // Cutting at the last "</div>" drops the wrapper's closing tag, which turns "X</div>"
            // into "X".
            return part.Substring(0, part.LastIndexOf("</div>"));
        }
    }
}
