/*
 * Renders a fixed block of product text, links and, if it is set, the license text held in
 * MiroDex. The editor collects no settings, so applying changes reports success without touching
 * the web part, and syncing does nothing.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
namespace SolnoVik
{
    public class MyEditor : EditorPart
    {
        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("User Spotlight Web Part (UPS)<br>&copy; 2024 <a href='http://www.torvatec.example/sharepoint' title='Torvatec Engineering Sharepoint Homepage'>TORVATEC ENGINEERING AG</a>");
            writer.Write("<br><span style='color:gray'>Version 1.2.11</span>");
            writer.Write("&nbsp;<a href='http://www.torvatec.example/apps/page.asp?Q=5783' target=_blank>(Details..)</a>");
            // The green license line is written only when the shared text is not empty.
            if (MiroDex.licenseInfo != "")
            {
                writer.Write("<br/><font color=green>" + MiroDex.licenseInfo + "</font>");
            }
        }

        public  MyEditor()
        {
        }

        public override bool ApplyChanges()
        {
            // Returning true tells the web part framework that applying changes succeeded, since
            // there is nothing to copy.
            return true;
        }

        public override void SyncChanges()
        {
        }
    }

}
