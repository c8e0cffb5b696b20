#pragma warning disable 1591

namespace ElleVia.WA.account {
    
    
    public partial class EDISNSDLGatewayResponse {
        
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;
        
        protected global::System.Web.UI.WebControls.GridView grdResp;
        
        protected global::System.Web.UI.WebControls.Panel pnlResp;
        
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
