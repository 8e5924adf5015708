// Stand-in for the document server that the app signs into (it cannot be had here): the calls
// that PaperworkConnect and the pages' web views make, on loopback, with its data read on every
// request from the JSON file that the setting Data names (default: data.json beside it).
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Server
{
    public record User(string Name, string Password);
    public record WorkItem(string User, string Title, DateTime Created);
    public record Document(string User, string Title);
    public record Data(List<User> Users, List<WorkItem> WorkItems, List<Document> Documents);

    public static class DocumentServer
    {
        const string Cookie = "PwSession";
        const string NoSession = "Session could not be found";
        const string Version = "5.0 (stand-in)";

        public static void Main(string[] args) => Build(args).Run();

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            var app = builder.Build();
            var config = app.Configuration;
            var sessions = new ConcurrentDictionary<string, string>();

            Data Load() => JsonSerializer.Deserialize<Data>(File.ReadAllText(config["Data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json")),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            string UserOf(HttpRequest request) => sessions.GetValueOrDefault(request.Query["clientId"].ToString());

            app.MapGet("/Account/LoginSession", (HttpContext context, string loginname, string password) =>
            {
                var user = Load().Users.FirstOrDefault(u => u.Name == loginname);
                if (user == null || Decrypt(config, password) != user.Password)
                    return Results.Json("Kullanıcı adı veya şifre yanlış, tekrar deneyin.");
                var id = Guid.NewGuid().ToString("N");
                sessions[id] = user.Name;
                context.Response.Cookies.Append(Cookie, id);
                return Results.Json(id);
            });

            app.MapGet("/Account/IsAlive", () => Results.Json("Alive"));

            app.MapGet("/Account/LogOutOutlook", (HttpContext context) =>
            {
                sessions.TryRemove(context.Request.Cookies[Cookie] ?? "", out _);
                return Results.Json("OK");
            });

            app.MapGet("/UserInbox/GetWorkitemsCount", (HttpRequest request, string aWhere) =>
            {
                var user = UserOf(request);
                if (user == null)
                    return Results.Json(NoSession);
                var since = DateTime.ParseExact(aWhere, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                return Results.Json(Load().WorkItems.Count(w => w.User == user && w.Created >= since));
            });

            void Page(string route, string title, Func<Data, string, HttpRequest, string> body) =>
                app.MapGet(route, (HttpRequest request) =>
                {
                    var user = UserOf(request);
                    var text = user == null ? $"<p>{NoSession}</p>" : body(Load(), user, request);
                    return Results.Content($"<html><head><title>{title}</title></head><body><h1>{title}</h1>{text}</body></html>", "text/html; charset=utf-8");
                });

            Page("/Mobile/Inbox", "İşlerim", (data, user, _) => List("work items", data.WorkItems.Where(w => w.User == user).Select(w => $"{w.Title} ({w.Created:yyyy-MM-dd HH:mm})")));
            Page("/Mobile/Archive", "Belgeler", (data, user, _) => List("documents", data.Documents.Where(d => d.User == user).Select(d => d.Title)));
            Page("/Mobile/Report", "Raporlar", (data, user, _) =>
                $"<p>{user}: {data.WorkItems.Count(w => w.User == user)} work items, {data.Documents.Count(d => d.User == user)} documents</p>");
            Page("/Mobile/About", "Hakkında", (data, user, request) =>
                $"<p>User: {WebUtility.HtmlEncode(user)}</p><p>Server version: {Version}</p><p>App version: {WebUtility.HtmlEncode(request.Query["vers"])}</p>");
            return app;
        }

        static string List(string what, IEnumerable<string> lines)
        {
            var items = lines.ToList();
            return $"<p>{items.Count} {what}</p><ul>" + string.Concat(items.Select(i => $"<li>{WebUtility.HtmlEncode(i)}</li>")) + "</ul>";
        }

        /// <summary>
        /// The password comes as "_htmlSafe_" and the app's AES-256 encryption in Base64, with the
        /// key derived from the key, salt and iteration count in the settings.
        /// </summary>
        static string Decrypt(IConfiguration config, string password)
        {
            const string prefix = "_htmlSafe_";
            if (password == null || !password.StartsWith(prefix))
                return null;
            try
            {
                var bytes = Rfc2898DeriveBytes.Pbkdf2(config["AesKey"], Encoding.UTF8.GetBytes(config["Salt"]), int.Parse(config["Iterations"]), HashAlgorithmName.SHA1, 48);
                using var aes = Aes.Create();
                aes.Key = bytes[..32];
                aes.IV = bytes[32..];
                var clear = aes.DecryptCbc(Convert.FromBase64String(password[prefix.Length..]), aes.IV);
                return Encoding.UTF8.GetString(clear);
            }
            catch (FormatException) { return null; }
            catch (CryptographicException) { return null; }
        }
    }
}
