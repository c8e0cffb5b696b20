/*
 * Handles an NSDL EDIS callback whose JSON arrives in the raw request body, and records it through
 * the stp_WAInsertAndUpdateEDISResp stored procedure. A requestReference header marks an
 * authentication response. A body without that header is handled as a revoke response. Successful
 * results pass their confirmed rows to UpdateEDISApprovedQuantity. The page then adds error
 * descriptions from the cached EDISErrorCodes dictionary to the stored rows, removes the matching
 * entry from the cached EDISAPIResp dictionary, and posts a summary as a form field to the
 * EDIS_POST_RESPONSE_URL app setting. Every exception is caught and logged, so the caller never
 * sees a failure.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.IO;
using System.Web.Services;
using System.Xml.Serialization;
using FT.GenericBL;
using FT.Constant;
using FT.DataFactory;
using FT.Utility;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Net;

namespace ElleVia.WA.account
{
    public partial class EDISNSDLGatewayResponse : FT.BasePageUI
    {
        /// <summary>
        /// Does its work only on the first request, not on postbacks. Three nested try blocks
        /// separate failures while parsing and storing, while enriching the stored rows, and while
        /// posting onward.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // The cast of a missing cache entry yields null. If the error-code lookup below is
            // then reached, ContainsKey throws, and the catch at the end of the response section
            // handles it.
            Dictionary<string, string> dicErrorCodes = (Dictionary<string, string>)HttpContext.Current.Cache["EDISErrorCodes"];
            // This cached dictionary is shared across requests and keyed by the request reference.
            // This page only reads entries and removes the one that matches.
            Dictionary<string, EDISAPIResposne> dicRequests = (Dictionary<string, EDISAPIResposne>)HttpContext.Current.Cache["EDISAPIResp"];
            try
            {
                if (!IsPostBack)
                {
                    #region "NSDL"
                    string jsonData = string.Empty;
                    string status = string.Empty;
                    string strEDISRefNo = string.Empty;
                    string strxmldata = null;
                    string strRespJson = string.Empty;
                    string strPostUrl = string.Empty;
                    DataSet dsRespData = null;
                    string strJsonType = string.Empty;
                    Database oDbWebAdmin = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING);
                    // Rewinds the body stream so the full callback is read even if ASP.NET has
                    // already consumed it.
                    Request.InputStream.Position = 0;
                    using (var reader = new StreamReader(Context.Request.InputStream))
                    {
                        jsonData = reader.ReadToEnd();
                    }
                    ErrorLog.WriteLog("EDISNSDLGatewayResponse.aspx.cs", "EDIS NSDL Response data= ", jsonData);
                    // The header selects the branch. If the header and the body are both present,
                    // the callback is an authentication response. If only the body is present, it
                    // is a revoke. If the body is empty, no branch runs, dsRespData stays null and
                    // strRespJson stays empty, so nothing is stored or posted.
                    string strRequestReference = Request.Headers["requestReference"];
                    EDISReqResp ednsdlReqResp = new EDISReqResp();
                    // Depository is fixed to NSDL, so the Depository checks in the response
                    // section always pass for this page.
                    ednsdlReqResp.Depository = Constants.C_S_NSDL;
                    if (!string.IsNullOrWhiteSpace(strRequestReference) && !string.IsNullOrWhiteSpace(jsonData))
                    {
                        #region "transaction Response"
                        strJsonType = "Authenticate";
                        dynamic statusConvert = JsonConvert.DeserializeObject(jsonData);
                        #region "Success"
                        // Only a status of "00" counts as success. Any other value, or a missing
                        // status (which Convert.ToString turns into ""), gives failure.
                        status = Convert.ToString(statusConvert.status) == "00" ? "success" : "failure";
                        if (status.ToUpper() == "Success".ToUpper())
                        {
                            // strEDISRefNo is set only here, on a successful authentication.
                            // Failed authentications and every revoke leave it empty, so they
                            // never match or remove a pending entry in dicRequests.
                            strEDISRefNo = strRequestReference;
                            ednsdlReqResp.RefNum = "0";
                            ednsdlReqResp.BrokerOrdrNo = strRequestReference;
                            // These dynamic member reads throw if dmatBlkDtls or orderDtls is
                            // absent. The outermost catch then logs the error, and nothing is
                            // stored or posted.
                            ednsdlReqResp.dpId = statusConvert.dmatBlkDtls.dpId;
                            ednsdlReqResp.clientId = statusConvert.dmatBlkDtls.clientId;
                            ednsdlReqResp.TransRefNum = statusConvert.transactionRefNo;
                            ednsdlReqResp.Status = "Success";
                            ednsdlReqResp.StatusCode = statusConvert.status;
                            ednsdlReqResp.Remark = statusConvert.description;
                            // secDtls holds the per-security details. When it is absent,
                            // strxmldata stays null, and the error-description step below is
                            // skipped.
                            if (statusConvert.orderDtls.secDtls != null)
                            {
                                #region "orderDtls.secDtls"
                                // The dynamic value is round-tripped through its JSON text to get
                                // a typed JArray for the XML builder.
                                JArray arrOrderDtls = JArray.Parse(statusConvert.orderDtls.secDtls.ToString());
                                ErrorLog.WriteLog("EDISNSDLGatewayResponse.aspx.cs", "EDIS arrOrderDtls: ", arrOrderDtls.ToString());
                                strxmldata = FT.GenericBL.GenericMethods.CreateEDISNSDLRespDetailsXML(arrOrderDtls);
                                ErrorLog.WriteLog("EDISNSDLGatewayResponse.aspx.cs", "EDIS XML Data: ", strxmldata);
                                #endregion
                            }
                        }
                        else
                        {
                            ednsdlReqResp.StatusCode = statusConvert.status;
                            ednsdlReqResp.Remark = statusConvert.error;
                            ednsdlReqResp.Status = "Failure";
                            ednsdlReqResp.BrokerOrdrNo = strRequestReference;
                        }
                        #endregion
                        if (ednsdlReqResp.Status.ToUpper() == "Success".ToUpper())
                        {
                            ErrorLog.WriteLog("EDISNSDLGatewayResponse.aspx.cs", "EDIS DB Insertion: ", "RefNum:" + ednsdlReqResp.RefNum + " - dpid:" + ednsdlReqResp.dpId + " - clientId:" + ednsdlReqResp.clientId + " - isin:" + ednsdlReqResp.isin + " - BrokerOrdrNo:" + ednsdlReqResp.BrokerOrdrNo + " - channel:" + ednsdlReqResp.BlkQty + " - TransRefNum:" + ednsdlReqResp.TransRefNum + " - transdata:" + jsonData + " - Status:" + ednsdlReqResp.Status + " - strEDISRefNo:" + strEDISRefNo + " - strxmldata:" + strxmldata);
                            // Table 0 of the result is read below as one row per security, with
                            // Status, StatusCode and ConfirmStatus columns. Row 0 of table 1
                            // supplies UserId, GroupId and ReqId.
                            dsRespData = oDbWebAdmin.ExecuteDataSet("stp_WAInsertAndUpdateEDISResp", "Add", ednsdlReqResp.RefNum, ednsdlReqResp.dpId, ednsdlReqResp.clientId, ednsdlReqResp.isin, ednsdlReqResp.BrokerOrdrNo, Convert.ToInt32(ednsdlReqResp.BlkQty), ednsdlReqResp.TransRefNum, jsonData, ednsdlReqResp.Status, "", "", "", strEDISRefNo, strxmldata, ednsdlReqResp.Depository);
                            // Quantities are updated only when both result tables exist and hold
                            // rows.
                            if (dsRespData != null && dsRespData.Tables.Count > 1 && dsRespData.Tables[0].Rows.Count > 0 && dsRespData.Tables[1].Rows.Count > 0)
                            {
                                DataView dvConfirmed = dsRespData.Tables[0].DefaultView;
                                // The authentication path keeps rows whose ConfirmStatus is
                                // exactly 'Success' and passes false. The revoke path filters on
                                // 'CDM-Success' and passes true.
                                dvConfirmed.RowFilter = "ConfirmStatus = 'Success'";
                                DataTable dtConfirmed = dvConfirmed.ToTable();
                                if (dtConfirmed.Rows.Count > 0)
                                    FT.GenericBL.GenericMethods.UpdateEDISApprovedQuantity(dtConfirmed, dsRespData.Tables[1], false);
                            }
                        }
                        else
                        {
                            // The failure call passes a quantity of 0 and fills the status-code
                            // and remark arguments, which the success call leaves empty.
                            dsRespData = oDbWebAdmin.ExecuteDataSet("stp_WAInsertAndUpdateEDISResp", "Add", ednsdlReqResp.RefNum, ednsdlReqResp.dpId, ednsdlReqResp.clientId, ednsdlReqResp.isin, ednsdlReqResp.BrokerOrdrNo, 0, ednsdlReqResp.TransRefNum, jsonData, ednsdlReqResp.Status, "", ednsdlReqResp.StatusCode, ednsdlReqResp.Remark, strEDISRefNo, strxmldata, ednsdlReqResp.Depository);
                        }
                        #endregion
                    }
                    #region "Revoke Response"
                    else if (!string.IsNullOrWhiteSpace(jsonData))
                    {
                        // The typed NSDLRevokeRespDtls supplies the scalar fields. The dynamic
                        // copy is kept for reading the secDtls array as raw JSON.
                        strJsonType = "Revoke";
                        dynamic statusConvert = JsonConvert.DeserializeObject(jsonData);
                        NSDLRevokeRespDtls revokeParsedData = JsonConvert.DeserializeObject<NSDLRevokeRespDtls>(jsonData);

                        #region "Revoke - Success"
                        // Here Status becomes "SUCCESS" or "FAILURE" in upper case, unlike
                        // "Success" or "Failure" in the authentication branch. Every comparison
                        // uses ToUpper, so both forms work, but the stored text differs in case.
                        status = revokeParsedData.resStatus == "00" ? "Success".ToUpper() : "Failure".ToUpper();
                        if (status.ToUpper() == "Success".ToUpper())
                        {
                            #region "success data"
                            ednsdlReqResp.RefNum = "0";
                            // The code reads orderDtls without a null check, so a callback without
                            // it throws here and the outermost catch handles it.
                            ednsdlReqResp.BrokerOrdrNo = revokeParsedData.orderDtls.brokerOrdrNo;
                            ednsdlReqResp.dpId = revokeParsedData.accDtls.dpId;
                            ednsdlReqResp.clientId = revokeParsedData.accDtls.clientId;
                            ednsdlReqResp.TransRefNum = revokeParsedData.transactionRefNo;
                            ednsdlReqResp.Status = status;
                            ednsdlReqResp.StatusCode = revokeParsedData.resStatus;
                            ednsdlReqResp.Remark = revokeParsedData.description;
                            #endregion
                            #region "transaction.orderDtls"
                            if (revokeParsedData.orderDtls.secDtls != null)
                            {
                                // The typed property serves only for the null check. The array
                                // itself is read from the dynamic object.
                                JArray arrOrderDtls = JArray.Parse(statusConvert.orderDtls.secDtls.ToString());
                                ErrorLog.WriteLog("EDISNSDLGatewayResponse.aspx.cs", "NSDL Revoke arrOrderDtls: ", arrOrderDtls.ToString());
                                strxmldata = FT.GenericBL.GenericMethods.CreateEDISNSDLRevokeRespDetailsXML(arrOrderDtls);
                                ErrorLog.WriteLog("EDISNSDLGatewayResponse.aspx.cs", "EDIS Revoke XML Data: ", strxmldata);
                            }
                            #endregion
                        }
                        #endregion
                        #region "Revoke - failure - else"
                        else
                        {
                            ednsdlReqResp.StatusCode = revokeParsedData.resStatus;
                            ednsdlReqResp.Remark = revokeParsedData.description;
                            ednsdlReqResp.Status = status;
                            ednsdlReqResp.BrokerOrdrNo = revokeParsedData.orderDtls.brokerOrdrNo;
                        }
                        #endregion
                        if (ednsdlReqResp.Status.ToUpper() == "Success".ToUpper())
                        {
                            ErrorLog.WriteLog("EDISNSDLGatewayResponse.aspx.cs", "EDIS DB Insertion: ", "RefNum:" + ednsdlReqResp.RefNum + " - dpid:" + ednsdlReqResp.dpId + " - clientId:" + ednsdlReqResp.clientId + " - isin:" + ednsdlReqResp.isin + " - BrokerOrdrNo:" + ednsdlReqResp.BrokerOrdrNo + " - channel:" + 0 + " - TransRefNum:" + ednsdlReqResp.TransRefNum + " - transdata:" + jsonData + " - Status:" + ednsdlReqResp.Status + " - strRemark:" + ednsdlReqResp.Remark + " - strxmldata:" + strxmldata);
                            // A successful revoke passes an empty isin and an empty reference in
                            // place of isin and strEDISRefNo.
                            dsRespData = oDbWebAdmin.ExecuteDataSet("stp_WAInsertAndUpdateEDISResp", "Add", ednsdlReqResp.RefNum, ednsdlReqResp.dpId, ednsdlReqResp.clientId, "", ednsdlReqResp.BrokerOrdrNo, 0, ednsdlReqResp.TransRefNum, jsonData, ednsdlReqResp.Status, "", ednsdlReqResp.StatusCode, ednsdlReqResp.Remark, "", strxmldata, ednsdlReqResp.Depository);
                            if (dsRespData != null && dsRespData.Tables.Count > 1 && dsRespData.Tables[0].Rows.Count > 0 && dsRespData.Tables[1].Rows.Count > 0)
                            {
                                DataView dvConfirmed = dsRespData.Tables[0].DefaultView;
                                dvConfirmed.RowFilter = "ConfirmStatus = 'CDM-Success'";
                                DataTable dtConfirmed = dvConfirmed.ToTable();
                                if (dtConfirmed.Rows.Count > 0)
                                    FT.GenericBL.GenericMethods.UpdateEDISApprovedQuantity(dtConfirmed, dsRespData.Tables[1], true);
                            }
                        }
                        else
                        {
                            // strEDISRefNo is always empty at this point, because only a
                            // successful authentication sets it.
                            dsRespData = oDbWebAdmin.ExecuteDataSet("stp_WAInsertAndUpdateEDISResp", "Add", ednsdlReqResp.RefNum, ednsdlReqResp.dpId, ednsdlReqResp.clientId, ednsdlReqResp.isin, ednsdlReqResp.BrokerOrdrNo, 0, ednsdlReqResp.TransRefNum, jsonData, ednsdlReqResp.Status, "", ednsdlReqResp.StatusCode, ednsdlReqResp.Remark, strEDISRefNo, strxmldata, ednsdlReqResp.Depository);
                        }
                    }
                    #endregion
                    #region "Response to CP"
                    // A failure in enrichment or in building the summary is logged with a fixed
                    // message and skips the post. The database writes above stay in place.
                    try
                    {
                        // Enrichment needs both the XML from secDtls and at least one returned
                        // row.
                        if (!string.IsNullOrWhiteSpace(strxmldata) && dsRespData != null && dsRespData.Tables.Count > 0 && dsRespData.Tables[0].Rows.Count > 0)
                        {
                            // ErrorDesc is added to the returned table, so the forwarded
                            // ScripDetails gain this extra column.
                            dsRespData.Tables[0].Columns.Add("ErrorDesc");
                            for (int iRow = 0; iRow < dsRespData.Tables[0].Rows.Count; iRow++)
                            {
                                if (Convert.ToString(dsRespData.Tables[0].Rows[iRow]["Status"]).ToUpper() == "Failure".ToUpper())
                                {
                                    // StatusCode is split on '-'. Take a code of "E1-E2". A row
                                    // whose ConfirmStatus contains "CDM" looks up the key "RE1".
                                    // Any other failed row looks up "E2". Codes without a match
                                    // leave ErrorDesc empty.
                                    string[] aryTemp = Convert.ToString(dsRespData.Tables[0].Rows[iRow]["StatusCode"]).Split('-');
                                    string strConfStat = Convert.ToString(dsRespData.Tables[0].Rows[iRow]["ConfirmStatus"]);

                                    if (strConfStat.Contains("CDM"))
                                    {
                                        // Split always returns at least one element, so index 0 is
                                        // safe to read without a length check.
                                        if (aryTemp[0] != "" && dicErrorCodes.ContainsKey("R" + aryTemp[0]))
                                            dsRespData.Tables[0].Rows[iRow]["ErrorDesc"] = dicErrorCodes["R" + aryTemp[0]];
                                    }
                                    else
                                    {
                                        // A code without '-' yields a single element, so the
                                        // length check prevents an index error.
                                        if (aryTemp.Length > 1 && aryTemp[1] != "" && dicErrorCodes.ContainsKey(aryTemp[1]))
                                            dsRespData.Tables[0].Rows[iRow]["ErrorDesc"] = dicErrorCodes[aryTemp[1]];
                                    }
                                }
                            }
                            // Json.NET serializes the DataTable as an array of row objects. That
                            // array is stored here as a string and parsed back when the summary is
                            // built.
                            ednsdlReqResp.ScripDetails = JsonConvert.SerializeObject(dsRespData.Tables[0]);
                        }

                        EDISAPIResposne objEDISAPIResp = new EDISAPIResposne();
                        // The pending request is removed once it is matched, so a repeated
                        // callback with the same reference finds no entry.
                        if (ednsdlReqResp.Depository == Constants.C_S_NSDL && strEDISRefNo != "" && strEDISRefNo != null && dicRequests.ContainsKey(strEDISRefNo))
                        {
                            objEDISAPIResp = dicRequests[strEDISRefNo];
                            dicRequests.Remove(strEDISRefNo);
                        }
                        if (objEDISAPIResp != null)
                        {
                            // Missing UserId, GroupId or ReqId values are taken from the first row
                            // of table 1, when that row exists.
                            if (ednsdlReqResp.UserId == null || ednsdlReqResp.GroupId == null || ednsdlReqResp.ReqId == null)
                            {
                                if (ednsdlReqResp.Depository == Constants.C_S_NSDL && dsRespData != null && dsRespData.Tables.Count > 1 && dsRespData.Tables[1].Rows.Count > 0)
                                {
                                    ednsdlReqResp.UserId = Convert.ToString(dsRespData.Tables[1].Rows[0]["UserId"]);
                                    ednsdlReqResp.GroupId = Convert.ToString(dsRespData.Tables[1].Rows[0]["GroupId"]);
                                    ednsdlReqResp.ReqId = Convert.ToString(dsRespData.Tables[1].Rows[0]["ReqId"]);
                                }
                            }
                        }

                        // strRespJson serves only as a non-empty gate for the post below. The
                        // posted body is built separately from objPostResponse.
                        if (!string.IsNullOrWhiteSpace(jsonData))
                            strRespJson = JsonConvert.SerializeObject(ednsdlReqResp);
                        try
                        {
                            // The post is skipped silently when the setting is missing or empty.
                            if (ConfigurationManager.AppSettings["EDIS_POST_RESPONSE_URL"] != null && ConfigurationManager.AppSettings["EDIS_POST_RESPONSE_URL"] != "" && strRespJson != "")
                            {
                                // The posted JSON keys take the member names shown here.
                                // ScripDetails is parsed back into JSON so it nests as an array
                                // rather than a quoted string. TransactionType is "Authenticate"
                                // or "Revoke", or empty if no branch ran.
                                var objPostResponse = new
                                {
                                    ednsdlReqResp.Depository,
                                    ednsdlReqResp.dpId,
                                    ednsdlReqResp.clientId,
                                    ednsdlReqResp.isin,
                                    ednsdlReqResp.OriginalQty,
                                    ednsdlReqResp.BlkQty,
                                    ednsdlReqResp.Channel,
                                    ednsdlReqResp.Status,
                                    ednsdlReqResp.Remark,
                                    ednsdlReqResp.RefNum,
                                    ednsdlReqResp.TransRefNum,
                                    ednsdlReqResp.StatusCode,
                                    ScripDetails = ednsdlReqResp.ScripDetails != null ? JsonConvert.DeserializeObject(ednsdlReqResp.ScripDetails) : null,
                                    ednsdlReqResp.BrokerOrdrNo,
                                    ednsdlReqResp.ReqId,
                                    ednsdlReqResp.UserId,
                                    ednsdlReqResp.GroupId,
                                    TransactionType = strJsonType
                                };
                                if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["EDIS_POST_RESPONSE_URL"]))
                                {
                                    strPostUrl = ConfigurationManager.AppSettings["EDIS_POST_RESPONSE_URL"];
                                    ErrorLog.WriteLog("EDISNSDLGatewayResponse.aspx.cs", "EDIS_POST_RESPONSE_URL: ", strPostUrl);
                                    HttpWebRequest webRequest = null;
                                    webRequest = (HttpWebRequest)WebRequest.Create(strPostUrl);
                                    webRequest.Method = "POST";
                                    webRequest.ContentType = "application/x-www-form-urlencoded";
                                    webRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; SV1; CK={CVxk71YSfgiE6+6P6ftT7lWzblrdvMbRqavYf/6OcMIH8wfE6iK7TNkcwFAsxeChX7qRAlQhvPWso3KI6Jthvnvls9scl+OnAEhsgv+tuvs=}; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
                                    // The receiver gets a single form field named Response,
                                    // holding the URL-encoded JSON summary.
                                    string strPostData = "Response=" + HttpUtility.UrlEncode(JsonConvert.SerializeObject(objPostResponse));
                                    ErrorLog.WriteLog("EDISNSDLGatewayResponse.aspx.cs", "EDIS RESPONSE TO URL: ", strPostData);
                                    byte[] postBytes = Encoding.UTF8.GetBytes(strPostData);
                                    // ContentLength is the UTF-8 byte count, not the string
                                    // length, because the two differ when non-ASCII characters are
                                    // present.
                                    webRequest.ContentLength = postBytes.Length;
                                    webRequest.AllowAutoRedirect = true;
                                    Stream requestStream = webRequest.GetRequestStream();
                                    requestStream.Write(postBytes, 0, postBytes.Length);
                                    requestStream.Close();
                                    // This waits for the reply and then releases the connection,
                                    // ignoring the reply body. An HTTP error status raises
                                    // WebException, which the catch below logs.
                                    webRequest.GetResponse().Close();
                                }
                            }
                        }
                        catch (Exception exceptionResp)
                        {
                            // A failed post is only logged and is not retried. The stored response
                            // is unaffected.
                            ErrorLog.WriteLog("EDISNSDLGatewayResponse.aspx.cs", "EDIS Response Exceeption: ", exceptionResp.ToString());
                            ErrorLog.WriteLog("EDISNSDLGatewayResponse.aspx.cs", "EDIS Response Exceeption: ", "Kindly check EDIS_POST_RESPONSE_URL in web.config file. " + exceptionResp.Message);
                        }
                    }
                    catch (Exception)
                    {
                        // The exception itself is discarded, so only this fixed message shows up
                        // in the log.
                        ErrorLog.WriteLog("EDISNSDLGatewayResponse.aspx.cs", "EDIS Response Exceeption: ", "Response Structure is not proper.");
                    }
                    #endregion
                    #endregion
                }
            }
            catch (Exception exc)
            {
                // Only the exception message is logged, without its stack trace.
                ErrorLog.WriteLog("EDISNSDLGatewayResponse.aspx", "EDIS NSDL Response Exception: ", exc.Message);
            }
        }
    }
}
