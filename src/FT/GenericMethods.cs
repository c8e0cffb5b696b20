using System;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using FT.Utility;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Newtonsoft.Json.Linq;

namespace FT.GenericBL
{
    public static class GenericMethods
    {
        /// <summary>XML of an authorisation response's secDtls rows, for stp_WAInsertAndUpdateEDISResp.</summary>
        public static string CreateEDISNSDLRespDetailsXML(JArray arrSecDtls)
        {
            return CreateSecDtlsXML(arrSecDtls);
        }

        /// <summary>XML of a revoke response's secDtls rows, for stp_WAInsertAndUpdateEDISResp.</summary>
        public static string CreateEDISNSDLRevokeRespDetailsXML(JArray arrSecDtls)
        {
            return CreateSecDtlsXML(arrSecDtls);
        }

        // <secDtls><row><isin>..</isin><quantity>..</quantity>..</row>..</secDtls>
        private static string CreateSecDtlsXML(JArray arrSecDtls)
        {
            // Only object items become rows; Children<JObject>() skips any other item. Each
            // property becomes an element of the same name, so a name that is not a valid XML name
            // throws. An empty array gives <secDtls />.
            return new XElement("secDtls", arrSecDtls.Children<JObject>().Select(row =>
                new XElement("row", row.Properties().Select(prop => new XElement(prop.Name, prop.Value.ToString()))))).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>Adds (on revoke subtracts) each scrip's Quantity to the approved quantity of the request's user and that ISIN.</summary>
        public static void UpdateEDISApprovedQuantity(DataTable dtScrips, DataTable dtRequest, bool isRevoke)
        {
            Database oDbWebAdmin = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING);
            // Only the first request row is read; an empty table throws here.
            string strUserId = Convert.ToString(dtRequest.Rows[0]["UserId"]);
            foreach (DataRow drScrip in dtScrips.Rows)
            {
                // A DBNull or non-numeric Quantity throws, and the scrips before it stay updated
                // because each call runs on its own.
                int iQty = Convert.ToInt32(drScrip["Quantity"]);
                // On revoke the quantity is negated, e.g. an approved 20 less a revoked 10 leaves
                // 10.
                oDbWebAdmin.ExecuteDataSet("stp_WAUpdateEDISApprovedQty", strUserId, drScrip["ISIN"], isRevoke ? -iQty : iQty);
            }
        }
    }
}
