// Stand-in for the app's cloud backend (its data side): the accounts, bearer tokens and coach records
// kept in memory, and the sample data read from the data folder (users.json, manufacturers.json,
// video.json, ui/<systemId>.json, updates/).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using IxlaRo;
using IxlaRo.MessagingStack.MessageData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SoldeVo;
using FileInfo = IxlaRo.MessagingStack.MessageData.FileInfo;

namespace CloudServer
{
    public class User
    {
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Role { get; set; }
    }

    public class Manufacturer
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public List<SystemEntry> Systems { get; set; } = new List<SystemEntry>();
    }

    /// <summary>A coach system: its info (System/GetSystemInfo) and its folder paths
    /// (manufacturer\year\model\option).</summary>
    public class SystemEntry
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Version { get; set; }
        public int Configuration { get; set; }
        public List<string> Folders { get; set; } = new List<string>();
    }

    public class Store
    {
        public static readonly TimeSpan TokenLifetime = TimeSpan.FromDays(1);
        // A 1x1 transparent PNG, served for every image file the sample UI names.
        static readonly byte[] BlankPng = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGNgAAIAAAUAAXpeqz8AAAAASUVORK5CYII=");

        readonly object gate = new object();
        readonly List<User> users;
        readonly Dictionary<string, (string UserId, DateTime Expires)> tokens = new Dictionary<string, (string, DateTime)>();
        public readonly string DataDir;
        public readonly List<Manufacturer> Manufacturers;
        public readonly Dictionary<string, Coach> Coaches = new Dictionary<string, Coach>();
        public readonly Dictionary<string, CoachLinkInformation> CoachLinks = new Dictionary<string, CoachLinkInformation>();

        public Store(string dataDir)
        {
            DataDir = dataDir;
            users = Read<List<User>>("users.json");
            Manufacturers = Read<List<Manufacturer>>("manufacturers.json");
        }

        T Read<T>(string name) => JsonConvert.DeserializeObject<T>(File.ReadAllText(Path.Combine(DataDir, name)));

        /// <summary>The path of a data file, or null when it does not exist.</summary>
        public string DataFile(string name)
        {
            string path = Path.Combine(DataDir, name);
            return File.Exists(path) ? path : null;
        }

        public IEnumerable<SystemEntry> Systems => Manufacturers.SelectMany(m => m.Systems);

        User Find(string userName) => users.FirstOrDefault(u => string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase));

        /// <summary>The password grant: a new token for a registered user with the right password, else null.</summary>
        public Dictionary<string, object> SignIn(string userName, string password)
        {
            lock (gate)
            {
                User user = Find(userName);
                if (user == null || user.Password != password)
                {
                    return null;
                }
                string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                DateTimeOffset issued = DateTimeOffset.UtcNow;
                DateTimeOffset expires = issued + TokenLifetime;
                tokens[token] = (user.UserId, expires.UtcDateTime);
                return new Dictionary<string, object>
                {
                    ["access_token"] = token,
                    ["token_type"] = "bearer",
                    ["expires_in"] = (long)TokenLifetime.TotalSeconds,
                    ["userName"] = user.UserName,
                    [".issued"] = issued.ToString("o"),
                    [".expires"] = expires.ToString("o")
                };
            }
        }

        /// <summary>The user a bearer token was issued to, while it is unexpired and the user exists.</summary>
        public User UserForToken(string token)
        {
            lock (gate)
            {
                if (token == null || !tokens.TryGetValue(token, out var entry) || entry.Expires <= DateTime.UtcNow)
                {
                    return null;
                }
                return users.FirstOrDefault(u => u.UserId == entry.UserId);
            }
        }

        /// <summary>Adds an account; returns the validation errors by field (empty on success).</summary>
        public Dictionary<string, string[]> Register(UserProfile profile)
        {
            lock (gate)
            {
                var errors = new Dictionary<string, string[]>();
                if (string.IsNullOrWhiteSpace(profile?.UserName))
                {
                    errors["model.UserName"] = new[] { "The Email field is required." };
                }
                else if (Find(profile.UserName) != null)
                {
                    errors[""] = new[] { $"Email '{profile.UserName}' is already taken." };
                }
                if (string.IsNullOrEmpty(profile?.Password))
                {
                    errors["model.Password"] = new[] { "The Password field is required." };
                }
                if (errors.Count == 0)
                {
                    users.Add(new User
                    {
                        UserId = Guid.NewGuid().ToString(),
                        UserName = profile.UserName,
                        Password = profile.Password,
                        FirstName = profile.FirstName,
                        LastName = profile.LastName,
                        Role = "User"
                    });
                }
                return errors;
            }
        }

        public bool IsRegistered(string userName)
        {
            lock (gate)
            {
                return Find(userName) != null;
            }
        }

        /// <summary>Changes the user's names, e-mail and (given the current one) password; returns
        /// the validation errors by field (empty on success).</summary>
        public Dictionary<string, string[]> EditProfile(User user, UserProfile profile)
        {
            lock (gate)
            {
                var errors = new Dictionary<string, string[]>();
                if (!string.IsNullOrEmpty(profile.NewPassword) && profile.Password != user.Password)
                {
                    errors["model.Password"] = new[] { "Incorrect password." };
                }
                User holder = string.IsNullOrWhiteSpace(profile.UserName) ? null : Find(profile.UserName);
                if (holder != null && holder != user)
                {
                    errors["model.UserName"] = new[] { $"Email '{profile.UserName}' is already taken." };
                }
                if (errors.Count == 0)
                {
                    user.FirstName = profile.FirstName ?? user.FirstName;
                    user.LastName = profile.LastName ?? user.LastName;
                    if (!string.IsNullOrWhiteSpace(profile.UserName))
                    {
                        user.UserName = profile.UserName;
                    }
                    if (!string.IsNullOrEmpty(profile.NewPassword))
                    {
                        user.Password = profile.NewPassword;
                    }
                }
                return errors;
            }
        }

        /// <summary>Removes the signed-in user's own account (named by its e-mail) and its tokens.</summary>
        public bool RemoveProfile(User user, string email)
        {
            lock (gate)
            {
                if (!string.Equals(user.UserName, email, StringComparison.OrdinalIgnoreCase) || !users.Remove(user))
                {
                    return false;
                }
                foreach (string token in tokens.Where(t => t.Value.UserId == user.UserId).Select(t => t.Key).ToList())
                {
                    tokens.Remove(token);
                }
                return true;
            }
        }

        public void Keep(Coach coach)
        {
            lock (gate)
            {
                Coaches[coach.CoachId ?? ""] = coach;
            }
        }

        public void Keep(CoachLinkInformation links)
        {
            lock (gate)
            {
                CoachLinks[links.coachId ?? ""] = links;
            }
        }

        /// <summary>The coach UI of a system, as Coach/GetMobileUI sends it: ui/<systemId>.json's pages
        /// (each as its page JSON text, keyed by page id) and a blank PNG for every image file they
        /// name, written with the project's MessageSerializer. Null when the system has no UI.</summary>
        public byte[] MobileUI(int systemId)
        {
            string path = DataFile(Path.Combine("ui", systemId + ".json"));
            if (path == null)
            {
                return null;
            }
            JObject ui = JObject.Parse(File.ReadAllText(path));
            var images = new FileCollection();
            foreach (string name in ui.Descendants().OfType<JProperty>().Where(p => p.Name == "FileName").Select(p => (string)p.Value).Distinct())
            {
                images.Files.Add(new FileInfo(name, BlankPng));
            }
            SystemEntry system = Systems.FirstOrDefault(s => s.Id == systemId);
            var data = new UpdateData
            {
                UIId = (int)ui["UIId"],
                BootPageId = (int)ui["BootPageId"],
                IdSetupPageId = (int)ui["IdSetupPageId"],
                FeatureCodePageId = (int)ui["FeatureCodePageId"],
                Pages = ui["Pages"].ToDictionary(p => (int)p["Id"], p => p.ToString(Formatting.None)),
                Images = images,
                System = system == null ? null : new DesignStudioSystem { Id = system.Id, Name = system.Name, Version = system.Version, Configuration = system.Configuration }
            };
            return MessageSerializer.SerializeObject(data);
        }
    }
}
