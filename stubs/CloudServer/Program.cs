// Stand-in for the app's cloud backend REST API (GlobalConfig.WebRoot): the /token password grant,
// the signed-in user's information, the account calls, the coach UI download, coach details and
// links, system, manufacturer and video converter lists, and the update files, on loopback only.
// Usage: CloudServer [--urls http://127.0.0.1:PORT] [--data DIR]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using IxlaRo.MessagingStack.MessageData;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SoldeVo;

namespace CloudServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string url = "http://127.0.0.1:5080";
            string dataDir = Path.Combine(AppContext.BaseDirectory, "CloudServerData");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--urls") url = args[i + 1];
                else if (args[i] == "--data") dataDir = args[i + 1];
            }
            WebApplication app = Start(url, dataDir);
            Console.WriteLine($"CloudServer listening on {string.Join(", ", app.Urls)}");
            app.WaitForShutdown();
        }

        /// <summary>Starts the server on the loopback port of url (0 picks a free one; app.Urls
        /// tells it) with the data in dataDir. Stop it with StopAsync/DisposeAsync.</summary>
        public static WebApplication Start(string url, string dataDir)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            // Only the port of url is used, and the server listens on the loopback address
            // whatever host the URL names. ASP.NET Core's own --urls option binds the host given
            // in the URL instead.
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, new Uri(url).Port));
            WebApplication app = builder.Build();
            UpdateFiles.Write(dataDir);
            Map(app, new Store(dataDir));
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        static IResult Json(object value, int status = 200) =>
            Results.Text(JsonConvert.SerializeObject(value), "application/json", Encoding.UTF8, status);

        static IResult Invalid(Dictionary<string, string[]> modelState) =>
            Json(new { Message = "The request is invalid.", ModelState = modelState }, 400);

        static async Task<T> Body<T>(HttpRequest request)
        {
            using var reader = new StreamReader(request.Body);
            return JsonConvert.DeserializeObject<T>(await reader.ReadToEndAsync());
        }

        static IResult FileOr404(Store store, string name, string contentType)
        {
            string path = store.DataFile(name);
            return path == null ? Results.NotFound() : Results.Bytes(File.ReadAllBytes(path), contentType);
        }

        static Dictionary<int, string> Folders(IEnumerable<SystemEntry> systems) =>
            systems.ToDictionary(s => s.Id, s => string.Join("\r\n", s.Folders));

        static void Map(WebApplication app, Store store)
        {
            // SoftwareUpdates//?id= comes with two slashes; routing matches the path with one.
            app.Use((context, next) =>
            {
                context.Request.Path = new PathString(Regex.Replace(context.Request.Path.Value ?? "", "//+", "/"));
                return next(context);
            });
            app.UseRouting();
            RelayHub.Map(app, store);

            app.MapPost("/token", async (HttpRequest request) =>
            {
                if (!request.HasFormContentType)
                {
                    return Json(new { error = "invalid_request" }, 400);
                }
                var form = await request.ReadFormAsync();
                if (form["grant_type"] != "password")
                {
                    return Json(new { error = "unsupported_grant_type" }, 400);
                }
                var token = store.SignIn(form["username"], form["password"]);
                return token == null
                    ? Json(new { error = "invalid_grant", error_description = "The user name or password is incorrect." }, 400)
                    : Json(token);
            });

            app.MapPost("/api/Account/Register", async (HttpRequest request) =>
            {
                var errors = store.Register(await Body<UserProfile>(request));
                return errors.Count == 0 ? Results.Ok() : Invalid(errors);
            });

            // The reset mail itself is not sent.
            app.MapPost("/api/Account/ForgotPassword", (string email) =>
                store.IsRegistered(email) ? Results.Ok() : Invalid(new Dictionary<string, string[]> { ["email"] = new[] { "No account uses this email address." } }));

            // Everything else needs a bearer token from /token.
            var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
            {
                string header = context.HttpContext.Request.Headers.Authorization;
                User user = header != null && header.StartsWith("Bearer ") ? store.UserForToken(header.Substring(7)) : null;
                if (user == null)
                {
                    return Results.Unauthorized();
                }
                context.HttpContext.Items[typeof(User)] = user;
                return await next(context);
            });
            User Caller(HttpContext context) => (User)context.Items[typeof(User)];

            api.MapGet("/user/information", (HttpContext context) =>
            {
                User user = Caller(context);
                return Json(new Dictionary<string, string>
                {
                    ["UserName"] = user.UserName,
                    ["Role"] = user.Role ?? "",
                    ["FirstName"] = user.FirstName ?? "",
                    ["LastName"] = user.LastName ?? "",
                    ["UserId"] = user.UserId
                });
            });

            api.MapPost("/Account/EditProfile", async (HttpContext context) =>
            {
                var errors = store.EditProfile(Caller(context), await Body<UserProfile>(context.Request));
                return errors.Count == 0 ? Results.Ok() : Invalid(errors);
            });

            api.MapPost("/Account/RemoveProfile", (HttpContext context, string email) =>
                store.RemoveProfile(Caller(context), email) ? Results.Ok()
                    : Invalid(new Dictionary<string, string[]> { ["email"] = new[] { "Only your own profile can be removed." } }));

            api.MapGet("/Coach/GetMobileUI", (int systemId) =>
            {
                byte[] ui = store.MobileUI(systemId);
                return ui == null ? Results.NotFound() : Results.Bytes(ui, "application/json");
            });

            api.MapPost("/Coach/UpdateCoachDetails", async (HttpRequest request) =>
            {
                store.Keep(await Body<Coach>(request));
                return Results.Ok();
            });

            api.MapPost("/Coach/UpdateCoachLinks", async (HttpRequest request) =>
            {
                store.Keep(await Body<CoachLinkInformation>(request));
                return Results.Ok();
            });

            api.MapGet("/System/GetSystemInfo/{id:int}", (int id) =>
            {
                SystemEntry system = store.Systems.FirstOrDefault(s => s.Id == id);
                return system == null ? Results.NotFound()
                    : Json(new SystemInfo { Id = system.Id, Name = system.Name, Version = system.Version, Configuration = system.Configuration });
            });

            api.MapGet("/Manufacturer", () => Json(store.Manufacturers.Select(m => new { m.Name, m.Id })));

            api.MapGet("/Manufacturer/AssociatedSystemsWithFolders", (int id) =>
                Json(Folders(store.Manufacturers.Where(m => m.Id == id).SelectMany(m => m.Systems))));

            api.MapGet("/Manufacturer/SystemsWithFolders", () => Json(Folders(store.Systems)));

            api.MapGet("/Video/Index", () => FileOr404(store, "video.json", "application/json"));

            // Update data: updates/coachtype-<type>.json (in data/), updates/software-<id>.zip,
            // updates/files-<systemId>.zip, updates/btom-<systemId>.bin (written by UpdateFiles).
            api.MapGet("/SoftwareUpdates/ByCoachV2", (string id, int coachType) =>
                Results.Text(UpdateFiles.SoftwareFor(store, id, coachType), "application/json"));

            api.MapGet("/SoftwareUpdates", (int id) => FileOr404(store, $"updates/software-{id}.zip", "application/zip"));

            api.MapGet("/Images/Files", (int systemId) => FileOr404(store, $"updates/files-{systemId}.zip", "application/zip"));

            api.MapGet("/Coach/GetBTOMSystem", (int systemId) => FileOr404(store, $"updates/btom-{systemId}.bin", "application/octet-stream"));
        }
    }
}
