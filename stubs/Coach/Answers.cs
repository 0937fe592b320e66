// Stands in for a coach device (plain stand-in): what the coach keeps in memory (name, users,
// networks, cameras, widget values, service mode) and how it answers each message the app sends,
// read and written with the project's own serializers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DrataTra;
using IxlaRo;
using IxlaRo.ConfigurationItems;
using IxlaRo.MessagingStack;
using IxlaRo.MessagingStack.MessageData;
using IxlaRo.Serializers;
using IxsaTec.Settings;
using Newtonsoft.Json.Linq;
using SoldeVo;
using SoldeVo.Enums;
using MessageTypes = IxlaRo.MessagingStack.MessagingEnums.MessageTypes;

namespace Coach
{
    public partial class CoachDevice
    {
        private const string Build = "1.0.0";
        private const int Owner = (int)CoachEnums.CoachRoles.Owner;
        private const int Guest = (int)CoachEnums.CoachRoles.Guest;
        // The ACAM button actions (camera 1 to 15), as the app's ButtonWidgetViewModel numbers them.
        private const int AcamActionStart = 65489;
        private const int AcamActionEnd = 65503;
        private static readonly List<int> Timeouts = new List<int> { 30000, 60000, 90000, 120000 };
        private static readonly List<int> Lockouts = new List<int> { 1 };

        private readonly CoachOptions options;
        private readonly string coachId;
        private readonly string groupId;
        private string name;
        private CoachConfigState state;
        private int systemId;
        private int uiId;
        private int homePageId = 1;
        private readonly List<UserProfile> users = new List<UserProfile>();
        private DateTime pairingUntil = DateTime.MinValue;
        private DateTime? serviceUntil;
        private readonly List<NetworkInfo> networks = new List<NetworkInfo>();
        private readonly Dictionary<string, string> networkPasswords = new Dictionary<string, string>();
        private List<CameraInformation> cameras = new List<CameraInformation>();
        private readonly Dictionary<int, Widget> widgets = new Dictionary<int, Widget>();
        /// <summary>The widget visibility flags: four banks of 64, all shown at first.</summary>
        private readonly List<bool> visibility = Enumerable.Repeat(true, 256).ToList();

        private class Widget
        {
            public int Id;
            public int PageId;
            public int Type;            // BaseWidgetTypeId when the UI is known: 1 button, 2 numeric, 3 graph, 5 overlay; 0 unknown
            public int ActionOrPage;
            public int Visible = 1;
            public int Value;
            public bool On;
            public bool Pressed;
            public DateTime? HeartbeatDue;
        }

        public CoachDevice(CoachOptions options)
        {
            if (options.Type < 1 || options.Type > 3)
            {
                throw new ArgumentException("The coach type is 1 (Pi), 2 (Btom) or 3 (BtomPlus).");
            }
            if (!IsValidName(options.Name))
            {
                throw new ArgumentException("The coach name must match ^\\d{2}-.+-\\d+ in at most 15 characters.");
            }
            this.options = options;
            mainService = MainServices[options.Type - 1];
            name = options.Name;
            coachId = GuidOf("coach " + options.Name);
            groupId = GuidOf("group " + options.Name);
            state = options.Configured ? CoachConfigState.Configured : CoachConfigState.NotConfigured;
            systemId = options.SystemId;
            LoadUi();

            // The Wi-Fi networks in the coach's reach; a configured coach is on the first one. It
            // remembers one more, out of reach.
            AddNetwork("CoachNet", "coach1234", 80, options.Configured);
            AddNetwork("Workshop", "shop5678", 55, false);
            AddNetwork("Guest", "", 30, false);
            AddNetwork("Depot", "depot4321", 0, false, remembered: true);
        }

        public static bool IsValidName(string name)
        {
            return name != null && name.Length <= 15 && Regex.IsMatch(name, @"^\d{2}-.+-\d+");
        }

        private static string GuidOf(string text)
        {
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).ToString();
            }
        }

        private void AddNetwork(string ssid, string password, uint strength, bool connected, bool remembered = false)
        {
            networks.Add(new NetworkInfo { Name = ssid, Strength = strength, Available = strength > 0, Remembered = connected || remembered, Connected = connected });
            networkPasswords[ssid] = password;
        }

        /// <summary>Reads the system's pages from UiFolder/&lt;systemId&gt;.json, when there is one, to know its widgets.</summary>
        private void LoadUi()
        {
            widgets.Clear();
            uiId = systemId;
            var file = options.UiFolder == null ? null : Path.Combine(options.UiFolder, systemId + ".json");
            if (file == null || !File.Exists(file))
            {
                return;
            }
            var ui = JObject.Parse(File.ReadAllText(file));
            uiId = (int?)ui["UIId"] ?? systemId;
            homePageId = (int?)ui["BootPageId"] ?? homePageId;
            foreach (var widget in ui["Pages"].SelectMany(page => page["BaseWidgets"]))
            {
                var type = (int)widget["BaseWidgetTypeId"];
                if (type == 1 || type == 2 || type == 3 || type == 5)
                {
                    widgets[(int)widget["Id"]] = new Widget { Id = (int)widget["Id"], PageId = (int)widget["PageId"], Type = type, ActionOrPage = (int?)widget["actionOrPage"] ?? 0, Visible = (int?)widget["visible"] ?? 1 };
                }
            }
        }

        private static T Read<T>(Message message)
        {
            return message.Data == null ? default(T) : MessageSerializer.DeserializeObject<T>(message.Data);
        }

        private static string ReadString(Message message)
        {
            return message.Data == null ? "" : MessageSerializer.DeserializeString(message.Data).TrimEnd('\0');
        }

        private UserProfile FindUser(string userId)
        {
            return users.FirstOrDefault(u => Guid.TryParse(u.UserId, out var a) && Guid.TryParse(userId, out var b) && a == b);
        }

        private void Handle(Link link, byte[] bytes)
        {
            var message = link.Serializer.ReadMessage(bytes);
            if (message == null)
            {
                return;
            }
            Console.WriteLine("<- " + message.MessageType);
            lock (sync)
            {
                switch (message.MessageType)
                {
                    case MessageTypes.MobileDeviceDetails:
                        AnswerMobileDetails(link, Read<MobileDeviceInformation>(message));
                        break;
                    case MessageTypes.UpdateData:
                        var held = Read<UpdateData>(message);
                        // Silence means the phone's UI is the coach's.
                        if (held == null || held.UIId != uiId)
                        {
                            Send(link, new Message(MessageTypes.UpdateData, VersionCheck()));
                        }
                        break;
                    case MessageTypes.GetPageStatus:
                        Send(link, new Message(MessageTypes.PageStatus, PageStatusOf(Read<Query>(message).Id)));
                        break;
                    case MessageTypes.StateRequest:
                        var query = Read<Query>(message);
                        Send(link, new Message(MessageTypes.Command, StatusOf(WidgetFor(query.Id, query.ParentId))));
                        break;
                    case MessageTypes.Command:
                        AnswerCommand(link, Read<ActionCommand>(message));
                        break;
                    case MessageTypes.Heartbeat:
                        foreach (var id in Read<HashSet<int>>(message) ?? new HashSet<int>())
                        {
                            WidgetFor(id, 0).HeartbeatDue = DateTime.UtcNow.AddSeconds(3);
                        }
                        break;
                    case MessageTypes.CoachName:
                        var newName = ReadString(message);
                        var named = IsValidName(newName);
                        if (named)
                        {
                            name = newName;
                            state = state == CoachConfigState.NotConfigured ? CoachConfigState.Named : state;
                        }
                        Send(link, new Message(MessageTypes.CoachName, named));
                        break;
                    case MessageTypes.AvailableNetworks:
                        // A binary link carries a network list only as AvailableNetworkUpdate.
                        var listType = link.Serializer is BinaryBluetoothSerializer ? MessageTypes.AvailableNetworkUpdate : MessageTypes.AvailableNetworks;
                        Send(link, new Message(listType, networks.Select(Shown).ToList()));
                        break;
                    case MessageTypes.WifiNetwork:
                        AnswerManageNetwork(link, Read<NetworkInfo>(message));
                        break;
                    case MessageTypes.InternetInformation:
                        Send(link, new Message(MessageTypes.InternetInformation, Internet()));
                        break;
                    case MessageTypes.UsersRequest:
                        Send(link, new Message(MessageTypes.UsersRequest, new CoachLinkInformation { coachId = coachId, Users = users.ToList() }));
                        break;
                    case MessageTypes.PairingMode:
                        var pairing = Read<bool>(message);
                        pairingUntil = pairing ? DateTime.UtcNow.AddSeconds(60) : DateTime.MinValue;
                        Send(link, new Message(MessageTypes.PairingMode, pairing));
                        break;
                    case MessageTypes.MobileChangeUserRole:
                        var roleUpdate = Read<UserCoachRoleUpdate>(message);
                        AnswerPermissions(link, FindUser(roleUpdate.UserId), user => SetRole(user, roleUpdate.CoachRole));
                        break;
                    case MessageTypes.UserCoachPermissions:
                        var permissions = Read<UserPermissions>(message);
                        AnswerPermissions(link, FindUser(permissions.UserId), user =>
                        {
                            user.PermissionVideoAccess = permissions.HasVideoAccess;
                            if (permissions.IsOwner != (user.CoachRole == Owner))
                            {
                                SetRole(user, permissions.IsOwner ? Owner : Guest);
                            }
                        });
                        break;
                    case MessageTypes.RemoveLinkedUser:
                        var removed = FindUser(Read<UserProfile>(message)?.UserId);
                        users.Remove(removed);
                        break;
                    case MessageTypes.ServiceMode:
                        if (Read<ServiceModeData>(message)?.State == ServiceModeState.Enter)
                        {
                            serviceUntil = DateTime.Now.AddMinutes(30);
                        }
                        if (serviceUntil < DateTime.Now)
                        {
                            serviceUntil = null;
                        }
                        Send(link, new Message(MessageTypes.ServiceMode, serviceUntil == null
                            ? new ServiceModeData { State = ServiceModeState.Out }
                            : new ServiceModeData { State = ServiceModeState.In, Until = serviceUntil }));
                        break;
                    case MessageTypes.VbusUpdateStartRequest:
                        _ = UpdateVbusAsync(link);
                        break;
                    case MessageTypes.CameraConfiguration:
                        // With data it is the phone's new list; without, a request for the list.
                        if (message.Data != null)
                        {
                            cameras = Read<CameraConfigurationData>(message)?.Cameras ?? new List<CameraInformation>();
                        }
                        Send(link, new Message(MessageTypes.CameraConfiguration, new CameraConfigurationData { Cameras = cameras }));
                        break;
                    case MessageTypes.CoachSoftwareUpdate:
                        AnswerSoftwareUpdate(link, Read<SoftwareUpdate>(message));
                        break;
                    case MessageTypes.COACH_UPDATE:
                        _ = InstallSystemAsync(link, Read<CoachUpdate>(message)?.SystemId ?? systemId);
                        break;
                    case MessageTypes.RtuCommand:
                        Send(link, new Message(MessageTypes.LoadFeatureCode, FileLoadResult(ReadString(message))));
                        break;
                }
            }
        }

        /// <summary>
        /// A known user gets the coach's details. An unknown one is taken on while the coach has no
        /// users or is in pairing mode (as owner on a configured coach that has none), otherwise told
        /// it is not linked.
        /// </summary>
        private void AnswerMobileDetails(Link link, MobileDeviceInformation info)
        {
            var profile = info?.UserInfo;
            if (profile?.UserId != null)
            {
                var user = FindUser(profile.UserId);
                if (user == null)
                {
                    if (users.Count > 0 && DateTime.UtcNow > pairingUntil)
                    {
                        Send(link, new Message(MessageTypes.DeviceIsUnlinked, null));
                        return;
                    }
                    bool owner = state == CoachConfigState.Configured && !users.Any(u => u.CoachRole == Owner);
                    user = new UserProfile
                    {
                        UserId = profile.UserId,
                        FirstName = profile.FirstName,
                        LastName = profile.LastName,
                        UserName = profile.UserName,
                        CoachRole = owner ? Owner : Guest,
                        PermissionVideoAccess = owner
                    };
                    users.Add(user);
                }
                link.User = user;
            }

            Send(link, new Message(MessageTypes.CoachDeviceDetails, new CoachDeviceInformation
            {
                CoachId = coachId,
                GroupId = groupId,
                CoachName = name,
                ConfigurationState = state,
                CoachBuild = software?.Tag ?? Build,
                SoftwareInformation = software,
                CoachApi = GlobalConfig.ApiUrl(GlobalConfig.ApiType()),
                System = new DesignStudioSystem { Id = systemId },
                VisibilityFlags = visibility.ToList(),
                Passcode = options.Passcode,
                TimeoutTimers = Timeouts,
                LockoutTimers = Lockouts,
                HomePageId = homePageId,
                HasOwner = users.Any(u => u.CoachRole == Owner),
                CoachType = options.Type,
                MajorMPV = link.Serializer.GetMajorMPV(),
                MinorMPV = link.Serializer.GetMinorMPV(),
                UserPermissions = link.User == null ? null : PermissionsOf(link.User),
                InternetInformation = Internet()
            }));
            // The binary details carry the LAN address but not whether the coach is on a network.
            Send(link, new Message(MessageTypes.InternetInformation, Internet()));
        }

        private UpdateData VersionCheck()
        {
            return new UpdateData { System = new DesignStudioSystem { Id = systemId }, SoftwareInformation = software, TimeoutTimers = Timeouts, LockoutTimers = Lockouts };
        }

        private InternetInformation Internet()
        {
            var connected = networks.FirstOrDefault(n => n.Connected);
            return new InternetInformation
            {
                InterentConnected = connected != null,
                IpAddress = IPAddress.Loopback.GetAddressBytes(),
                Port = LanPort,
                WifiName = connected?.Name
            };
        }

        private static UserPermissions PermissionsOf(UserProfile user)
        {
            return new UserPermissions { UserId = user.UserId, HasVideoAccess = user.PermissionVideoAccess, IsOwner = user.CoachRole == Owner };
        }

        private void SetRole(UserProfile user, int role)
        {
            if (role == Owner)
            {
                foreach (var other in users.Where(u => u.CoachRole == Owner))
                {
                    other.CoachRole = Guest;
                }
            }
            user.CoachRole = role;
        }

        private void AnswerPermissions(Link link, UserProfile user, Action<UserProfile> change)
        {
            if (user != null)
            {
                change(user);
                Send(link, new Message(MessageTypes.RoleChangedConfirmation, PermissionsOf(user)));
            }
        }

        private Widget WidgetFor(int id, int pageId)
        {
            if (!widgets.TryGetValue(id, out var widget))
            {
                widgets[id] = widget = new Widget { Id = id, PageId = pageId };
            }
            if (widget.PageId == 0)
            {
                widget.PageId = pageId;
            }
            return widget;
        }

        private static ActionCommand StatusOf(Widget widget)
        {
            return new ActionCommand
            {
                MobileCommand = ActionCommand.Action.RequestStatus,
                Id = widget.Id,
                PageId = widget.PageId,
                Value = widget.Value,
                On = widget.On,
                IsPressed = widget.Pressed
            };
        }

        private PageStatus PageStatusOf(int pageId)
        {
            var status = new PageStatus { PageId = pageId };
            foreach (var widget in widgets.Values.Where(w => w.PageId == pageId).OrderBy(w => w.Id))
            {
                status.AddCommand(StatusOf(widget));
            }
            return status;
        }

        /// <summary>
        /// A press toggles a button and counts up the numeric widgets on its page; a set value is
        /// kept; an ACAM press switches the video to its camera; a configuration widget flips a
        /// visibility flag. The page's status follows.
        /// </summary>
        private void AnswerCommand(Link link, ActionCommand command)
        {
            var widget = WidgetFor(command.Id, command.PageId);
            switch (command.MobileCommand)
            {
                case ActionCommand.Action.PressOrRelease:
                case ActionCommand.Action.JCmd:
                    widget.Pressed = command.IsPressed;
                    widget.HeartbeatDue = null;
                    if (command.IsPressed)
                    {
                        widget.On = !widget.On;
                        foreach (var numeric in widgets.Values.Where(w => w.Type == 2 && w.PageId == widget.PageId))
                        {
                            numeric.Value++;
                        }
                    }
                    break;
                case ActionCommand.Action.SetValue:
                    widget.Value = command.Value;
                    break;
                case ActionCommand.Action.ACAM:
                    foreach (var acam in widgets.Values.Where(w => IsAcam(w) && w.PageId == widget.PageId))
                    {
                        acam.On = false;
                    }
                    widget.On = true;
                    Send(link, new Message(MessageTypes.VideoAvailable, VideoOf(widget)));
                    break;
                case ActionCommand.Action.HoldSwitchHeartBeat:
                    widget.Pressed = true;
                    return;
                case ActionCommand.Action.PageConfig:
                    // A configuration widget flips the visibility flag its "visible" names (ids 0-63,
                    // 256-319, 512-575, 768-831 are the four banks) and tells the phone the flags.
                    int flag = widget.Visible % 256 < 64 && widget.Visible < 1024 ? widget.Visible / 256 * 64 + widget.Visible % 256 : -1;
                    if (flag >= 0)
                    {
                        visibility[flag] = !visibility[flag];
                    }
                    Send(link, new Message(MessageTypes.WidgetVisibility, new WidgetVisibilityDetails { VisibilityFlags = visibility.ToList() }));
                    return;
                case ActionCommand.Action.RequestStatus:
                    Send(link, new Message(MessageTypes.Command, StatusOf(widget)));
                    return;
                default:
                    return;
            }
            Send(link, new Message(MessageTypes.PageStatus, PageStatusOf(widget.PageId)));
        }

        private static bool IsAcam(Widget widget)
        {
            return widget.ActionOrPage >= AcamActionStart && widget.ActionOrPage <= AcamActionEnd;
        }

        private VideoInformation VideoOf(Widget widget)
        {
            int number = IsAcam(widget) ? widget.ActionOrPage - AcamActionStart + 1 : 1;
            var camera = cameras.FirstOrDefault(c => c.Action == CameraInformation.ACAM_PREFIX + number);
            return new VideoInformation
            {
                CameraNumber = (byte)number,
                CameraName = camera?.Name ?? "",
                Available = camera != null,
                Url = camera == null ? "" : !string.IsNullOrEmpty(camera.URL) ? camera.URL : string.Format("{0}://{1}:{2}/{3}", camera.Protocol, camera.Ip, camera.Port, camera.StreamName)
            };
        }

        /// <summary>A button held with heartbeats (every second) is let go when they stop.</summary>
        private void ReleaseWidgetsWithoutHeartbeat()
        {
            lock (sync)
            {
                foreach (var widget in widgets.Values.Where(w => w.Pressed && w.HeartbeatDue < DateTime.UtcNow))
                {
                    widget.Pressed = false;
                    widget.HeartbeatDue = null;
                    Send(current, new Message(MessageTypes.Command, StatusOf(widget)));
                }
            }
        }

        private static NetworkInfo Shown(NetworkInfo network)
        {
            return new NetworkInfo { Name = network.Name, Strength = network.Strength, Available = network.Available, Remembered = network.Remembered, Connected = network.Connected, Action = network.Action };
        }

        /// <summary>
        /// Connect joins a network in reach when the password is right (a remembered one needs none)
        /// and leaves the one it was on; forget drops it. The answer is the network's new state.
        /// </summary>
        private void AnswerManageNetwork(Link link, NetworkInfo request)
        {
            var network = networks.FirstOrDefault(n => n.Name == request.Name);
            bool wasConnected = network?.Connected ?? false;
            if (network != null && request.Action == NetworkInfo.NetworkAction.Forget)
            {
                network.Remembered = false;
                network.Connected = false;
            }
            else if (network != null && network.Available)
            {
                var password = string.IsNullOrEmpty(request.Password) && network.Remembered ? networkPasswords[network.Name] : request.Password ?? "";
                if (password == networkPasswords[network.Name])
                {
                    networks.ForEach(n => n.Connected = false);
                    network.Connected = true;
                    network.Remembered = true;
                    state = state == CoachConfigState.Named ? CoachConfigState.Connected : state;
                }
            }

            var result = network == null ? new NetworkInfo { Name = request.Name } : Shown(network);
            result.Action = request.Action;
            Send(link, new Message(MessageTypes.ConnectionResult, result));
            if (network != null && (network.Connected || wasConnected))
            {
                Send(link, new Message(MessageTypes.InternetInformation, Internet()));
            }
            if (network != null && network.Connected && !wasConnected)
            {
                _ = ReachServerAsync(link);
            }
        }

        /// <summary>A coach that has joined a network reaches the cloud a moment later and says so.</summary>
        private async Task ReachServerAsync(Link link)
        {
            await Task.Delay(2000).ConfigureAwait(false);
            Send(link, new Message(MessageTypes.Notification, new Notification { Title = ApplicationMessages.ServerConnectedTitle, OkText = "Ok" }));
        }

        private async Task UpdateVbusAsync(Link link)
        {
            Send(link, new Message(MessageTypes.Processing, new Processing { IsDone = false, Message = ApplicationMessages.ProcessingMessage }));
            await Task.Delay(2000).ConfigureAwait(false);
            Send(link, new Message(MessageTypes.Processing, new Processing { IsDone = true }));
        }

        /// <summary>"fload 1 n" loads memory map n, "fload 2 n" feature code n; 136 is a wrong file type, 129 a file not found.</summary>
        private static int FileLoadResult(string command)
        {
            var parts = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3 || parts[0] != "fload" || (parts[1] != "1" && parts[1] != "2"))
            {
                return 136;
            }
            return int.TryParse(parts[2], out var number) && number >= 0 ? 0 : 129;
        }
    }
}
