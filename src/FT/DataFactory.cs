/*
 * Holds plain data shapes for eDIS traffic. EDISReqResp keeps every field as a string, both as
 * stored and as posted on to the CP. NSDLRevokeRespDtls mirrors the revoke response JSON, with its
 * account and order details nested. It leaves the order's secDtls rows as a raw JArray, so
 * GenericMethods can turn each row's properties into XML elements whatever keys NSDL sends.
 */
using Newtonsoft.Json.Linq;

namespace FT.DataFactory
{
    /// <summary>An eDIS response as stored and as posted to the CP.</summary>
    public class EDISReqResp
    {
        public string Depository { get; set; }
        public string dpId { get; set; }
        public string clientId { get; set; }
        public string isin { get; set; }
        /// <summary>
        /// Quantities stay strings, so nothing here checks that they are numeric; GenericMethods
        /// converts scrip quantities with Convert.ToInt32 only when approving.
        /// </summary>
        public string OriginalQty { get; set; }
        public string BlkQty { get; set; }
        public string Channel { get; set; }
        public string Status { get; set; }
        public string Remark { get; set; }
        public string RefNum { get; set; }
        public string TransRefNum { get; set; }
        public string StatusCode { get; set; }
        public string ScripDetails { get; set; }
        public string BrokerOrdrNo { get; set; }
        public string ReqId { get; set; }
        public string UserId { get; set; }
        public string GroupId { get; set; }
    }

    /// <summary>A pending eDIS request, kept in Cache["EDISAPIResp"] by its EDIS reference.</summary>
    public class EDISAPIResposne
    {
    }

    /// <summary>NSDL's revoke response.</summary>
    public class NSDLRevokeRespDtls
    {
        public string resStatus { get; set; }
        public string transactionRefNo { get; set; }
        public string description { get; set; }
        /// <summary>
        /// A failed revoke body such as {"resStatus":"09","description":...,"orderDtls":{...}} has
        /// no accDtls, so this can be null.
        /// </summary>
        public NSDLAccDtls accDtls { get; set; }
        public NSDLRevokeOrderDtls orderDtls { get; set; }
    }

    public class NSDLAccDtls
    {
        public string dpId { get; set; }
        public string clientId { get; set; }
    }

    public class NSDLRevokeOrderDtls
    {
        public string brokerOrdrNo { get; set; }
        /// <summary>
        /// Each row object is copied property by property into &lt;row&gt; children, so extra or
        /// missing keys pass through to the XML unchanged.
        /// </summary>
        public JArray secDtls { get; set; }
    }
}
