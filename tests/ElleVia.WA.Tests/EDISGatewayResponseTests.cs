// Posts NSDL's responses to the page running under start.sh, then reads the database, the CP receiver's file and the log.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Web;
using MySqlConnector;
using Xunit;

namespace ElleVia.WA.Tests
{
    /// <summary>
    /// Each test builds its own request rows from a fresh reference. Tests therefore share the
    /// database, the CP file and the log without clearing them.
    /// </summary>
    public class EDISGatewayResponseTests
    {
        const string PageUrl = "http://127.0.0.1:8090/app/edis/edisnsdlgatewayresponse.aspx";
        const string ConnectionString = "Server=127.0.0.1;Database=webadmin;User ID=webadmin;Password=webadmin";
        // INE002A01018 authorised / revoked; INE009A01021 failed with E01 (a revoke looks up "R" + "01")
        const string SecDtls = "[{\"isin\":\"INE002A01018\",\"quantity\":\"10\",\"status\":\"00\",\"errorCode\":\"\"},"
            + "{\"isin\":\"INE009A01021\",\"quantity\":\"5\",\"status\":\"01\",\"errorCode\":\"E01\"}]";
        /// <summary>
        /// Going up five levels from bin/&lt;configuration&gt;/&lt;framework&gt;/ under the test
        /// project reaches the repository root, which holds run/ and src/.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        static readonly string CpFile = Path.Combine(Root, "run/cp.txt");
        static readonly HttpClient Client = new HttpClient();
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own 16-character
        /// reference, "EDIS" plus 12 hex digits, and its own user.
        /// </summary>
        readonly string Ref = "EDIS" + Guid.NewGuid().ToString("N").Substring(0, 12);
        string User => "U" + Ref;

        /// <summary>
        /// Authorisation responses identify the request by the requestReference header. Revoke
        /// tests pass null and carry the reference in orderDtls.brokerOrdrNo instead.
        /// </summary>
        static void Post(string body, string requestReference)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, PageUrl) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            if (requestReference != null)
                request.Headers.Add("requestReference", requestReference);
            // The page must answer 200 even for bodies it cannot parse, so failures show up only
            // in the database, the CP file or the log.
            Assert.Equal(HttpStatusCode.OK, Client.Send(request).StatusCode);
        }

        static object Sql(string sql)
        {
            using MySqlConnection conn = new MySqlConnection(ConnectionString);
            conn.Open();
            // ExecuteScalar gives null when no row matches, which is how Approved reports an ISIN
            // with no approved quantity, and it returns COUNT(*) as a long, hence 2L and 0L.
            return new MySqlCommand(sql, conn).ExecuteScalar();
        }

        /// <summary>
        /// The columns are positional: the EDIS reference, ReqId "R" plus that reference, the user
        /// and group "HO". AssertCp expects these values back from the CP.
        /// </summary>
        void InsertRequest(string edisRefNo) => Sql($"INSERT INTO EDISRequest VALUES ('{edisRefNo}', 'R{edisRefNo}', '{User}', 'HO')");

        object Approved(string isin) => Sql($"SELECT ApprovedQty FROM EDISApprovedQty WHERE UserId = '{User}' AND ISIN = '{isin}'");

        object Stored(string column, string brokerOrdrNo) => Sql($"SELECT {column} FROM EDISResponse WHERE BrokerOrdrNo = '{brokerOrdrNo}'");

        // the CP reads the body as a form, its JSON in the field Response
        static JsonElement Cp(string brokerOrdrNo) => File.ReadLines(CpFile).Select(l => HttpUtility.ParseQueryString(l)["Response"])
            .Where(r => r.Contains($"\"BrokerOrdrNo\":\"{brokerOrdrNo}\"")).Select(r => JsonDocument.Parse(r).RootElement).Single();

        /// <summary>
        /// ReqId is checked against "R" + Ref, so this only fits tests whose request was inserted
        /// with Ref itself.
        /// </summary>
        void AssertCp(JsonElement cp, string status, string transactionType)
        {
            Assert.Equal(status, cp.GetProperty("Status").GetString());
            Assert.Equal(transactionType, cp.GetProperty("TransactionType").GetString());
            Assert.Equal(User, cp.GetProperty("UserId").GetString());
            Assert.Equal("HO", cp.GetProperty("GroupId").GetString());
            Assert.Equal("R" + Ref, cp.GetProperty("ReqId").GetString());
        }

        [Fact]
        public void Authorisation_StoresBothIsins_ApprovesTheAuthorisedOne_TellsCpWithErrorDesc()
        {
            InsertRequest(Ref);
            Post("{\"status\":\"00\",\"transactionRefNo\":\"T1\",\"description\":\"ok\",\"dmatBlkDtls\":{\"dpId\":\"IN300001\",\"clientId\":\"10000001\"},"
                + "\"orderDtls\":{\"secDtls\":" + SecDtls + "}}", Ref);
            Assert.Equal("Success", Stored("Status", Ref));
            // Both ISINs are stored as scrip rows whatever their own status.
            Assert.Equal(2L, Sql($"SELECT COUNT(*) FROM EDISRespScrip WHERE BrokerOrdrNo = '{Ref}'"));
            // Only the row with status "00" adds its quantity, 10. The "01" row leaves no
            // EDISApprovedQty row at all.
            Assert.Equal(10, Approved("INE002A01018"));
            Assert.Null(Approved("INE009A01021"));
            JsonElement cp = Cp(Ref);
            AssertCp(cp, "Success", "Authenticate");
            JsonElement scrips = cp.GetProperty("ScripDetails");
            Assert.Equal(2, scrips.GetArrayLength());
            // The second scrip's errorCode E01 is turned into a description from the error table
            // cached at application start.
            Assert.Equal("Insufficient free balance for the ISIN", scrips[1].GetProperty("ErrorDesc").GetString());
        }

        [Fact]
        public void AuthorisationFailure_ThreeInARow_StoredAsFailure_EachReachesCp_NoApproval()
        {
            // Each round uses Ref + i as its reference, so ReqId becomes "R" + Ref + i and
            // AssertCp cannot be used. All three rounds share one User.
            for (int i = 1; i <= 3; i++)
            {
                InsertRequest(Ref + i);
                // The CP body is form-encoded, so '&', '+' and '%' in the error text must survive
                // encoding and reach the Remark unchanged.
                Post("{\"status\":\"05\",\"error\":\"Declined: A&B Ltd, 10+5 shares, 100% blocked\"}", Ref + i);
                Assert.Equal("Failure", Stored("Status", Ref + i));
                Assert.Equal("05", Stored("StatusCode", Ref + i));
                JsonElement cp = Cp(Ref + i);
                Assert.Equal("Failure", cp.GetProperty("Status").GetString());
                Assert.Equal("Declined: A&B Ltd, 10+5 shares, 100% blocked", cp.GetProperty("Remark").GetString());
            }
            Assert.Equal(0L, Sql($"SELECT COUNT(*) FROM EDISApprovedQty WHERE UserId = '{User}'"));
        }

        [Fact]
        public void EmptyOrNonJsonBody_StoresAndPostsNothing_LogsTheError()
        {
            // Lines are counted beforehand because the file keeps entries from earlier tests;
            // equality afterwards proves nothing was appended.
            int cpLines = File.ReadLines(CpFile).Count();
            Post("", Ref);
            Post("<" + Ref, Ref);
            // The same bad body without the header covers the path that would otherwise look for
            // brokerOrdrNo in the JSON.
            Post("<" + Ref, null);
            Assert.Equal(0L, Sql($"SELECT COUNT(*) FROM EDISResponse WHERE RespJson LIKE '%{Ref}%' OR BrokerOrdrNo = '{Ref}'"));
            Assert.Equal(cpLines, File.ReadLines(CpFile).Count());
            string log = File.ReadAllText(Path.Combine(Root, "src/ElleVia.WA/App_Data/ErrorLog.txt"));
            // The search starts at the first logged copy of this test's body, so an error logged
            // by an earlier run cannot satisfy it.
            Assert.Contains("EDIS NSDL Response Exception: Unexpected character", log.Substring(log.IndexOf("<" + Ref)));
        }

        [Fact]
        public void Revoke_StoresBothIsins_LowersTheRevokedOne_TellsCpWithErrorDesc()
        {
            InsertRequest(Ref);
            // Both ISINs start at 20, so a revoke's effect shows as a drop from 20.
            Sql($"INSERT INTO EDISApprovedQty VALUES ('{User}', 'INE002A01018', 20), ('{User}', 'INE009A01021', 20)");
            Post("{\"resStatus\":\"00\",\"transactionRefNo\":\"T2\",\"description\":\"ok\",\"accDtls\":{\"dpId\":\"IN300001\",\"clientId\":\"10000001\"},"
                + "\"orderDtls\":{\"brokerOrdrNo\":\"" + Ref + "\",\"secDtls\":" + SecDtls + "}}", null);
            // Revoke statuses are stored in upper case ("SUCCESS"), while authorisations store
            // "Success".
            Assert.Equal("SUCCESS", Stored("Status", Ref));
            Assert.Equal(2L, Sql($"SELECT COUNT(*) FROM EDISRespScrip WHERE BrokerOrdrNo = '{Ref}'"));
            // The revoked row with status "00" subtracts its quantity: 20 - 10 = 10. The "01" row
            // stays at 20.
            Assert.Equal(10, Approved("INE002A01018"));
            Assert.Equal(20, Approved("INE009A01021"));
            JsonElement cp = Cp(Ref);
            AssertCp(cp, "SUCCESS", "Revoke");
            Assert.Equal("Revoke failed: no authorised quantity for the ISIN", cp.GetProperty("ScripDetails")[1].GetProperty("ErrorDesc").GetString());
        }

        [Fact]
        public void RevokeFailure_StoredAsFailure_TellsCp_NoQuantityChange()
        {
            InsertRequest(Ref);
            Sql($"INSERT INTO EDISApprovedQty VALUES ('{User}', 'INE002A01018', 20)");
            // The body has neither secDtls nor accDtls; it still has to be stored and forwarded
            // with its status code and description.
            Post("{\"resStatus\":\"09\",\"description\":\"Revoke declined\",\"orderDtls\":{\"brokerOrdrNo\":\"" + Ref + "\"}}", null);
            Assert.Equal("FAILURE", Stored("Status", Ref));
            Assert.Equal("09", Stored("StatusCode", Ref));
            Assert.Equal("Revoke declined", Stored("Remark", Ref));
            JsonElement cp = Cp(Ref);
            AssertCp(cp, "FAILURE", "Revoke");
            Assert.Equal("Revoke declined", cp.GetProperty("Remark").GetString());
            // A failed revoke must leave the approved quantity at its seeded 20.
            Assert.Equal(20, Approved("INE002A01018"));
        }
    }
}
