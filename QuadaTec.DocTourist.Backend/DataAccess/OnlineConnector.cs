/*
 * Implements the data bridge against a remote HTTP API: each public operation packs its arguments
 * into a flat JSON body or a query string, sends it through MakeRequest or MakeGetRequest, and
 * then mirrors the result into the shared Engine.Worker state (its Data drop list and its Metadata
 * online user). Both request helpers resolve the base address lazily through GetApiLink. They turn
 * a reply whose "success" flag is false into an exception through ExtractAndThrow, and they turn
 * network failures into one generic connection message. As a result, every caller sees failure
 * only as a thrown exception. Many methods take an index into worker.Data.Drops, so the drop list
 * must already be loaded, for example by LoadData, and the index must be in range.
 */
using Java.Net;
using QuadaTec.DocTourist.Backend.CommonCode;
using System;
using System.Net;
using Newtonsoft.Json;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;

namespace QuadaTec.DocTourist.Backend.DataAccess
{
    public class OnlineConnector : IDataBridge
    {
        /// <summary>
        /// Shared engine instance; its Data and Metadata are read and replaced by nearly every
        /// method, so changes here are visible to the rest of the app.
        /// </summary>
        private readonly Engine worker;
        /// <summary>
        /// Base API address, seeded from an environment variable; when that is unset or empty,
        /// GetApiLink fills it on first use and then reuses it for the object's lifetime.
        /// </summary>
        private string _apiLink = Environment.GetEnvironmentVariable("DOCTOURIST_API");
        public OnlineConnector()
        {
            worker = Engine.Worker;
            // Makes sure Data is never null, so methods such as LoadData can call Drops.Clear()
            // before anything has been loaded.
            worker.Data = worker.Data ?? new OfflineData();
        }
        /// <summary>
        /// Returns the cached base address; only when it is still empty does it download a domain
        /// name and build the address from it, so at most one lookup succeeds per instance.
        /// </summary>
        async Task<string> GetApiLink()
        {
            return await Task.Run(async () =>
           {
               try
               {
                   if (string.IsNullOrEmpty(_apiLink))
                   {
                       using(var client = new HttpClient())
                       {
                           _apiLink = $"https://doctourist.{await client.GetStringAsync("https://config.example/domain.conf")}/api/";
                       }
                   }
                   return _apiLink;
               }
               catch (Exception ex)
               {
                   // Host-lookup failures, cancellations (which HttpClient also uses for timeouts)
                   // and web errors are all reported with the same user-facing connection message;
                   // any other exception is rethrown as it is.
                   if (ex is UnknownHostException || ex is OperationCanceledException || ex is WebException)
                       throw new Exception($"Connection to server lost \n Please make sure you have a valid internet connection");
                   throw ex;
               }
           });
        }
        /// <summary>
        /// Builds a single-line JSON object from alternating key/value arguments, so callers must
        /// pass an even count. For example, ("a","1","b",null) becomes {"a":"1","b":""}, because
        /// null keys and values become empty strings. No arguments give "{}", which the DELETE
        /// calls use as an empty body.
        /// </summary>
        async Task<string> Jsonify(params string[] vars)
        {
            return await Task.Run(() =>
            {
                if (vars == null || vars.Length < 1)
                {
                    return "{}";
                }
                var obj = new JObject();
                for (var i = 0; i < vars.Length; i++)
                {
                    var key = vars[i] ?? "";
                    // The pre-increment consumes the value slot, so each loop pass handles one
                    // key/value pair.
                    obj[key] = vars[++i] ?? "";
                }
                return obj.ToString(Formatting.None);
            });
        }
        /// <summary>
        /// Sends a request with a JSON body to the path given in api, which must already include
        /// ".php" and any query. It parses the reply as a JSON object and returns it when "success"
        /// is true.
        /// </summary>
        async Task<JObject> MakeRequest(HttpMethod method, string api, string token, string body)
        {
            return await Task.Run(async () =>
           {
               try
               {
                   HttpRequestMessage reqMsg = new HttpRequestMessage()
                   { 
                       Content = new StringContent(body),
                       Method = method,
                       RequestUri = new Uri(await GetApiLink() + api)
                   };
                   using (reqMsg)
                   {
                       if (!string.IsNullOrEmpty(token))
                       {
                           // The token is sent unchanged as the authorization header; a null or
                           // empty token sends no header, as the registration and password-reset
                           // calls need.
                           reqMsg.Headers.TryAddWithoutValidation("authorization", token);
                       }
                       using (var client = new HttpClient())
                       {

                           var responseResult = JObject.Parse(await (await client.SendAsync(reqMsg)).Content.ReadAsStringAsync());
                           // A reply without a "success" field, or with a non-boolean value there,
                           // fails on this cast rather than being treated as success.
                           if (!(bool)responseResult["success"])
                           {
                               // ExtractAndThrow throws in every path, so the server's error text
                               // reaches the caller through the catch below unchanged, because it
                               // is a plain Exception.
                               await ExtractAndThrow(responseResult["error"]);
                               return null;
                           }
                           else
                           {
                               return responseResult;
                           }
                       }
                   }
               }
               catch(Exception ex)
               {
                   if (ex is UnknownHostException || ex is OperationCanceledException || ex is WebException)
                       throw new Exception($"Connection to server lost \n Please make sure you have a valid internet connection");
                   throw ex;
               }
           });
        }
        /// <summary>
        /// Issues a GET to api plus ".php", with each vars entry joined as a raw "name=value" query
        /// part. For example, ("drops", t, "drop=5", "financial=PAID") requests
        /// drops.php?drop=5&amp;financial=PAID.
        /// </summary>
        async Task<JObject> MakeGetRequest(string api, string token, params string[] vars)
        {
            return await Task.Run(async () =>
            {
                try
                {
                    using (var client = new HttpClient())
                    {
                        if (!string.IsNullOrEmpty(token))
                        {
                            // The header goes on the per-call client, so it cannot leak into other
                            // requests.
                            client.DefaultRequestHeaders.TryAddWithoutValidation("authorization", token);
                        }
                        var uri = "?";
                        foreach (var queryPart in vars)
                        {
                            uri += queryPart + "&";
                        }
                        // Substring strips the trailing "&"; with no vars the "?" alone is
                        // stripped, so the URL has no query at all.
                        var responseResult = JObject.Parse(await client.GetStringAsync(await GetApiLink() + api + ".php" + uri.Substring(0, uri.Length - 1)));
                        if (!(bool)responseResult["success"])
                        {
                            await ExtractAndThrow(responseResult["error"]);
                            return null;
                        }
                        else
                        {
                            return responseResult;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (ex is UnknownHostException || ex is OperationCanceledException || ex is WebException)
                        throw new Exception($"Connection to server lost \n Please make sure you have a valid internet connection");
                    throw ex;
                }
            });
        }
        /// <summary>
        /// Converts the server's "error" token into an exception message. A string is used
        /// verbatim; an object or array has each value listed on its own line, so
        /// {"u":"taken","p":"short"} gives "- taken\n- short", with the final newline removed.
        /// </summary>
        public async Task ExtractAndThrow(JToken error)
        {
            var errorString = await Task.Run(() =>
            {
                if (error.Type == JTokenType.String)
                    return error.Value<string>();
                var s = "";
                foreach (var item in error.Values())
                {
                    s += "- " + item + "\n";
                }
                return s.Substring(0, s.Length - 1);
            });
            throw new Exception(errorString);
        }
        /// <summary>
        /// Registers a new account, then stores the given user as the online user and saves the
        /// metadata. That local step runs only if the server accepted the registration, because
        /// MakeRequest throws otherwise.
        /// </summary>
        public async Task AddUser(User user, string confPass)
        {
            await Task.Run(async () =>
            {
                // Usernames containing an apostrophe are rejected locally before any request is
                // sent.
                if (user.Username.Contains("'"))
                {
                    throw new Exception("Username must not contain ' ");
                }
                var method= HttpMethod.Post;
                var body = await Jsonify("username", user.Username, "display_name", user.DisplayName, "password", user.Password, "security_question", user.SecurityQuestion
                    , "secret_answer", user.SecretAnswer, "confirm_password", confPass);
                await MakeRequest(method, "register.php", null, body);
                worker.Metadata.OnlineUser = user;
                await worker.Metadata.SaveMetadata();
                return;
            });
        }
        /// <summary>
        /// Logs in and replaces the online user with one holding just the display name and token
        /// from the reply. Failure arrives as an exception, so the method returns only true.
        /// </summary>
        public async Task<bool> Login(string username, string password)
        {
            var response = await LoginBasic(username, password);
            worker.Metadata.OnlineUser = new User()
            {
                DisplayName = response["data"]["profile_name"].ToString(),
                Token = response["data"]["token"].ToString()
            };
            return true;
        }
        async Task<JObject> LoginBasic(string username, string password)
        {
            var method = HttpMethod.Post;
            var body = await Jsonify("username", username, "password", password, "action", "login");
            return await MakeRequest(method, "user.php", null, body);
        }
        /// <summary>
        /// Checks a token with the server and, on success, refreshes the display name of the
        /// existing online user; that user object must already exist.
        /// </summary>
        public async Task<bool> ValidateToken(string token)
        {
            var method = HttpMethod.Post;
            var body = await Jsonify("action", "validate_token");
            var response = await MakeRequest(method, "user.php", token, body);
            if (response == null)
                return false;
            Engine.Worker.Metadata.OnlineUser.DisplayName = response["data"]["display_name"].ToString();
            return true;
        }
        /// <summary>
        /// Replaces the local drop list with the server's summary list. Drops are cleared first, so
        /// a failed request leaves the list empty rather than stale.
        /// </summary>
        public async Task LoadData(string token)
        {
            await Task.Run(async () =>
            {
                // Scratch variable reused by each total below; an empty field is parsed as "0", so
                // a missing total becomes 0 instead of failing.
                var total = string.Empty;
                worker.Data.Drops.Clear();
                var response = await MakeGetRequest("drops", token);
                foreach (JToken data in response["data"])
                {
                    var drop = new DropUnit()
                    {
                        ID = (int)data["id"],
                        Active = (int)data["active"] == 1,
                        EndDate = (DateTime)data["end_date"],
                        Facility = data["facility"].ToString(),
                        Fixed = (int)data["fixed"],
                        StartDate = (DateTime)data["start_date"],
                        UserID = (int)data["user_id"],
                        TotalBreakDays = double.Parse(string.IsNullOrEmpty(total = data["total_break_days"].ToString()) ? "0" : total),
                        TotalOtherPayments = double.Parse(string.IsNullOrEmpty(total = data["total_other_payments"].ToString()) ? "0" : total),
                        TotalFines = double.Parse(string.IsNullOrEmpty(total = data["total_cutoffs"].ToString()) ? "0" : total),
                        TotalPaid = double.Parse(string.IsNullOrEmpty(total = data["total_received"].ToString()) ? "0" : total),
                        TotalCases = (int)Math.Ceiling(double.Parse(string.IsNullOrEmpty(total = data["total_rate"].ToString()) ? "0" : total)),
                    };
                    // Rates arrive as one comma-separated string; "1.5,2" yields 1.5 and 2, and
                    // empty pieces are skipped.
                    foreach (var item in data["rates"].ToString().Split(new string[] { ",", }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        drop.Rates.Add(float.Parse(item));
                    }
                    worker.Data.Drops.Add(drop);
                }
                return;
            });
        }
        /// <summary>
        /// Creates a drop on the server and then reloads the whole list, so the local copy gets the
        /// server-assigned ID and totals.
        /// </summary>
        public async Task AddDrop(DropUnit theDrop)
        {
            await Task.Run(async () =>
            {
                var newRes = await AddDropBasic(theDrop, worker.Metadata.OnlineUser.Token);
                if (newRes == null)
                    return;
                await LoadData(worker.Metadata.OnlineUser.Token);
            });
        }
        /// <summary>
        /// Sends one drop's fields using the current user's token. Rates are sent space-separated
        /// with a trailing space, e.g. [1.5, 2] gives "1.5 2 ", and dates are sent as yyyy-MM-dd.
        /// </summary>
        async Task<JObject> AddDropBasic(DropUnit theDrop, string token)
        {
            return await Task.Run(async () =>
            {
                var rates = "";
                foreach (var item in theDrop.Rates)
                {
                    rates += item.ToString() + " ";
                }
                var method = HttpMethod.Post;
                var body = await Jsonify("action", "add_drop", "facility", theDrop.Facility, "start_date", theDrop.StartDate.ToString("yyyy-MM-dd"), "end_date", theDrop.EndDate.ToString("yyyy-MM-dd")
                    , "active", (theDrop.Active ? "1" : "0"), "rates", rates, "fixed", theDrop.Fixed.ToString());
                return await MakeRequest(method, "drops.php", token, body);
            });
        }
        /// <summary>
        /// Builds a full drop from six sequential GET requests: the drop itself, its cases, and
        /// then one request for each financial category. Any failing request aborts the whole
        /// method.
        /// </summary>
        public async Task<DropUnit> GetDropDetails(int drpId)
        {
            return await Task.Run(async () =>
            {
                var response = await MakeGetRequest("drops", worker.Metadata.OnlineUser.Token, "drop=" + drpId);
                var drop = new DropUnit()
                {
                    Active = (int)response["drop"]["active"] == 1,
                    EndDate = (DateTime)response["drop"]["end_date"],
                    Facility = (string)response["drop"]["facility"],
                    Fixed = (int)response["drop"]["fixed"],
                    StartDate = (DateTime)response["drop"]["start_date"],
                    ID = drpId
                };
                foreach (var item in response["drop"]["rates"].ToString().Split(new string[] { ",", }, StringSplitOptions.RemoveEmptyEntries))
                {
                    drop.Rates.Add(float.Parse(item));
                }
                response = await MakeGetRequest("cases", Engine.Worker.Metadata.OnlineUser.Token, "drop=" + drpId);
                foreach (var item in response["data"])
                {
                    drop.Cases.Add(new CaseReport()
                    {
                        Diagnosis = (string)item["diagnosis"],
                        DropId = drpId,
                        ID = (int)item["id"],
                        Management = (string)item["management"],
                        Payment = (int)item["payment"],
                        Percent = (float)item["percent"],
                        VisitDate = (DateTime)item["visit_date"],
                    });
                }
                response = await MakeGetRequest("drops", Engine.Worker.Metadata.OnlineUser.Token, "drop=" + drpId, "financial=OTHER_PAYMENTS");
                foreach (var item in response["data"])
                {
                    // Financial entries are keyed "id\ndetails"; DeleteDropFinancial later splits
                    // off the part before the first newline as the server id. Dictionary.Add
                    // throws if two entries produce the same key.
                    drop.OtherPayments.Add(item["id"]?.ToString() + "\n" + item["details"]?.ToString(), (double)item["value"]);
                }
                response = await MakeGetRequest("drops", Engine.Worker.Metadata.OnlineUser.Token, "drop=" + drpId, "financial=CUT_OFFS");
                foreach (var item in response["data"])
                {
                    drop.CutOffs.Add(item["id"]?.ToString() + "\n" + item["details"]?.ToString(), (double)item["value"]);
                }
                response = await MakeGetRequest("drops", Engine.Worker.Metadata.OnlineUser.Token, "drop=" + drpId, "financial=PAID");
                foreach (var item in response["data"])
                {
                    drop.Paid.Add(item["id"]?.ToString() + "\n" + item["details"]?.ToString(), (double)item["value"]);
                }
                response = await MakeGetRequest("drops", Engine.Worker.Metadata.OnlineUser.Token, "drop=" + drpId, "financial=BREAK_DAYS");
                foreach (var item in response["data"])
                {
                    drop.BreakDays.Add(item["id"]?.ToString() + "\n" + item["details"]?.ToString(), (double)item["value"]);
                }
                return drop;
            });
        }
        /// <summary>
        /// Takes a position in the local drop list, not a drop ID, and resolves it to the ID before
        /// posting.
        /// </summary>
        public async Task AddCase(int drpIndx, CaseReport theCase)
        {
            await AddCaseBasic(worker.Data.Drops[drpIndx].ID, theCase, worker.Metadata.OnlineUser.Token);
        }
        /// <summary>
        /// Posts one case for a known server drop ID, with that ID in the query string and the case
        /// fields in the body.
        /// </summary>
        public async Task<JObject> AddCaseBasic(int dropId, CaseReport theCase, string token)
        {
            var method = HttpMethod.Post;
            var url = "cases.php?drop=" + dropId;
            var body = await Jsonify("diagnosis", theCase.Diagnosis, "visit_date", theCase.VisitDate.ToString("yyyy-MM-dd"), "paid", theCase.Payment.ToString(), "rate", theCase.Percent.ToString(), "details", theCase.Management);
            return await MakeRequest(method, url, token, body);
        }
        /// <summary>
        /// Updating reuses the same POST endpoint as adding; the added "case_id" field is what
        /// tells the two apart.
        /// </summary>
        public async Task EditCase(int dropIndx, int caseID, string diagnosis, string management, int payment, float percent, DateTime visitDate)
        {
            var method = HttpMethod.Post;
            var url = "cases.php?drop=" + worker.Data.Drops[dropIndx].ID;
            var body = await Jsonify("case_id", caseID.ToString(), "diagnosis", diagnosis, "visit_date", visitDate.ToString("yyyy-MM-dd"), "paid", payment.ToString(), "rate", percent.ToString(), "details", management);
            await MakeRequest(method, url, worker.Metadata.OnlineUser.Token, body);
        }
        public async Task DeleteCase(int dropIndx, int caseID)
        {
            var method = HttpMethod.Delete;
            // DELETE carries both IDs in the query string and sends an empty JSON object as its
            // body.
            var url = "cases.php?drop=" + worker.Data.Drops[dropIndx].ID + "&case=" + caseID;
            var body = await Jsonify();
            await MakeRequest(method, url, Engine.Worker.Metadata.OnlineUser.Token, body);
        }
        /// <summary>
        /// The value is an int, so fractional amounts cannot be added through this path.
        /// </summary>
        public async Task AddDropFinancial(int dropIndx, string details, int value, FinancialTypes type)
        {
            await AddDropFinancialBasic(worker.Data.Drops[dropIndx].ID, details, value, type, worker.Metadata.OnlineUser.Token);
        }
        public async Task<JObject> AddDropFinancialBasic(int dropId, string details, int value, FinancialTypes type, string token)
        {
            var method = HttpMethod.Post;
            var body = await Jsonify("action", "add_financial", "drop", dropId.ToString(), "description", details, "value", value.ToString(), "type", type.ToString());
            return await MakeRequest(method, "drops.php", token, body);
        }
        public async Task DeleteDropFinancial(int dropIndx, string key)
        {
            var drpId = worker.Data.Drops[dropIndx].ID;
            var method = HttpMethod.Delete;
            // Only the text before the first newline of the key is sent. For the key "17\nfuel",
            // the request deletes finance 17.
            var url = "drops.php?drop=" + drpId + "&finance=" + key.Split('\n')[0];
            var body = await Jsonify();
            await MakeRequest(method, url, worker.Metadata.OnlineUser.Token, body);
        }
        public async Task DeleteDrop(int dropIndx)
        {
            var method = HttpMethod.Delete;
            var url = "drops.php?drop=" + worker.Data.Drops[dropIndx].ID;
            var body = await Jsonify();
            await MakeRequest(method, url, worker.Metadata.OnlineUser.Token, body);
            // The local drop is removed only after the server call returns, since a failed call
            // throws first.
            worker.Data.Drops.Remove(worker.Data.Drops[dropIndx]);
        }
        /// <summary>
        /// Ends a drop on the server, then marks the local copy inactive with the same end date.
        /// </summary>
        public async Task FinishDrop(int indx, DateTime endDate)
        {
            var method = HttpMethod.Post;
            var body = await Jsonify("action", "alter_activity", "drop", worker.Data.Drops[indx].ID.ToString(), "end", "1", "end_date", endDate.ToString("yyyy-MM-dd"));
            await MakeRequest(method, "drops.php", worker.Metadata.OnlineUser.Token, body);
            worker.Data.Drops[indx].Active = false;
            worker.Data.Drops[indx].EndDate = endDate;
        }
        public async Task ReactivateDrop(int indx)
        {
            var method = HttpMethod.Post;
            // Reactivation sends "end" as "0" and no end date, and the local EndDate is left as it
            // was.
            var body = await Jsonify("action", "alter_activity", "drop", worker.Data.Drops[indx].ID.ToString(), "end", "0");
            await MakeRequest(method, "drops.php", worker.Metadata.OnlineUser.Token, body);
            worker.Data.Drops[indx].Active = true;
        }
        public async Task ChangePassword(string oldPass, string newPass, string confPass)
        {
            var method = HttpMethod.Post;
            var body = await Jsonify("action", "update_password", "old", oldPass, "new", newPass, "confirm", confPass);
            await MakeRequest(method, "user.php", worker.Metadata.OnlineUser.Token, body);
        }
        /// <summary>
        /// Re-checks the current user's credentials; any exception, including a lost connection, is
        /// reported as false.
        /// </summary>
        public async Task<bool> Authinticate(string username, string password)
        {
            try
            {
                var method = HttpMethod.Post;
                var body = await Jsonify("action", "authinticate", "username", username, "password", password);
                await MakeRequest(method, "user.php", worker.Metadata.OnlineUser.Token, body);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Wipes the server data after password confirmation, then replaces local data with an
        /// empty set.
        /// </summary>
        public async Task ClearData(string pass)
        {
            var method = HttpMethod.Post;
            var body = await Jsonify("action", "format_data", "pass", pass);
            await MakeRequest(method, "drops.php", worker.Metadata.OnlineUser.Token, body);
            worker.Data = new OfflineData();
        }
        /// <summary>
        /// Downloads a full backup and rebuilds the local drop list from it. Drops and cases get no
        /// IDs here, since the reply is meant for export.
        /// </summary>
        public async Task LoadDataForExport(string pass)
        {
            await Task.Run(async () =>
           {
               var method = HttpMethod.Post;
               var body = await Jsonify("action", "backup", "pass", pass);
               var response = await MakeRequest(method, "drops.php", worker.Metadata.OnlineUser.Token, body);
               // The list is cleared first, so the export holds every drop once.
               worker.Data.Drops.Clear();
               foreach (JToken data in response["data"])
               {
                   var drop = new DropUnit()
                   {
                       Active = (int)data["active"] == 1,
                       EndDate = (DateTime)data["end_date"],
                       Facility = (string)data["facility"],
                       Fixed = (int)data["fixed"],
                       StartDate = (DateTime)data["start_date"],
                   };
                   foreach (var item in data["rates"].ToString().Split(new string[] { ",", }, StringSplitOptions.RemoveEmptyEntries))
                   {
                       drop.Rates.Add(float.Parse(item));
                   }
                   foreach (JToken curCase in data["cases"])
                   {
                       drop.Cases.Add(new CaseReport()
                       {
                           Diagnosis = (string)curCase["diagnosis"],
                           Management = (string)curCase["management"],
                           Payment = (int)curCase["payment"],
                           Percent = (float)curCase["percent"],
                           VisitDate = (DateTime)curCase["visit_date"],
                       });
                   }
                   // One counter runs across all four financial categories of a drop, so keys stay
                   // unique within the drop. For example, two other payments and one cut-off get
                   // keys 1, 2 and 3.
                   int i = 1;
                   foreach (JToken entry in data["other_payments"])
                   {
                       drop.OtherPayments.Add(i++ + "\n" + entry["details"]?.ToString(), (double)entry["value"]);
                   }
                   foreach (JToken entry in data["cut_offs"])
                   {
                       drop.CutOffs.Add(i++ + "\n" + entry["details"]?.ToString(), (double)entry["value"]);
                   }
                   foreach (JToken entry in data["paid"])
                   {
                       drop.Paid.Add(i++ + "\n" + entry["details"]?.ToString(), (double)entry["value"]);
                   }
                   foreach (JToken entry in data["break_days"])
                   {
                       drop.BreakDays.Add(i++ + "\n" + entry["details"]?.ToString(), (double)entry["value"]);
                   }
                   worker.Data.Drops.Add(drop);
               }
           });
        }
        /// <summary>
        /// Writes the whole current data set as JSON to the given path, overwriting any existing
        /// file.
        /// </summary>
        public async Task BackupData(string filePath)
        {
            await Task.Run(() =>
           {
               File.WriteAllText(filePath, JsonConvert.SerializeObject(worker.Data), Encoding.UTF8);
           });
        }
        /// <summary>
        /// Uploads every drop from a JSON file to the server and only then adopts the file's data
        /// locally. A failure part-way leaves local data unchanged, while entries already uploaded
        /// stay on the server.
        /// </summary>
        public async Task ImportData(string fileLnk)
        {
            await Task.Run(async () =>
            {
                var data = JsonConvert.DeserializeObject<OfflineData>(File.ReadAllText(fileLnk));
                await ImportFromData(data, worker.Metadata.OnlineUser.Token);
                worker.Data = data;
            });
        }
        /// <summary>
        /// Recreates each drop on the server, then its cases and financial entries under the new
        /// drop ID from the reply. Drops and financial entries are walked from last to first, while
        /// cases go in list order.
        /// </summary>
        async Task ImportFromData(OfflineData data, string token)
        {
            for (int x = data.Drops.Count - 1; x >= 0; --x)
            {
                var item = data.Drops[x];
                var response = await AddDropBasic(item, token);
                // A missing "drop_id" in the reply makes this cast fail and stops the import.
                var drpId = (int)response["drop_id"];
                foreach (var theCase in item.Cases)
                {
                    await AddCaseBasic(drpId, theCase, token);
                }
                for (var i = item.BreakDays.Count - 1; i >= 0; --i)
                {
                    var val = item.BreakDays.ElementAt(i);
                    var details = val.Key;
                    // Keys built by GetDropDetails and LoadDataForExport take the form
                    // "id\ndetails", local ones "offlineKey\ndetails\ndate". The first line is
                    // dropped, and the remaining lines, trimmed, are sent as the description.
                    if (val.Key.Split('\n').Length > 1)
                    {
                        details = string.Join("\n", val.Key.Split('\n').Skip(1).Select(k => k.Trim()));
                    }
                    // The value is truncated to an int, so 2.75 break days are sent as 2.
                    await AddDropFinancialBasic(drpId, details, (int)val.Value, FinancialTypes.BREAK_DAYS, token);
                }
                for (var i = item.OtherPayments.Count - 1; i >= 0; --i)
                {
                    var val = item.OtherPayments.ElementAt(i);
                    var details = val.Key;
                    if (val.Key.Split('\n').Length > 1)
                    {
                        details = string.Join("\n", val.Key.Split('\n').Skip(1).Select(k => k.Trim()));
                    }
                    await AddDropFinancialBasic(drpId, details, (int)val.Value, FinancialTypes.OTHER_PAYMENTS, token);
                }
                for (var i = item.Paid.Count - 1; i >= 0; --i)
                {
                    var val = item.Paid.ElementAt(i);
                    var details = val.Key;
                    if (val.Key.Split('\n').Length > 1)
                    {
                        details = string.Join("\n", val.Key.Split('\n').Skip(1).Select(k => k.Trim()));
                    }
                    await AddDropFinancialBasic(drpId, details, (int)val.Value, FinancialTypes.PAID, token);
                }
                for (var i = item.CutOffs.Count - 1; i >= 0; --i)
                {
                    var val = item.CutOffs.ElementAt(i);
                    var details = val.Key;
                    if (val.Key.Split('\n').Length > 1)
                    {
                        details = string.Join("\n", val.Key.Split('\n').Skip(1).Select(k => k.Trim()));
                    }
                    await AddDropFinancialBasic(drpId, details, (int)val.Value, FinancialTypes.CUT_OFFS, token);
                }
            }
        }
        /// <summary>
        /// Returns a two-element array with the user id first and the security question second; no
        /// token is needed, since the user is not logged in.
        /// </summary>
        public async Task<string[]> GetSecurityDetails(string username)
        {
            return await Task.Run(async () =>
            {
                var method = HttpMethod.Post;
                var body = await Jsonify("action", "security_question", "username", username);
                var response = await MakeRequest(method, "user.php", null, body);
                return new string[]
                {
                    response["data"]["id"].ToString(),
                    response["data"]["security_question"].ToString()
                };
            });
        }

        /// <summary>
        /// Resets a password by answering the security question; it is sent without a token.
        /// </summary>
        public async Task ResetPassword(int userId, string secAns, string newPass, string confPass)
        {
            var method = HttpMethod.Post;
            var body = await Jsonify("action", "reset_password", "id", userId.ToString(), "sec_ans", secAns, "pass", newPass, "confirm_pass", confPass);
            await MakeRequest(method, "user.php", null, body);
        }

        /// <summary>
        /// Logs in only to obtain a token and returns it without changing the stored online user,
        /// unlike Login.
        /// </summary>
        public async Task<string> GetUserDetails(string username, string password)
        {
            var response = await LoginBasic(username, password);
            return response["data"]["token"].ToString();
        }

        /// <summary>
        /// Uploads the current local data under the given token but does not reload or replace
        /// worker.Data afterwards.
        /// </summary>
        public async Task MoveDataToOnline(string token)
        {
            await Task.Run(async () =>
            {
                await ImportFromData(worker.Data, token);
            });
        }

        /// <summary>
        /// These interface members have no online counterpart and throw NotSupportedException
        /// whenever they are called.
        /// </summary>
        public Task UpdateDataModel()
        {
            throw new NotSupportedException();
        }

        public Task<bool> AddSecQuesAndAnswer(string security_question, string secret_answer)
        {
            throw new NotSupportedException();
        }

        public Task<bool> AddDisplayName(string displayName)
        {
            throw new NotSupportedException();
        }
    }
}
