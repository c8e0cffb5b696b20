/*
 * Runs at application start. It reads the EDIS error code table from the WebAdmin database into an
 * error-code-to-description dictionary and stores that in the application cache, together with an
 * empty dictionary that will hold pending eDIS requests by their reference.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using FT.DataFactory;
using FT.Utility;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace ElleVia.WA
{
    public class Global : HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            Dictionary<string, string> dicErrorCodes = new Dictionary<string, string>();
            DataSet dsErrorCodes = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING).ExecuteDataSet("stp_WAGetEDISErrorCodes");
            // Every row is written through the indexer, so if a code appears twice the later row's
            // description wins instead of an exception being thrown.
            foreach (DataRow drErrorCode in dsErrorCodes.Tables[0].Rows)
                dicErrorCodes[Convert.ToString(drErrorCode["ErrorCode"])] = Convert.ToString(drErrorCode["ErrorDesc"]);
            HttpRuntime.Cache["EDISErrorCodes"] = dicErrorCodes;
            HttpRuntime.Cache["EDISAPIResp"] = new Dictionary<string, EDISAPIResposne>();
        }
    }
}
