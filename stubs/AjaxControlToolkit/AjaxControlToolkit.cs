// Stand-in for the AjaxControlToolkit library, which NuGet does not serve for this machine:
// only the members the application calls, rendered as plain HTML with no client script.
using System.Web.UI;
using System.Web.UI.WebControls;

namespace AjaxControlToolkit
{
    // Holds its TabPanels and renders each one's header and content
    [ParseChildren(false), PersistChildren(true)]
    public class TabContainer : WebControl
    {
        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("<div class=\"ajax__tab_header\">");
            foreach (Control control in Controls)
            {
                TabPanel panel = control as TabPanel;
                if (panel != null)
                    writer.Write("<span class=\"ajax__tab_tab\">" + System.Web.HttpUtility.HtmlEncode(panel.HeaderText) + "</span> ");
            }
            writer.Write("</div>");
            base.RenderContents(writer);
        }
    }

    [ParseChildren(false), PersistChildren(true)]
    public class TabPanel : WebControl
    {
        public string HeaderText { get; set; }
    }

    // Plain: the date box it targets takes typed dates in its Format
    public class CalendarExtender : Control
    {
        public bool Enabled { get; set; }
        public string Format { get; set; }
        public string TargetControlID { get; set; }
    }
}
