using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Com.JalreNix.Base.ModelData;
using Xunit;

namespace Com.JalreNix.Tests
{
    /// <summary>WelvoRa starts, serves the OData web API with Basic authentication and CORS, and stops on SIGTERM.</summary>
    public class WebApiHostTests
    {
        const string Alice = "alice:Alice#Pass1", Bob = "bob:Bob#Pass1";

        [Fact]
        public void ServesMetadataAndEntitySetsOnlyToAuthorisedUsersThenStops()
        {
            using var h = new WelvoRaHost();
            var (code, body) = h.Send(HttpMethod.Get, "$metadata", null);
            Assert.Equal(HttpStatusCode.Unauthorized, code);
            Assert.Equal(HttpStatusCode.Unauthorized, h.Send(HttpMethod.Get, "$metadata", "alice:wrong").Code);
            (code, body) = h.Send(HttpMethod.Get, "$metadata", Alice);
            Assert.Equal(HttpStatusCode.OK, code);
            Assert.Contains("<EntityType Name=\"ActionContextItem\"", body);

            Assert.Equal(HttpStatusCode.Unauthorized, h.Send(HttpMethod.Get, "TargetItem", null).Code);
            (code, body) = h.Send(HttpMethod.Get, "TargetItem", Alice);
            Assert.Equal(HttpStatusCode.OK, code);
            Assert.Contains("Azure AD Home Tenant", body);
            Assert.Contains("\"DisplayName\":\"Administrators\"", h.Send(HttpMethod.Get, "RoleAssignment", Alice).Body);
            Assert.Equal("NotLicensed", (string)WelvoRaHost.First(h.Send(HttpMethod.Get, "LicInfo", Alice).Body)["LicenseType"]);
            // Unlicensed: other roles than Admin are refused by the licence filter.
            (code, body) = h.Send(HttpMethod.Get, "TargetItem", Bob);
            Assert.Equal(HttpStatusCode.Forbidden, code);
            Assert.Contains("Not licensed.", body);

            using (var pre = h.Preflight("TargetItem", WelvoRaHost.Origin))
            {
                Assert.Equal(HttpStatusCode.OK, pre.StatusCode);
                Assert.Equal(WelvoRaHost.Origin, pre.Headers.GetValues("Access-Control-Allow-Origin").Single());
                Assert.Equal("true", pre.Headers.GetValues("Access-Control-Allow-Credentials").Single());
            }
            // pages without an origin (sandboxed frames, local files) are answered, but not with credentials
            using (var pre = h.Preflight("TargetItem", "null"))
            {
                Assert.Equal("null", pre.Headers.GetValues("Access-Control-Allow-Origin").Single());
                Assert.False(pre.Headers.Contains("Access-Control-Allow-Credentials"));
            }
            using (var pre = h.Preflight("TargetItem", "https://evil.example.org"))
            {
                Assert.Equal(HttpStatusCode.BadRequest, pre.StatusCode);
                Assert.False(pre.Headers.Contains("Access-Control-Allow-Origin"));
            }

            Assert.Equal(0, h.Stop());
            Assert.Contains("JalreNix shutdown finished", h.Log);
        }
    }

    /// <summary>
    /// Every controller group's job through HTTP (OData JSON, Basic credentials) against one started WelvoRa,
    /// with a good request and a harmless mistake each; unlicensed, jobs are refused as the code answers them.
    /// </summary>
    public class WebApiJobTests : IClassFixture<WelvoRaHost>
    {
        const string Alice = "alice:Alice#Pass1", Bob = "bob:Bob#Pass1";
        readonly WelvoRaHost _h;
        public WebApiJobTests(WelvoRaHost host) { _h = host; }

        (HttpStatusCode Code, string Body) Post(string path, object body, string user = Alice) => _h.Send(HttpMethod.Post, path, user, body);
        static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        static long Id(string body) => (long)WelvoRaHost.First(body)["ID"];

        JsonNode Ok((HttpStatusCode Code, string Body) r)
        {
            Assert.True(r.Code == HttpStatusCode.OK, r.Code + " " + r.Body);
            return WelvoRaHost.First(r.Body);
        }

        static void Refused((HttpStatusCode Code, string Body) r, HttpStatusCode code, string message)
        {
            Assert.True(r.Code == code, r.Code + " " + r.Body);
            Assert.Contains(message, r.Body);
        }

        [Fact]
        public void PSScript_CreateCheckOutCheckInHistoryReload()
        {
            var s = Ok(Post("PSScript/CreateScript", new { Name = "Edit-Me.ps1", OwnerID = 0, RT_Tags = "_DEV_", ContentBase64 = B64("'v1'\n") }));
            long id = (long)s["ID"];
            Assert.Equal(WellKnownIDs.ID_TAG_DEV.ToString(), (string)s["IDLIST_Tags"]);
            var file = Path.Combine(_h.ScriptMgr, "_UPLOAD_", "Edit-Me.ps1");
            Assert.Equal("'v1'\n", File.ReadAllText(file));
            Refused(Post("PSScript/CreateScript", new { Name = "", OwnerID = 0 }), HttpStatusCode.BadRequest, "Invalid filename - empty.");

            Assert.Equal(B64("'v1'\n"), (string)Ok(Post($"PSScript({id})/GetScriptContent", new { Lock = true }))["Data"]);
            Refused(Post($"PSScript({id})/GetScriptContent", new { Lock = true }), HttpStatusCode.Forbidden, "Script already checked out, by 'alice'.");
            Refused(Post($"PSScript({id})/SetScriptContent", new { ContentBase64 = "@@", Unlock = true, CIComment = "" }), HttpStatusCode.BadRequest, "Invalid ContentBase64.");
            Ok(Post($"PSScript({id})/SetScriptContent", new { ContentBase64 = B64("'v2'\n"), Unlock = true, CIComment = "second version" }));
            Assert.Equal("'v2'\n", File.ReadAllText(file));
            Refused(Post($"PSScript({id})/SetScriptContent", new { ContentBase64 = B64("'v3'\n"), Unlock = true, CIComment = "" }), HttpStatusCode.BadRequest, "Script not checked out.");
            var history = (string)Ok(Post($"PSScript({id})/GetScriptHistory", new { }))["Data"];
            Assert.Contains("[alice]", history);
            Assert.Contains("second version", history);

            var p = Ok(Post("PSScript/CreateScript", new { Name = "Plain.ps1", OwnerID = 0, RT_Tags = "Tools", ContentBase64 = B64("1") }));
            long plain = (long)p["ID"];
            string tools = (string)p["IDLIST_Tags"];
            Refused(Post($"PSScript({plain})/GetScriptContent", new { Lock = true }), HttpStatusCode.Forbidden, "Script not editable (not tagged _DEV_).");
            // tagged _DEV_ (tag -1) in the library, it can be checked out; the unknown tag 98765 is not stored
            Assert.Equal(HttpStatusCode.NoContent, _h.Send(HttpMethod.Patch, $"ScriptRef({plain})", Alice, new { IDLIST_Tags = $"{WellKnownIDs.ID_TAG_DEV},{tools},98765" }).Code);
            Assert.Equal($"{WellKnownIDs.ID_TAG_DEV},{tools}", (string)WelvoRaHost.First(_h.Send(HttpMethod.Get, $"ScriptRef({plain})", Alice).Body)["IDLIST_Tags"]);
            var tagNames = JsonNode.Parse(Post("TagItem/GetScriptTagItems", new { }).Body)["value"].AsArray().Select(t => (string)t["DisplayName"]);
            Assert.Contains("_DEV_", tagNames);
            Assert.Contains("Tools", tagNames);
            Assert.Equal(B64("1"), (string)Ok(Post($"PSScript({plain})/GetScriptContent", new { Lock = true }))["Data"]);

            Assert.Equal(HttpStatusCode.OK, Post("ScriptRef/ReloadScriptLibrary", new { }).Code);
            Assert.Equal(HttpStatusCode.Unauthorized, Post("ScriptRef/ReloadScriptLibrary", new { }, Bob).Code);
        }

        [Fact]
        public void ActionContextItem_CreateChangeListAndStartRefused_Api2Webhook()
        {
            long script = Id(Post("PSScript/CreateScript", new { Name = "Say-Hello.ps1", OwnerID = 0, RT_Tags = "", ContentBase64 = B64("param([string]$Name = 'World')\n\"Hello, $Name\"\n") }).Body);
            Assert.Equal(HttpStatusCode.OK, Post("ScriptRef/ReloadScriptLibrary", new { }).Code); // the library scan reads the script's parameters
            var a = Ok(Post("ActionContextItem/CreateAction", new { Title = "Say hello", OwnerID = 0, Comment = "", ScriptID = script, IDLIST_Tags = "" }));
            long id = (long)a["ID"], param = long.Parse((string)a["RT_IDLIST_ParamIDs"]);
            Assert.Equal("Say hello", (string)a["DisplayName"]);
            Refused(Post("ActionContextItem/CreateAction", new { Title = "X", OwnerID = 0, Comment = "", ScriptID = 99999, IDLIST_Tags = "" }), HttpStatusCode.NotFound, "No such script (ScriptRef(99999))");

            Ok(Post($"ActionContextItem({id})/ChangeAction", new { ScriptParameters = new[] { param }, Values = new[] { "Tester" }, Hides = new[] { false } }));
            Assert.Equal("Tester", (string)Ok(Post($"ActionContextItem({id})/GetAllActionValues", new { }))["StringVal"]);
            Refused(Post($"ActionContextItem({id})/ChangeAction", new { ScriptParameters = new[] { 777L }, Values = new[] { "x" }, Hides = new bool[0] }), HttpStatusCode.NotFound, "No such script parameter (ID = 777)");

            Assert.Equal(id, Id(Post("ActionContextItem/GetMyActions", new { IDLIST_ActionIDs = id.ToString() }).Body));
            Refused(Post("ActionContextItem/GetMyActions", new { IDLIST_ActionIDs = id.ToString() }, Bob), HttpStatusCode.Forbidden, "Not licensed.");
            var start = new { IDLIST_Targets = "", CredID = 0, PreferMyUserCredential = false, PSAuth = "Default", Verbose = false, ReportWidthLarge = false, ReportSizeLarge = false,
                TimeoutSecs = 60, ScriptParameters = new long[0], Values = new string[0], Options = new string[0], RunFlags = new int[0] };
            Refused(Post($"ActionContextItem({id})/StartAction", start), HttpStatusCode.Forbidden, "Not licensed.");
            Refused(Post("ActionContextItem(99999)/StartAction", start), HttpStatusCode.NotFound, "No such entity: ActionContextItem:99999");
            Assert.Empty(JsonNode.Parse(Post("JobControl/GetMyReports", new { ActionID = id }).Body)["value"].AsArray());

            // api2: the web service connector's webhook (plain text body) and start by name
            Refused(Post($"api2/PostWebhook/{id}", "{\"event\":\"push\"}"), HttpStatusCode.Forbidden, "Web Service Connector Not licensed.");
            Refused(Post("api2/PostWebhook/99999", "x"), HttpStatusCode.NotFound, "No such entity: ActionContextItem:99999");
            Refused(Post("api2/StartAction", new { ActionName = "Say hello", sr_Name = "api" }), HttpStatusCode.Forbidden, "Web Service Connector Not licensed.");
        }

        [Fact]
        public void TargetItem_CreateAndTestRefused_JobControlReport()
        {
            var t = Ok(Post("TargetItem/CreateTarget", new { DisplayName = "srv-t", OwnerID = 0, ComputerName = "127.0.0.1", Comment = "", TagNames = new[] { "lab" } }));
            long id = (long)t["ID"];
            Assert.Equal("lab", (string)t["RT_LIST_TagNames"]);
            Refused(Post("TargetItem/CreateTarget", new { DisplayName = "", OwnerID = 0, ComputerName = "", Comment = "", TagNames = new string[0] }), HttpStatusCode.BadRequest, "Error: DisplayName missing");
            Assert.Contains("\"DisplayName\":\"lab\"", Post("TagItem/GetTargetTagItems", new { }).Body);

            // Owners edit targets: a new connection kind without a port takes the kind's default port; a container's members come from an ID list.
            object Typed(string type, string name, object value) => new Dictionary<string, object> { ["@odata.type"] = "#Com.JalreNix.Base.ModelData." + type, [name] = value };
            Assert.Equal(HttpStatusCode.NoContent, _h.Send(HttpMethod.Patch, $"TargetItem({id})", Alice, Typed("Target", "TargetKind", "SSH")).Code);
            Assert.Equal(22, (int)JsonNode.Parse(_h.Send(HttpMethod.Get, $"TargetItem({id})", Alice).Body)["Port"]);
            long box = Id(Post("TargetItem/CreateTargetContainer", new { DisplayName = "box", OwnerID = 0, Comment = "", TagNames = new string[0] }).Body);
            Assert.Equal(HttpStatusCode.NoContent, _h.Send(HttpMethod.Patch, $"TargetItem({box})", Alice, Typed("TargetContainer", "RT_IDLIST_Targets", $"{WellKnownIDs.ID_TARGETITEM_LOCALEXECUTION},{id}")).Code);
            Assert.Equal($"{WellKnownIDs.ID_TARGETITEM_LOCALEXECUTION},{id}", (string)JsonNode.Parse(_h.Send(HttpMethod.Get, $"TargetItem({box})", Alice).Body)["RT_IDLIST_Targets"]);

            // TestTarget runs a job; unlicensed, the job ends with the refusal and its report stays in the report database.
            Refused(Post($"TargetItem({id})/TestTarget", new { UsePSCore = true }), HttpStatusCode.InternalServerError, "Not licensed.");
            Refused(Post("TargetItem(99999)/TestTarget", new { UsePSCore = true }), HttpStatusCode.NotFound, "No such entity: TargetItem:99999");
            var job = JsonNode.Parse(Post("JobControl/GetMyReports", new { ActionID = 0 }).Body)["value"].AsArray().Single(j => (string)j["DisplayName"] == "Testing target: [127.0.0.1] srv-t");
            Assert.Equal("Not licensed.", (string)job["OutErrorString"]);
            var (code, body) = _h.Send(HttpMethod.Get, $"JobControl({(long)job["ID"]})", Alice);
            Assert.Equal(HttpStatusCode.OK, code);
            Assert.True((bool)JsonNode.Parse(body)["IsError"]);
            Assert.Equal(HttpStatusCode.NotFound, _h.Send(HttpMethod.Get, "JobControl(99999)", Alice).Code);
        }

        [Fact]
        public void UserCredentials_CreateInCredentialStoreAndDelete()
        {
            var c = Ok(Post("UserCredentials/CreateUserCredentials", new { DisplayName = "svc", OwnerID = 0, Username = "svcuser", Domain = "", CredManKey = "", RT_Password = "S3cret!", RT_Tags = "" }));
            string key = (string)c["CredManKey"];
            Assert.Equal("CredMan", (string)c["StoreMode"]);
            Assert.Equal("", (string)c["RT_Password"]);
            string Store() => string.Concat(Directory.GetFiles(Path.Combine(_h.Home, "credman"), "*.json").Select(File.ReadAllText));
            Assert.Contains(key, Store());
            Refused(Post("UserCredentials/CreateUserCredentials", new { DisplayName = "", OwnerID = 0, Username = "", Domain = "", CredManKey = "", RT_Password = "", RT_Tags = "" }), HttpStatusCode.BadRequest, "Error: DisplayName missing");

            Assert.Equal(HttpStatusCode.NoContent, _h.Send(HttpMethod.Delete, $"UserCredentials({(long)c["ID"]})", Alice).Code);
            Assert.DoesNotContain(key, Store());
            Refused(_h.Send(HttpMethod.Delete, $"UserCredentials({(long)c["ID"]})", Alice), HttpStatusCode.NotFound, "No such entity: UserCredentials:");
        }

        [Fact]
        public void Selections_CreateListPatchAndRun()
        {
            long id = Id(Post("ISelection/CreateSelection", new { Type = "SelectionList", DisplayName = "Colors", OwnerID = 0, Comment = "", TagNames = "" }).Body);
            Refused(Post("ISelection/CreateSelection", new { Type = "NoSuchType", DisplayName = "X", OwnerID = 0, Comment = "", TagNames = "" }), HttpStatusCode.NotFound, "Unexpected type in CreateSelection: 'NoSuchType'");
            var list = new { Keys = "red\ngreen\nblue", Displays = "Red\nGreen\nBlue" };
            Refused(_h.Send(HttpMethod.Patch, $"ISelection({id})", Alice, list), HttpStatusCode.BadRequest, "The property 'Keys' does not exist on type 'Com.JalreNix.Base.ModelData.ISelection'");
            Assert.Equal(HttpStatusCode.NoContent, _h.Send(HttpMethod.Patch, $"SelectionList({id})", Alice, list).Code);

            var all = Ok(Post($"ISelection({id})/RunSelection", new { Inputs = new string[0], Names = new string[0], Filter = "", Verbose = false }));
            Assert.Equal(3, (int)all["Count"]);
            Assert.Equal("Red\nGreen\nBlue", (string)all["DisplaySet"]);
            var some = Ok(Post($"ISelection({id})/RunSelection", new { Inputs = new string[0], Names = new string[0], Filter = "re", Verbose = false }));
            Assert.Equal("red\ngreen", (string)some["KeySet"]);
            Refused(Post("ISelection(99999)/RunSelection", new { Inputs = new string[0], Names = new string[0], Filter = "", Verbose = false }), HttpStatusCode.NotFound, "No such entity: ISelection:99999");
        }

        [Fact]
        public void TagItem_CreateRenameDelete()
        {
            var tags = JsonNode.Parse(Post("TagItem/CreateTagItems", new { DisplayNames = new[] { "prod", "test" } }).Body)["value"].AsArray();
            Assert.Equal(new[] { "prod", "test" }, tags.Select(t => (string)t["DisplayName"]));
            Assert.Empty(JsonNode.Parse(Post("TagItem/CreateTagItems", new { DisplayNames = new[] { "" } }).Body)["value"].AsArray());
            long prod = (long)tags[0]["ID"], test = (long)tags[1]["ID"];

            Assert.Equal(HttpStatusCode.NoContent, _h.Send(HttpMethod.Patch, $"TagItem({prod})", Alice, new { DisplayName = "production" }).Code);
            Assert.Equal("production", (string)JsonNode.Parse(_h.Send(HttpMethod.Get, $"TagItem({prod})", Alice).Body)["DisplayName"]);
            Refused(_h.Send(HttpMethod.Patch, $"TagItem({prod})", Alice, new { DisplayName = "test" }), HttpStatusCode.BadRequest, "TagItem with this name does already exist.");
            Assert.Equal(HttpStatusCode.NoContent, _h.Send(HttpMethod.Delete, $"TagItem({test})", Alice).Code);
            Refused(_h.Send(HttpMethod.Delete, $"TagItem({test})", Alice), HttpStatusCode.NotFound, $"No such entity: TagItem:{test}");
        }

        [Fact]
        public void RoleAssignmentAndRoleClaim_CreateAccountAndClaim()
        {
            object Account(long role, string name) => new { RoleID = role, DisplayName = name, Scope = "ClaimsBased", Domain = "", ClaimName = "", ClaimValue = "", ClaimType = "", ActionIDs = "" };
            var a = Ok(Post("RoleAssignment/CreateAccount", Account(WellKnownIDs.ID_ROLE_OPERATOR, "Helpdesk")));
            Assert.Equal(WellKnownIDs.ID_ROLE_OPERATOR, (long)a["Role_ID"]);
            Refused(Post("RoleAssignment/CreateAccount", Account(WellKnownIDs.ID_ROLE_OPERATOR, "Helpdesk")), HttpStatusCode.BadRequest, "RoleAssignment with a name like 'Helpdesk' does already exist!");
            Refused(Post("RoleAssignment/CreateAccount", Account(-9, "Nobody")), HttpStatusCode.NotFound, "No such role: Role:-9");
            Assert.Equal(HttpStatusCode.Unauthorized, Post("RoleAssignment/CreateAccount", Account(WellKnownIDs.ID_ROLE_OPERATOR, "ByBob"), Bob).Code);

            var c = Ok(Post("RoleClaim/CreateClaim", new { DisplayName = "helpdesk claim", RoleAssignmentID = (long)a["ID"] }));
            Assert.Equal((long)a["ID"], (long)c["MyRoleAssignment_ID"]);
            Assert.Contains("helpdesk claim", _h.Send(HttpMethod.Get, $"RoleAssignment({(long)a["ID"]})/MyRoleClaims", Alice).Body);
            Refused(Post("RoleClaim/CreateClaim", new { DisplayName = "x", RoleAssignmentID = 99999 }), HttpStatusCode.NotFound, "No such role: RoleAssignment:99999");

            // A patched account's role holds for its users at once: bob (Ops) is an Administrator until it is patched back.
            var ops = (long)JsonNode.Parse(_h.Send(HttpMethod.Get, "RoleAssignment", Alice).Body)["value"].AsArray().First(r => (string)r["DisplayName"] == "Ops")["ID"];
            Refused(_h.Send(HttpMethod.Get, "TargetItem", Bob), HttpStatusCode.Forbidden, "Not licensed.");
            try
            {
                Assert.Equal(HttpStatusCode.NoContent, _h.Send(HttpMethod.Patch, $"RoleAssignment({ops})", Alice, new { Role_ID = WellKnownIDs.ID_ROLE_ADMIN }).Code);
                Assert.Equal(HttpStatusCode.OK, _h.Send(HttpMethod.Get, "TargetItem", Bob).Code);
            }
            finally
            {
                _h.Send(HttpMethod.Patch, $"RoleAssignment({ops})", Alice, new { Role_ID = WellKnownIDs.ID_ROLE_OPERATOR });
            }
            Refused(_h.Send(HttpMethod.Get, "TargetItem", Bob), HttpStatusCode.Forbidden, "Not licensed.");
        }

        [Fact]
        public void LicenceSettingsConnectorsAndStats()
        {
            Assert.Equal("NotLicensed", (string)Ok(Post("LicInfo/ValidateLicense", new { }))["LicenseType"]);

            Assert.Equal(HttpStatusCode.NoContent, _h.Send(HttpMethod.Patch, "GlobalSettings(1)", Alice, new { SupportMailAddress = " help@example.org " }).Code);
            Assert.Equal("help@example.org", (string)WelvoRaHost.First(_h.Send(HttpMethod.Get, "GlobalSettings", Alice).Body)["SupportMailAddress"]);
            Refused(_h.Send(HttpMethod.Patch, "GlobalSettings(1)", Bob, new { SupportMailAddress = "x" }), HttpStatusCode.Forbidden, "Not licensed.");

            // The e-mail notification connector starts only with its licence feature.
            Refused(Post("IConnectSettings/EmailConnectorSend", new { To = "jnuser@localhost", Subject = "hi", BodyTEXT = "test", BodyHTML = "" }), HttpStatusCode.BadRequest, "Sending email is not possible.");
            var w = Ok(Post("IConnectInstance/CreateWebSvcConnect", new { DisplayName = "hook", Comment = "", Active = true }));
            Assert.Equal("#Com.JalreNix.Base.ModelData.WebSvcConnect", (string)w["@odata.type"]);
            Assert.True((bool)w["RT_NoLicense"]);

            var st = Ok(_h.Send(HttpMethod.Get, "AppStats", Alice));
            Assert.Equal("alice(Basic)", (string)st["RT_DynCurrentUser"]);
            Assert.Equal("Administrators", (string)st["RT_DynCurrentUserAccounts"]);
            Assert.Equal(-1, (long)st["RT_DynCurrentUserRoleID"]);
            Assert.Equal(JsonNode.Parse(_h.Send(HttpMethod.Get, "TargetItem", Alice).Body)["value"].AsArray().Count, (int)st["RT_NumTargets"]);
        }
    }
}
