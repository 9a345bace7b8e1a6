using System;
using System.IO;
using System.Web;
using System.Web.Hosting;

/**
 * Plays the web server for the site that holds this program's bin folder:
 * mono bin/Host.exe PAGE [QUERY] prints the rendered page.
 */
public class Host : MarshalByRefObject
{
    public static void Main(string[] args)
    {
        string site = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(typeof(Host).Assembly.Location)));
        Console.Write(Create(site).Process(args[0], args.Length > 1 ? args[1] : ""));
    }

    /** creates the ASP.NET application on the site */
    public static Host Create(string site)
    {
        return (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", site);
    }

    /** renders one page of the site */
    public string Process(string page, string query)
    {
        StringWriter output = new StringWriter();
        HttpRuntime.ProcessRequest(new SimpleWorkerRequest(page, query, output));
        return output.ToString();
    }
}
