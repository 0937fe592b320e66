/*
 * Round-trips each binary message type through BinaryBluetoothSerializer. Trip writes a Message to
 * a byte frame with one serializer instance and reads it back with a fresh one, so only the bytes
 * pass between writer and reader. Each test checks the frame's length and the bytes at fixed
 * offsets. It then turns the read message's Data back into the expected type and compares it field
 * by field. Where a test checks the first byte, that byte is the message type's code, and a
 * message with null data is written as that byte alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IxlaRo;
using IxlaRo.ConfigurationItems;
using IxlaRo.MessagingStack;
using IxlaRo.MessagingStack.MessageData;
using IxlaRo.Serializers;
using SoldeVo;
using SoldeVo.Enums;
using Xunit;
using T = IxlaRo.MessagingStack.MessagingEnums.MessageTypes;

namespace IxsaRia.Tests
{
    // Each frame is written by one serializer and read by another, as phone and coach do; the app's
    // names for the types (aliases) are used so a wrong alias lands in the wrong binary case.
    public class BinaryMessageTests
    {
        /// <summary>
        /// Both the frame and the parsed message come back, so one call lets a test check the raw
        /// layout and the read result.
        /// </summary>
        static (byte[] frame, Message back) Trip(T type, object data)
        {
            var frame = new BinaryBluetoothSerializer().WriteMessage(new Message(type, data));
            return (frame, new BinaryBluetoothSerializer().ReadMessage(frame));
        }

        /// <summary>
        /// The read message's Data goes through MessageSerializer to give a typed object, and the
        /// tests compare that object rather than the raw Data.
        /// </summary>
        static X Data<X>(Message m) => MessageSerializer.DeserializeObject<X>(m.Data);
        /// <summary>
        /// Fixed-width text fields are padded with zeros, so trailing NULs are trimmed: "home" in a
        /// 32-byte field reads back as "home".
        /// </summary>
        static string Ascii(byte[] f, int at, int len) => Encoding.ASCII.GetString(f, at, len).TrimEnd('\0');
        /// <summary>
        /// These are fresh GUID strings for each run, shared by every test in the class. One test
        /// checks G2 as the 16 raw bytes of its Guid inside the frame.
        /// </summary>
        static readonly string G1 = Guid.NewGuid().ToString(), G2 = Guid.NewGuid().ToString(), G3 = Guid.NewGuid().ToString();

        [Fact]
        public void CoachDetailsIs144BytesAtTheCommentedOffsetsAndRoundTrips()
        {
            // There are 256 flags with every third one set (0, 3, 6, ...), so the pattern shows
            // whether each flag keeps its place.
            var flags = Enumerable.Range(0, 256).Select(i => i % 3 == 0).ToList();
            var cdi = new CoachDeviceInformation
            {
                CoachId = G1, GroupId = G2, CoachName = "23-COACH-7", ConfigurationState = CoachConfigState.Configured,
                HomePageId = 70000, MajorMPV = 1, MinorMPV = 1, Passcode = 1234, VisibilityFlags = flags,
                TimeoutTimers = new List<int> { 30000, 60000, 90000, 120000 }, LockoutTimers = new List<int> { 5 },
                System = new DesignStudioSystem { Id = 555, Version = 6, Configuration = 7 }, CoachType = 2, CoachBuild = "1.2.3",
                SoftwareInformation = new SoftwareInformation { Id = 300, Version = 4, Configuration = 5, SoftwareUpdateNumber = 6 },
                InternetInformation = new InternetInformation { IpAddress = new byte[] { 127, 0, 0, 1 }, Port = 8080 },
                UserPermissions = new UserPermissions { HasVideoAccess = true, IsOwner = true }, HasOwner = true,
            };
            var (f, back) = Trip(T.CoachDeviceDetails, cdi);

            Assert.Equal(144, f.Length);
            Assert.Equal(11, f[0]);
            Assert.Equal("23-COACH-7", Ascii(f, 17, 32));
            Assert.Equal(3, f[49]);
            // The timeouts of 30000 to 120000 land as 30, 60, 90 and 120, one byte each, so they
            // are written divided by 1000. The lockout 5 is written as 5, and the read side gives
            // back the original values.
            Assert.Equal(new byte[] { 30, 60, 90, 120, 5 }, f.Skip(74).Take(5));
            Assert.Equal(555, BitConverter.ToInt32(f, 79));
            Assert.Equal(new byte[] { 2, 1, 2, 3 }, f.Skip(91).Take(4));
            // The group id is stored as the 16 bytes of its Guid, in the order new Guid(byte[])
            // reads them.
            Assert.Equal(new Guid(G2), new Guid(f.Skip(95).Take(16).ToArray()));
            // The port is a four-byte Int32 at offset 138.
            Assert.Equal(8080, BitConverter.ToInt32(f, 138));
            Assert.Equal(new byte[] { 3, 1 }, f.Skip(142).Take(2));

            Assert.Equal(T.CoachDeviceDetails, back.MessageType);
            var r = Data<CoachDeviceInformation>(back);
            // Tuples compare element by element, so one assert covers all the header fields.
            Assert.Equal((G1, G2, "23-COACH-7", CoachConfigState.Configured, 70000, 1, 1, 1234),
                (r.CoachId, r.GroupId, r.CoachName, r.ConfigurationState, r.HomePageId, r.MajorMPV, r.MinorMPV, r.Passcode));
            Assert.Equal(flags, r.VisibilityFlags);
            Assert.Equal(cdi.TimeoutTimers, r.TimeoutTimers);
            Assert.Equal(cdi.LockoutTimers, r.LockoutTimers);
            Assert.Equal((555, 6, 7, 2, "1.2.3"), (r.System.Id, r.System.Version, r.System.Configuration, r.CoachType, r.CoachBuild));
            Assert.Equal((300, 4, 5, 6), (r.SoftwareInformation.Id, r.SoftwareInformation.Version, r.SoftwareInformation.Configuration, r.SoftwareInformation.SoftwareUpdateNumber));
            Assert.Equal(new byte[] { 127, 0, 0, 1 }, r.InternetInformation.IpAddress);
            Assert.Equal(8080, r.InternetInformation.Port);
            Assert.True(r.UserPermissions.HasVideoAccess && r.UserPermissions.IsOwner && r.HasOwner == true);

            // An older coach's details carry no group id; they encode with zeros there.
            cdi.GroupId = string.Empty;
            Assert.Equal(new byte[16], Trip(T.CoachDeviceDetails, cdi).frame.Skip(95).Take(16));
        }

        [Fact]
        public void MobileDetailsIs181BytesAndRoundTripsWithoutThePassword()
        {
            // A password is set only to show that it never reaches the frame; the read side does
            // not assert it.
            var info = new MobileDeviceInformation
            {
                MobileDeviceId = G3, Reconnect = true, MajorMPV = 1, MinorMPV = 1,
                UserInfo = new UserProfile { UserId = G1, FirstName = "Ann", LastName = "Lee", UserName = "ann@example.test", Password = "secret", CoachRole = 2 },
            };
            var (f, back) = Trip(T.MobileDeviceDetails, info);

            Assert.Equal(181, f.Length);
            Assert.Equal(14, f[0]);
            // The user name sits in a 64-byte field at offset 81.
            Assert.Equal("ann@example.test", Ascii(f, 81, 64));
            Assert.Equal(new byte[] { 2, 1, 1, 1 }, f.Skip(145).Take(4));
            // The whole frame, read as ASCII, must not contain the password text.
            Assert.DoesNotContain("secret", Encoding.ASCII.GetString(f));

            var r = Data<MobileDeviceInformation>(back);
            Assert.Equal((G3, true, 1, 1), (r.MobileDeviceId, r.Reconnect, r.MajorMPV, r.MinorMPV));
            Assert.Equal((G1, "Ann", "Lee", "ann@example.test", 2), (r.UserInfo.UserId, r.UserInfo.FirstName, r.UserInfo.LastName, r.UserInfo.UserName, r.UserInfo.CoachRole));
        }

        [Fact]
        public void WidgetVisibilityOfMoreThan128WidgetsKeepsEveryFlag()
        {
            // There are 200 flags with every seventh one set, which is more than 128 bits can
            // hold.
            var flags = Enumerable.Range(0, 200).Select(i => i % 7 == 0).ToList();
            var (f, back) = Trip(T.WidgetVisibility, new WidgetVisibilityDetails { VisibilityFlags = flags });

            // The frame is 33 bytes: the type byte plus 32 bytes, room for 256 flags at 8 per
            // byte. The read list is cut to the 200 sent before comparing.
            Assert.Equal(33, f.Length);
            Assert.Equal(flags, Data<WidgetVisibilityDetails>(back).VisibilityFlags.Take(200));
        }

        [Fact]
        public void VersionCheckCarriesTheUiIdOrTheSystemWithTimers()
        {
            var (f, back) = Trip(T.UpdateData, new UpdateData { UIId = 4242 });
            // 4242 is 0x1092, so the UI id follows the type byte 7 as four little-endian bytes:
            // 0x92, 0x10, 0, 0.
            Assert.Equal(new byte[] { 7, 0x92, 0x10, 0, 0 }, f);
            Assert.Equal(4242, Data<UpdateData>(back).UIId);

            // With no UI id, the system and the timers are sent instead, and this frame comes to
            // 10 bytes.
            var ud = new UpdateData { System = new DesignStudioSystem { Id = 99 }, TimeoutTimers = new List<int> { 1000, 2000, 3000, 4000 }, LockoutTimers = new List<int> { 9 } };
            (f, back) = Trip(T.UpdateData, ud);
            Assert.Equal(10, f.Length);
            var r = Data<UpdateData>(back);
            Assert.Equal(99, r.System.Id);
            Assert.Equal(ud.TimeoutTimers, r.TimeoutTimers);
            Assert.Equal(ud.LockoutTimers, r.LockoutTimers);

            (f, back) = Trip(T.UpdateData, null);
            // Null data gives the type byte alone, and reading that frame back gives null Data.
            Assert.Equal(new byte[] { 7 }, f);
            Assert.Null(back.Data);
        }

        [Fact]
        public void CommandAndPageStatusCarryEveryWidgetField()
        {
            // Every flag except IsSliding and Fault is set, and Value is negative, so the read
            // shows the sign and which flags stay false.
            var ac = new ActionCommand { MobileCommand = ActionCommand.Action.HoldSwitchHeartBeat, Value = -3, Id = 17, PageId = 5, IsPressed = true, On = true };
            var (f, back) = Trip(T.Command, ac);
            Assert.Equal(16, f.Length);
            Assert.Equal(new byte[] { 0, 4 }, f.Take(2));
            var c = Data<ActionCommand>(back);
            Assert.Equal((ActionCommand.Action.HoldSwitchHeartBeat, -3, 17, 5, true, false, true, false), (c.MobileCommand, c.Value, c.Id, c.PageId, c.IsPressed, c.IsSliding, c.On, c.Fault));

            var page = new PageStatus { PageId = 8 };
            // The commands carry no PageId of their own; the read gives each one the page's 8, as
            // the last assert checks.
            page.AddCommand(new ActionCommand { Id = 1, Value = 300, MobileCommand = ActionCommand.Action.SetValue, IsSliding = true, Fault = true });
            page.AddCommand(new ActionCommand { Id = 2, Value = 0, MobileCommand = ActionCommand.Action.ToggleEnable, IsPressed = true });
            (f, back) = Trip(T.PageStatus, page);
            // The frame is one type byte, then 4 bytes before the records, then 7 bytes per
            // command: 19 bytes for two.
            Assert.Equal(1 + 4 + 2 * 7, f.Length);
            // The first record's value, 300, is a two-byte Int16 stored 4 bytes into the record.
            Assert.Equal(300, BitConverter.ToInt16(f, 5 + 4));
            // Byte 6 of the first record must equal 0x15 for a command with IsSliding and Fault
            // set.
            Assert.Equal(0x15, f[5 + 6]);
            var cmds = Data<PageStatus>(back).GetCommands();
            Assert.Equal(new[] { (1, 300, ActionCommand.Action.SetValue, false, true, true), (2, 0, ActionCommand.Action.ToggleEnable, true, false, false) },
                cmds.Select(x => (x.Id, x.Value, x.MobileCommand, x.IsPressed, x.IsSliding, x.Fault)));
            Assert.All(cmds, x => Assert.Equal(8, x.PageId));
        }

        [Fact]
        public void LinkUpdateCarriesEveryUser()
        {
            var users = new[] { new UserProfile { UserId = G2, FirstName = "A", LastName = "B", UserName = "ab", CoachRole = 1, PermissionVideoAccess = true },
                                new UserProfile { UserId = G3, FirstName = "C", LastName = "D", UserName = "cd", CoachRole = 2 } };
            var (f, back) = Trip(T.UpdateCoachOwners, new CoachLinkInformation { coachId = G1, Users = users });

            // An 18-byte header is followed by 146 bytes per user, and byte 17 of the header holds
            // that record size.
            Assert.Equal(18 + 2 * 146, f.Length);
            Assert.Equal(146, f[17]);
            // The first record's user name starts 80 bytes into it, in a 64-byte field.
            Assert.Equal("ab", Ascii(f, 18 + 80, 64));
            var r = Data<CoachLinkInformation>(back);
            Assert.Equal(G1, r.coachId);
            Assert.Equal(users.Select(u => (u.UserId, u.FirstName, u.LastName, u.UserName, u.CoachRole, u.PermissionVideoAccess)),
                r.Users.Select(u => (u.UserId, u.FirstName, u.LastName, u.UserName, u.CoachRole, u.PermissionVideoAccess)));

            // A users request with null data is written as its type byte, 16, alone.
            Assert.Equal(new byte[] { 16 }, new BinaryBluetoothSerializer().WriteMessage(new Message(T.UsersRequest, null)));
        }

        [Fact]
        public void NetworkListAndConnectRoundTrip()
        {
            // "home" is only remembered while "cafe" is available and connected, with different
            // strengths, so each flag and value must land in the right record.
            var nets = new List<NetworkInfo> { new NetworkInfo { Name = "home", Remembered = true, Strength = 70 },
                                               new NetworkInfo { Name = "cafe", Available = true, Connected = true, Strength = 20 } };
            var (f, back) = Trip(T.AvailableNetworkUpdate, nets);
            // There are 8 bytes before the records, then 37 bytes per network: a 32-byte name and
            // 5 bytes more.
            Assert.Equal(8 + 2 * 37, f.Length);
            Assert.Equal("cafe", Ascii(f, 8 + 37, 32));
            // The byte just after cafe's name must read 6 for its set of fields.
            Assert.Equal(6, f[8 + 37 + 32]);
            Assert.Equal(nets.Select(n => (n.Name, n.Remembered, n.Available, n.Connected, n.Strength)),
                Data<List<NetworkInfo>>(back).Select(n => (n.Name, n.Remembered, n.Available, n.Connected, n.Strength)));

            // Both actions are sent, to show that the Action value survives the trip.
            foreach (var action in new[] { NetworkInfo.NetworkAction.Connect, NetworkInfo.NetworkAction.Forget })
            {
                var net = new NetworkInfo { Name = "home", Password = "pass word", Remembered = true, Connected = true, Strength = 55, Action = action };
                (f, back) = Trip(T.WifiNetwork, net);
                // A single network is 102 bytes: the name is 32 bytes from offset 1 and the
                // password 63 bytes from offset 39. The space in "pass word" is kept.
                Assert.Equal(102, f.Length);
                Assert.Equal(("home", "pass word"), (Ascii(f, 1, 32), Ascii(f, 39, 63)));
                var r = Data<NetworkInfo>(back);
                // Available was never set and reads back false, and Strength reads back as the
                // unsigned 55u.
                Assert.Equal(("home", "pass word", true, false, true, 55u, action), (r.Name, r.Password, r.Remembered, r.Available, r.Connected, r.Strength, r.Action));
            }
        }

        [Fact]
        public void CameraConfigurationRoundTripsItsRecords()
        {
            // The second camera uses CONVERTER_NAME as its action and an empty Ip, which must read
            // back as empty.
            var cams = new List<CameraInformation> {
                new CameraInformation { Id = 1, Action = "ACAM 3", Port = 554, ConfigurationId = 2, Name = "Dock", Ip = "cam1.local", StreamName = "main", URL = "rtsp://cam1.local/main", Protocol = "rtsp" },
                new CameraInformation { Id = 2, Action = CameraInformation.CONVERTER_NAME, Port = 80, ConfigurationId = 3, Name = "Rear", Ip = "", StreamName = "s", URL = "u", Protocol = "http" } };
            var (f, back) = Trip(T.CameraConfiguration, new CameraConfigurationData { Cameras = cams });

            // The camera count, 2, follows the type byte 38.
            Assert.Equal(new byte[] { 38, 2 }, f.Take(2));
            Assert.Equal(3, BitConverter.ToUInt16(f, 2 + 6));
            Assert.Equal(cams.Select(c => (c.Id, c.Action, c.Port, c.ConfigurationId, c.Name, c.Ip, c.StreamName, c.URL, c.Protocol)),
                Data<CameraConfigurationData>(back).Cameras.Select(c => (c.Id, c.Action, c.Port, c.ConfigurationId, c.Name, c.Ip, c.StreamName, c.URL, c.Protocol)));
            // A null camera configuration is written as the type byte alone.
            Assert.Equal(new byte[] { 38 }, Trip(T.CameraConfiguration, null).frame);
        }

        [Fact]
        public void NotificationAndProcessingTravelAsMapperCodes()
        {
            // The reader fills Title from the message code, a field the sender never set.
            var (f, back) = Trip(T.Notification, new Notification { Message = Notification.WifiRequiredMsg });
            Assert.Equal(new byte[] { 1, 0, 0, 0, 8 }, f);
            Assert.Equal(Notification.WifiRequiredTitle, Data<Notification>(back).Title);

            var p = new Processing { IsDone = false, Message = ApplicationMessages.UpdatingCoachMessage, Notification = new Notification { NotificationType = Notification.NotificationTypes.NoUIError } };
            (f, back) = Trip(T.Processing, p);
            // The type byte 8 is followed by six bytes for IsDone, the message and the
            // notification type.
            Assert.Equal(new byte[] { 8, 0, 0, 0, 0, 1, 3 }, f);
            var r = Data<Processing>(back);
            Assert.Equal((false, ApplicationMessages.UpdatingCoachMessage, Notification.NotificationTypes.NoUIError), (r.IsDone, r.Message, r.Notification.NotificationType));
        }

        [Fact]
        public void ServiceModeAndSoftwareUpdateRoundTrip()
        {
            var until = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            var (f, back) = Trip(T.ServiceMode, new ServiceModeData { State = ServiceModeState.Enter, Until = until });
            Assert.Equal(new byte[] { 44, 1 }, f.Take(2));
            // The frame is 10 bytes: the type byte 44, the state byte and 8 bytes for the time.
            Assert.Equal(10, f.Length);
            var s = Data<ServiceModeData>(back);
            // Until comes back with the same ticks, and DateTime equality ignores Kind.
            Assert.Equal((ServiceModeState.Enter, until), (s.State, s.Until.Value));

            var sw = new SoftwareUpdate { SoftwareInfo = new SoftwareInformation { Id = 300, Version = 2, Configuration = 3, SoftwareUpdateNumber = 4 } };
            (f, back) = Trip(T.CoachSoftwareUpdate, sw);
            // Id 300 is 0x012C, written low byte first in two bytes, followed by Version,
            // Configuration and SoftwareUpdateNumber at one byte each.
            Assert.Equal(new byte[] { 21, 0x2C, 0x01, 2, 3, 4 }, f);
            var i = Data<SoftwareUpdate>(back).SoftwareInfo;
            Assert.Equal((300, 2, 3, 4), (i.Id, i.Version, i.Configuration, i.SoftwareUpdateNumber));
        }
    }
}
