// Stand-in for the REST server that the program talks to: the routes under /APIREST/ that it calls, over
// the users and files of data.json. It checks each signature as Rest.GenerateAuthorizationKey makes it,
// gives a new token at each sign-in, records locks and writes uploads to its storage folder.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

ApiServer.Create(args).App.Run();

public class ApiServer
{
    public class UserRow
    {
        public string id { get; set; }
        public string user_email { get; set; }
        public string password { get; set; }
        public string prenom { get; set; }
        public string nom { get; set; }
    }

    public class FileRow
    {
        public string id { get; set; }
        public string name { get; set; }
        public string crypt { get; set; }
    }

    public class Store
    {
        public string database { get; set; }
        public string publicKey { get; set; }
        public string version { get; set; }
        public List<UserRow> users { get; set; }
        public List<FileRow> files { get; set; }
    }

    public Store Data { get; private set; }
    public string Storage { get; private set; }
    public WebApplication App { get; private set; }

    /// <summary>Each lock in the order it came: the file id and the fields.</summary>
    public ConcurrentQueue<(string id, Dictionary<string, string> fields)> Locks { get; } = new();

    // The current token of each user id.
    readonly ConcurrentDictionary<string, string> tokens = new();

    /// <summary>Arguments: --urls URL, --data FILE (data.json beside the program by default), --storage DIR.</summary>
    public static ApiServer Create(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        ApiServer server = new ApiServer();
        server.Data = JsonSerializer.Deserialize<Store>(File.ReadAllText(builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json")));
        server.Storage = builder.Configuration["storage"] ?? Path.Combine(Path.GetTempPath(), "ApiServerStorage");
        server.App = builder.Build();
        server.App.Map("/APIREST/{**path}", server.Handle);
        return server;
    }

    async Task<IResult> Handle(HttpRequest request, string path)
    {
        string[] route = (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
        Dictionary<string, string> parameters = request.Query.ToDictionary(pair => pair.Key, pair => pair.Value.ToString());
        IFormFile upload = null;
        if (request.HasFormContentType)
        {
            // Read as its Content-Type says; a multipart type with no boundary can't be read.
            IFormCollection form;
            try { form = await request.ReadFormAsync(); }
            catch (InvalidDataException e) { return Fail(400, e.Message); }
            foreach (var pair in form) parameters[pair.Key] = pair.Value;
            upload = form.Files.GetFile("fichier");
        }

        if (request.Method == "GET" && route is ["environments", "files", "DuneFS.txt"]) return Results.Text(Data.version);
        if (request.Method == "POST" && route is ["user", "authentification"]) return SignIn(parameters);
        Func<UserRow, IResult> action = (request.Method, route) switch
        {
            ("GET", ["user", "me"]) => user => Reply(UserObject(user)),
            ("GET", ["tool", "time"]) => user => Reply(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")),
            ("GET", ["tool", "decrypte"]) => user => Decrypt(parameters.GetValueOrDefault("crypte")),
            ("PUT", ["file", var id]) => user => Lock(id, parameters),
            ("POST", ["file", "dunefs", var id]) => user => Save(id, upload),
            _ => null
        };
        if (action == null) return Fail(404, "route inconnue : " + request.Method + " " + string.Join("/", route));
        UserRow signed = SignedUser(request, parameters);
        return signed == null ? Fail(401, "signature refusée pour " + parameters.GetValueOrDefault("user_email")) : action(signed);
    }

    IResult SignIn(Dictionary<string, string> parameters)
    {
        string email = parameters.GetValueOrDefault("user_email");
        UserRow user = Data.users.FirstOrDefault(row => row.user_email == email && row.password == parameters.GetValueOrDefault("password"));
        if (user == null || parameters.GetValueOrDefault("database") != Data.database) return Fail(401, "identifiants refusés pour " + email);
        tokens[user.id] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        Console.WriteLine("sign-in: " + email + " (user " + user.id + ")");
        return Reply(UserObject(user));
    }

    // The user whose email and database are given, when the Authorization header is what Rest computes
    // with that user's current token.
    UserRow SignedUser(HttpRequest request, Dictionary<string, string> parameters)
    {
        UserRow user = Data.users.FirstOrDefault(row => row.user_email == parameters.GetValueOrDefault("user_email"));
        if (user == null || parameters.GetValueOrDefault("database") != Data.database || !tokens.TryGetValue(user.id, out string token)) return null;
        string text = string.Join("+", parameters.OrderBy(pair => pair.Key).Select(pair => pair.Value).Append(token));
        byte[] hash = HMACSHA512.HashData(Encoding.UTF8.GetBytes(Data.publicKey), Encoding.UTF8.GetBytes(text));
        return request.Headers.Authorization.ToString() == Convert.ToHexString(hash).ToLowerInvariant() ? user : null;
    }

    IResult Decrypt(string crypt)
    {
        FileRow file = Data.files.FirstOrDefault(row => row.crypt == crypt);
        if (file == null) return Fail(404, "crypte inconnu : " + crypt);
        Console.WriteLine("decrypt: " + crypt + " -> " + file.name + "|" + file.id);
        return Results.Json(new { datas = Array.Empty<object>(), decrypte = file.name + "|" + file.id });
    }

    IResult Lock(string id, Dictionary<string, string> parameters)
    {
        if (!Data.files.Any(row => row.id == id)) return Fail(404, "fichier inconnu : " + id);
        Locks.Enqueue((id, parameters));
        Console.WriteLine("lock: file " + id + " by user " + parameters.GetValueOrDefault("editing_user_id") + " at " + parameters.GetValueOrDefault("editing_date"));
        return Results.Json(new { datas = Array.Empty<object>() });
    }

    IResult Save(string id, IFormFile upload)
    {
        FileRow file = Data.files.FirstOrDefault(row => row.id == id);
        if (file == null || upload == null) return Fail(404, "fichier inconnu ou absent : " + id);
        string path = Path.Combine(Storage, id, Path.GetFileName(file.name));
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Written aside and moved in place, so that a reader sees the old bytes or the new ones.
        using (FileStream stream = File.Create(path + ".part")) upload.CopyTo(stream);
        File.Move(path + ".part", path, true);
        Console.WriteLine("upload: file " + id + " (" + upload.FileName + ", " + upload.ContentType + ", " + upload.Length + " bytes) stored at " + path);
        return Results.Json(new { datas = Array.Empty<object>() });
    }

    object UserObject(UserRow user) => new { user.id, user.user_email, user.prenom, user.nom, user_api_token = tokens[user.id] };

    static IResult Reply(object datum) => Results.Json(new { datas = new[] { datum } });

    static IResult Fail(int status, string message)
    {
        Console.WriteLine("refused (" + status + "): " + message);
        return Results.Json(new { error = new { code = status.ToString(), message } }, statusCode: status);
    }
}
