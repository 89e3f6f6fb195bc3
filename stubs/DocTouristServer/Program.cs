// Replacement for the DocTourist web API (register.php, user.php, drops.php, cases.php) and the release feed: in memory, per user.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var feed = builder.Configuration["feed"];
feed = string.IsNullOrEmpty(feed) ? null : Path.GetFullPath(feed);
var api = new Api();

app.Map("/api/{page}", async (HttpContext ctx, string page) =>
{
    var text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
    object result;
    lock (api)
    {
        try
        {
            var body = string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text) as JsonObject ?? throw new ApiError("Invalid request body");
            result = api.Handle(page, ctx.Request.Method, ctx.Request.Query, ctx.Request.Headers.Authorization.ToString(), body);
        }
        catch (JsonException)
        {
            result = new { success = false, error = "Invalid request body" };
        }
        catch (ApiError e)
        {
            result = new { success = false, error = e.Error };
        }
    }
    return Results.Text(JsonSerializer.Serialize(result), "application/json");
});

app.MapGet("/releases/{name}", (string name) =>
{
    try
    {
        var entry = JsonNode.Parse(File.ReadAllText(feed), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })?[name];
        if (entry != null)
        {
            return Results.Text(entry.ToJsonString(), "application/json");
        }
    }
    catch (Exception)
    {
    }
    return Results.Json(new { success = false, error = "No release of " + name }, statusCode: 404);
});

app.Run();

class ApiError(object error) : Exception(error.ToString())
{
    public object Error { get; } = error;
}

class Account
{
    public int Id;
    public string Username, Password, Name, Question, Answer;
}

class Drop
{
    public int Id, UserId, Fixed;
    public bool Active;
    public string Facility, Start, End, Rates;
    public List<Case> Cases = new();
    public List<Entry> Entries = new();
}

class Case
{
    public int Id, Paid;
    public float Rate;
    public string Diagnosis, Management, Date;
}

class Entry
{
    public int Id;
    public double Value;
    public string Type, Details;
}

class Api
{
    const string NoDate = "0001-01-01";
    static readonly string[] Types = { "OTHER_PAYMENTS", "CUT_OFFS", "PAID", "BREAK_DAYS" };
    readonly List<Account> users = new();
    readonly List<Drop> drops = new();
    readonly Dictionary<string, Account> tokens = new();
    int nextId = 1;

    public object Handle(string page, string method, IQueryCollection q, string token, JsonObject b)
    {
        switch (page)
        {
            case "register.php" when method == "POST":
                return Register(b);
            case "user.php" when method == "POST":
                return UserAction(b, token);
            case "drops.php":
                return Drops(method, q, b, Auth(token));
            case "cases.php":
                return Cases(method, q, b, FindDrop(Auth(token), q["drop"]));
        }
        throw new ApiError("Unknown request");
    }

    static string S(JsonObject b, string key) => b[key]?.ToString() ?? "";

    static object Ok(object data = null) => data == null ? new { success = true } : new { success = true, data };

    static int Int(string s, string name) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : throw new ApiError($"Invalid {name}");

    static double Num(string s, string name) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : throw new ApiError($"Invalid {name}");

    static string Date(string s, string name) => DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.ToString("yyyy-MM-dd") : throw new ApiError($"Invalid {name}");

    static void SamePasswords(string pass, string confirm)
    {
        if (pass == "")
        {
            throw new ApiError("Password is required");
        }
        if (pass != confirm)
        {
            throw new ApiError("Passwords do not match");
        }
    }

    Account Auth(string token) => !string.IsNullOrEmpty(token) && tokens.TryGetValue(token, out var user) ? user : throw new ApiError("Invalid token");

    Account Named(string username) => users.FirstOrDefault(u => u.Username == username);

    Drop FindDrop(Account user, string id) => drops.FirstOrDefault(d => d.UserId == user.Id && d.Id.ToString() == id) ?? throw new ApiError("Drop not found");

    object Register(JsonObject b)
    {
        var missing = new JsonObject();
        foreach (var key in new[] { "username", "password", "display_name", "security_question", "secret_answer" }.Where(k => string.IsNullOrWhiteSpace(S(b, k))))
        {
            missing[key] = key.Replace('_', ' ') + " is required";
        }
        if (missing.Count > 0)
        {
            throw new ApiError(missing);
        }
        if (Named(S(b, "username")) != null)
        {
            throw new ApiError("Username already exists");
        }
        SamePasswords(S(b, "password"), S(b, "confirm_password"));
        users.Add(new Account { Id = nextId++, Username = S(b, "username"), Password = S(b, "password"), Name = S(b, "display_name"), Question = S(b, "security_question"), Answer = S(b, "secret_answer") });
        return Ok();
    }

    object UserAction(JsonObject b, string token)
    {
        Account user;
        switch (S(b, "action"))
        {
            case "login":
                user = Named(S(b, "username"));
                if (user == null || user.Password != S(b, "password"))
                {
                    throw new ApiError("Wrong username or password");
                }
                token = Guid.NewGuid().ToString("N");
                tokens[token] = user;
                return Ok(new { profile_name = user.Name, token });
            case "validate_token":
                user = Auth(token);
                return Ok(new { display_name = user.Name, username = user.Username });
            case "update_password":
                user = Auth(token);
                if (user.Password != S(b, "old"))
                {
                    throw new ApiError("Wrong password");
                }
                SamePasswords(S(b, "new"), S(b, "confirm"));
                user.Password = S(b, "new");
                return Ok();
            case "authinticate":
                user = string.IsNullOrEmpty(token) ? Named(S(b, "username")) : Auth(token);
                return user != null && user.Password == S(b, "password") ? Ok() : throw new ApiError("Wrong password");
            case "security_question":
                user = Named(S(b, "username")) ?? throw new ApiError("User not found");
                return Ok(new { id = user.Id, security_question = user.Question });
            case "reset_password":
                user = users.FirstOrDefault(u => u.Id.ToString() == S(b, "id")) ?? throw new ApiError("User not found");
                if (user.Answer != S(b, "sec_ans"))
                {
                    throw new ApiError("Wrong secret answer");
                }
                SamePasswords(S(b, "pass"), S(b, "confirm_pass"));
                user.Password = S(b, "pass");
                return Ok();
        }
        throw new ApiError("Unknown action");
    }

    static double Total(Drop d, string type) => d.Entries.Where(e => e.Type == type).Sum(e => e.Value);

    static Dictionary<string, object> Row(Drop d) => new()
    {
        ["id"] = d.Id, ["active"] = d.Active ? 1 : 0, ["end_date"] = d.End, ["facility"] = d.Facility, ["fixed"] = d.Fixed,
        ["start_date"] = d.Start, ["user_id"] = d.UserId, ["rates"] = d.Rates,
        ["total_break_days"] = Total(d, "BREAK_DAYS"), ["total_other_payments"] = Total(d, "OTHER_PAYMENTS"),
        ["total_cutoffs"] = Total(d, "CUT_OFFS"), ["total_received"] = Total(d, "PAID"),
        ["total_rate"] = d.Cases.Sum(c => c.Paid * (double)c.Rate / 100),
    };

    static object CaseRow(Case c) => new { id = c.Id, diagnosis = c.Diagnosis, management = c.Management, payment = c.Paid, percent = c.Rate, visit_date = c.Date };

    static string Type(string type) => Types.Contains(type) ? type : throw new ApiError("Invalid financial type");

    void CheckPassword(Account user, JsonObject b)
    {
        if (user.Password != S(b, "pass"))
        {
            throw new ApiError("Wrong password");
        }
    }

    object Drops(string method, IQueryCollection q, JsonObject b, Account user)
    {
        if (method == "GET")
        {
            if (!q.ContainsKey("drop"))
            {
                return Ok(drops.Where(d => d.UserId == user.Id).Select(Row).ToList());
            }
            var drop = FindDrop(user, q["drop"]);
            if (!q.ContainsKey("financial"))
            {
                return new { success = true, drop = Row(drop) };
            }
            var type = Type(q["financial"]);
            return Ok(drop.Entries.Where(e => e.Type == type).Select(e => new { id = e.Id, details = e.Details, value = e.Value }).ToList());
        }
        if (method == "DELETE")
        {
            var drop = FindDrop(user, q["drop"]);
            if (!q.ContainsKey("finance"))
            {
                drops.Remove(drop);
                return Ok();
            }
            return drop.Entries.RemoveAll(e => e.Id.ToString() == q["finance"]) > 0 ? Ok() : throw new ApiError("Entry not found");
        }
        if (method != "POST")
        {
            throw new ApiError("Unknown request");
        }
        switch (S(b, "action"))
        {
            case "add_drop":
                if (string.IsNullOrWhiteSpace(S(b, "facility")))
                {
                    throw new ApiError("Facility is required");
                }
                var active = S(b, "active") != "0";
                var drop = new Drop
                {
                    Id = nextId++, UserId = user.Id, Facility = S(b, "facility"), Fixed = Int(S(b, "fixed"), "fixed amount"), Active = active,
                    Start = Date(S(b, "start_date"), "start date"), End = active ? NoDate : Date(S(b, "end_date"), "end date"),
                    Rates = string.Join(",", S(b, "rates").Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(r => ((float)Num(r, "rate")).ToString(CultureInfo.InvariantCulture))),
                };
                drops.Add(drop);
                return new { success = true, drop_id = drop.Id };
            case "add_financial":
                drop = FindDrop(user, S(b, "drop"));
                var entry = new Entry { Id = nextId++, Type = Type(S(b, "type")), Details = S(b, "description"), Value = Num(S(b, "value"), "value") };
                drop.Entries.Add(entry);
                return new { success = true, id = entry.Id };
            case "alter_activity":
                drop = FindDrop(user, S(b, "drop"));
                if (S(b, "end") == "1")
                {
                    var end = Date(S(b, "end_date"), "end date");
                    drop.End = string.CompareOrdinal(end, drop.Start) >= 0 ? end : throw new ApiError("End date is before the start date");
                    drop.Active = false;
                }
                else
                {
                    drop.End = NoDate;
                    drop.Active = true;
                }
                return Ok();
            case "format_data":
                CheckPassword(user, b);
                drops.RemoveAll(d => d.UserId == user.Id);
                return Ok();
            case "backup":
                CheckPassword(user, b);
                return Ok(drops.Where(d => d.UserId == user.Id).Select(d =>
                {
                    var row = Row(d);
                    row["cases"] = d.Cases.Select(CaseRow).ToList();
                    foreach (var type in Types)
                    {
                        row[type.ToLowerInvariant()] = d.Entries.Where(e => e.Type == type).Select(e => new { details = e.Details, value = e.Value }).ToList();
                    }
                    return row;
                }).ToList());
        }
        throw new ApiError("Unknown action");
    }

    object Cases(string method, IQueryCollection q, JsonObject b, Drop drop)
    {
        switch (method)
        {
            case "GET":
                return Ok(drop.Cases.Select(CaseRow).ToList());
            case "DELETE":
                return drop.Cases.RemoveAll(c => c.Id.ToString() == q["case"]) > 0 ? Ok() : throw new ApiError("Case not found");
            case "POST":
                var values = new Case { Diagnosis = S(b, "diagnosis"), Management = S(b, "details"), Date = Date(S(b, "visit_date"), "visit date"), Paid = Int(S(b, "paid"), "payment"), Rate = (float)Num(S(b, "rate"), "rate") };
                if (S(b, "case_id") == "")
                {
                    values.Id = nextId++;
                    drop.Cases.Add(values);
                    return new { success = true, case_id = values.Id };
                }
                var index = drop.Cases.FindIndex(c => c.Id.ToString() == S(b, "case_id"));
                values.Id = index >= 0 ? drop.Cases[index].Id : throw new ApiError("Case not found");
                drop.Cases[index] = values;
                return new { success = true, case_id = values.Id };
        }
        throw new ApiError("Unknown request");
    }
}
