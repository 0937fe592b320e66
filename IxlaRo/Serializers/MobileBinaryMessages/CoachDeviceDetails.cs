/*
 * Converts a coach's device details to and from a byte layout whose offsets come from the
 * CoachDetailByteOrder enum. Decoding reads a core block unconditionally, then three further
 * blocks only when the buffer reaches each length threshold measured from the group id start,
 * leaving defaults otherwise. Encoding always writes every block into one buffer ending at the
 * has-owner byte, putting zeros where optional objects are null. Both sides share unit conventions
 * that must stay in step: timeouts as whole seconds, the build string as up to four bytes,
 * permission flags as two 16-byte halves, and the API as an index.
 */
using System;
using SoldeVo;
using SoldeVo.Enums;
using IxlaRo.helpers;
using IxlaRo.MessagingStack;
using IxlaRo.MessagingStack.MessageData;
using IxsaTec.Settings;
using static SoldeVo.Enums.Coach;

namespace IxlaRo.Serializers.MobileBinaryMessages
{
    public static class CoachDeviceDetails
    {
        /// <summary>
        /// Callers must accept partial results from short messages: an empty group id and API,
        /// zeroed software data, and no internet, permission or owner values assigned.
        /// </summary>
        public static CoachDeviceInformation DecodeBinary(byte[] bytes)
        {
            CoachDeviceInformation cdi = new CoachDeviceInformation();
            // CoachApi and GroupId start empty and are overwritten only when the buffer reaches
            // the first optional block.
            cdi.CoachApi = string.Empty;
            // The fields before the length checks are read unconditionally, so a short buffer
            // throws rather than decoding partially.
            cdi.CoachId = BinaryParserHelper.GetGuidFromArrayAsString(bytes, (int)Enums.CoachDetailByteOrder.CoachIdStart);
            cdi.CoachName = BinaryParserHelper.GetStringFromArray(bytes, (int)Enums.CoachDetailByteOrder.CoachNameStart, 
                                                                    (int)Enums.StringSizes.SmallString);
            // Any byte value is cast straight to the enum, so values with no named member pass
            // through unchanged.
            cdi.ConfigurationState = (CoachConfigState)bytes[(int)Enums.CoachDetailByteOrder.ConfigStateStart];
            cdi.GroupId = string.Empty;
            cdi.HomePageId = System.BitConverter.ToInt32(bytes, (int)Enums.CoachDetailByteOrder.HomePageStart);
            cdi.MajorMPV = bytes[(int)Enums.CoachDetailByteOrder.MajorStart];
            cdi.MinorMPV = bytes[(int)Enums.CoachDetailByteOrder.MinorStart];
            // Read as a signed 16-bit value to match the encoder's short cast, so a passcode of
            // 40000 comes back as -25536.
            cdi.Passcode = System.BitConverter.ToInt16(bytes, (int)Enums.CoachDetailByteOrder.PasscodeStart);
            byte[] lowerBytes = new byte[16];
            // The first 16 permission bytes sit at the fixed start; any upper 16 are further on
            // and appended later.
            Array.Copy(bytes, (int)Enums.CoachDetailByteOrder.PermissionFlagsStart, lowerBytes, 0, 16);
            cdi.VisibilityFlags = BinaryParserHelper.GetVisibilityListFromArray(lowerBytes);
            // Software fields default to zero and empty notes; only the first optional block
            // overwrites them, and release notes are never read from the message.
            cdi.SoftwareInformation = new SoftwareInformation();
            cdi.SoftwareInformation.Configuration = 0;
            cdi.SoftwareInformation.Id = 0;
            cdi.SoftwareInformation.SoftwareReleaseNotes = string.Empty;
            cdi.SoftwareInformation.SoftwareUpdateNumber = 0;
            cdi.SoftwareInformation.Version = 0;
            // Timeouts are sent as whole seconds in one byte each and expanded to milliseconds, so
            // 30 becomes 30000.
            cdi.TimeoutTimers = new System.Collections.Generic.List<int>()
            {
                bytes[(int)Enums.CoachDetailByteOrder.Timeout1Start] * 1000,
                bytes[(int)Enums.CoachDetailByteOrder.Timeout2Start] * 1000,
                bytes[(int)Enums.CoachDetailByteOrder.Timeout3Start] * 1000,
                bytes[(int)Enums.CoachDetailByteOrder.Timeout4Start] * 1000
            };
            // Unlike the timeouts, the lockout byte is kept as sent with no scaling, matching the
            // encoder, which casts the first lockout value straight to a byte.
            cdi.LockoutTimers = new System.Collections.Generic.List<int>()
            {
                bytes[(int)Enums.CoachDetailByteOrder.LockoutStart]
            };
            cdi.System = new DesignStudioSystem();
            cdi.System.Name = string.Empty;
            // The system name is never carried; only id, version and configuration are read, as
            // 32-bit integers.
            cdi.System.Id = System.BitConverter.ToInt32(bytes, (int)Enums.CoachDetailByteOrder.SystemStart);
            cdi.System.Version = System.BitConverter.ToInt32(bytes, (int)Enums.CoachDetailByteOrder.SystemVersionStart);
            cdi.System.Configuration = System.BitConverter.ToInt32(bytes, (int)Enums.CoachDetailByteOrder.SystemConfigurationStart);

            cdi.CoachType = bytes[(int)Enums.CoachDetailByteOrder.CoachTypeStart];
            // The base build string comes from three bytes, so bytes 2, 10 and 7 give "2.10.7".
            cdi.CoachBuild = $"{ bytes[(int)Enums.CoachDetailByteOrder.CoachBuildMajorStart]}.{bytes[(int)Enums.CoachDetailByteOrder.CoachBuildMinorStart]}.{bytes[(int)Enums.CoachDetailByteOrder.CoachBuildMicroStart]}";

            // Older coaches send shorter messages; each length step below unlocks a later block of
            // fields, with defaults set above otherwise.
            if (bytes.Length >= (int)Enums.CoachDetailByteOrder.GroupIDStart + 23)
            {
                cdi.GroupId = BinaryParserHelper.GetGuidFromArrayAsString(bytes, (int)Enums.CoachDetailByteOrder.GroupIDStart);
                // Only this coach type adds a fourth build number, for example 1.2.3 becoming
                // 1.2.3.4.
                if (cdi.CoachType == (byte)CoachType.InitialTouch)
                {
                    cdi.CoachBuild += $".{bytes[(int)Enums.CoachDetailByteOrder.CoachBuildSubMinorVersion]}";
                }
                // The software id is read as a signed 16-bit value, mirroring the encoder's short
                // cast; version, configuration and update number are one byte each.
                cdi.SoftwareInformation.Id = System.BitConverter.ToInt16(bytes, (int)Enums.CoachDetailByteOrder.SoftwareIdStart);
                cdi.SoftwareInformation.Version = bytes[(int)Enums.CoachDetailByteOrder.SoftwareVersionStart];
                cdi.SoftwareInformation.Configuration = bytes[(int)Enums.CoachDetailByteOrder.SoftwareConfigurationStart];
                cdi.SoftwareInformation.SoftwareUpdateNumber = bytes[(int)Enums.CoachDetailByteOrder.SoftwareUpdateNumberStart];
                int apiType = bytes[(int)Enums.CoachDetailByteOrder.APIIndexStart];
                // The API is sent as an index and mapped back to a URL through global
                // configuration.
                cdi.CoachApi = GlobalConfig.ApiUrl(apiType);
            }
            // This threshold is 16 bytes past the previous one, exactly the size of the upper
            // permission half read below.
            if (bytes.Length >= (int)Enums.CoachDetailByteOrder.GroupIDStart + 39)
            {
                byte[] upperBytes = new byte[16];
                // The upper 16 permission bytes follow 23 bytes after the group id start, that is,
                // after the group and software fields.
                Array.Copy(bytes, (int)Enums.CoachDetailByteOrder.GroupIDStart + 23, upperBytes, 0, 16);
                // The upper list is appended after the lower one, keeping lower-half entries
                // first, in the same order as the 32-byte array the encoder splits.
                cdi.VisibilityFlags.AddRange(BinaryParserHelper.GetVisibilityListFromArray(upperBytes));
            }
            // The 49 threshold is ten bytes past the previous one, matching the four-byte IP,
            // four-byte port and two flag bytes read in this block.
            if (bytes.Length >= (int)Enums.CoachDetailByteOrder.GroupIDStart + 49)
            {
                cdi.InternetInformation = new InternetInformation()
                {
                    IpAddress = MessageSerializer.DecodeIpAddress(bytes, (int)Enums.CoachDetailByteOrder.UnderIpStart),
                    Port = System.BitConverter.ToInt32(bytes, (int)Enums.CoachDetailByteOrder.UnderPortStart)
                };
                // Both permission flags come from one byte, each tested with its own mask, so
                // other bits in that byte are ignored.
                cdi.UserPermissions = new UserPermissions()
                {
                    HasVideoAccess = (bytes[(int)Enums.CoachDetailByteOrder.UnderPermissions] & (byte)Enums.CoachDetailFlags.CanViewCameras) != 0,
                    IsOwner = (bytes[(int)Enums.CoachDetailByteOrder.UnderPermissions] & (byte)Enums.CoachDetailFlags.IsOwner) != 0
                };
                // HasOwner is read from a separate byte and assigned only here, so shorter
                // messages leave it unassigned.
                cdi.HasOwner = (bytes[(int)Enums.CoachDetailByteOrder.UnderHasOwnerField] & (byte)Enums.CoachDetailFlags.HasOwner) != 0;
            }

            return cdi;
        }

        /// <summary>
        /// Returns null for a null input; otherwise CoachId, TimeoutTimers, LockoutTimers, System
        /// and CoachBuild are used without null checks, and an invalid CoachId string makes the
        /// Guid constructor throw.
        /// </summary>
        public static byte[] EncodeBinary(CoachDeviceInformation deviceInfo)
        {
            byte[] lengthPayload = null;

            if (deviceInfo != null)
            {
                // The buffer always spans up to the has-owner byte, so the full layout is sent
                // even when optional parts are null.
                lengthPayload = new byte[(int)Enums.CoachDetailByteOrder.UnderHasOwnerField + 1];
                // 1-16 == CoachId
                System.Guid coachId = new System.Guid(deviceInfo.CoachId);
                coachId.ToByteArray().CopyTo(lengthPayload, (int)Enums.CoachDetailByteOrder.CoachIdStart);
                // 17-48 == CoachName
                byte[] coachName = BinaryParserHelper.GetStringAsBytesWithSize(deviceInfo.CoachName,
                                                                                            (int)Enums.StringSizes.SmallString);
                // The name is written at the fixed SmallString width, the same width the decoder
                // reads back.
                coachName.CopyTo(lengthPayload, (int)Enums.CoachDetailByteOrder.CoachNameStart);
                // 49 == ConfigurationState
                lengthPayload[(int)Enums.CoachDetailByteOrder.ConfigStateStart] = (byte)deviceInfo.ConfigurationState;
                // 50-53 == HomePageId
                System.BitConverter.GetBytes(deviceInfo.HomePageId).CopyTo(lengthPayload, (int)Enums.CoachDetailByteOrder.HomePageStart);
                // 54 == Major MPV
                lengthPayload[(int)Enums.CoachDetailByteOrder.MajorStart] = (byte)deviceInfo.MajorMPV;
                // 55 == Minor MPV
                lengthPayload[(int)Enums.CoachDetailByteOrder.MinorStart] = (byte)deviceInfo.MinorMPV;
                // 56-57 == Passcode
                System.BitConverter.GetBytes((short)deviceInfo.Passcode).CopyTo(lengthPayload, (int)Enums.CoachDetailByteOrder.PasscodeStart);
                // 58-73 and 118-133 == Permission flags
                byte[] visibilityBytes = BinaryParserHelper.GetArrayFromVisibilityList(deviceInfo.VisibilityFlags, 32);
                // The 32-byte flag array is split: its first 16 bytes go to the permission start
                // and its last 16 to offset 118.
                Array.Copy(visibilityBytes, 0, lengthPayload, (int)Enums.CoachDetailByteOrder.PermissionFlagsStart, 16);
                // Offset 118 is a literal here, while the decoder finds this half at GroupIDStart
                // + 23; both must name the same position for the flags to round-trip.
                Array.Copy(visibilityBytes, 16, lengthPayload, 118, 16);
                // 74-77 Timeout 1 - 4
                System.Collections.Generic.List<byte> scaledTimeouts = new System.Collections.Generic.List<byte>();
                foreach (int timeout in deviceInfo.TimeoutTimers)
                {
                    // Milliseconds become whole seconds truncated to a byte, so values of 256
                    // seconds or more wrap; at least four timeouts and one lockout are required.
                    scaledTimeouts.Add((byte)(timeout / 1000));
                }
                // Only the first four entries are sent; any further timeouts are dropped.
                lengthPayload[(int)Enums.CoachDetailByteOrder.Timeout1Start] = scaledTimeouts[0];
                lengthPayload[(int)Enums.CoachDetailByteOrder.Timeout2Start] = scaledTimeouts[1];
                lengthPayload[(int)Enums.CoachDetailByteOrder.Timeout3Start] = scaledTimeouts[2];
                lengthPayload[(int)Enums.CoachDetailByteOrder.Timeout4Start] = scaledTimeouts[3];
                // 78 Lockout timeouts
                lengthPayload[(int)Enums.CoachDetailByteOrder.LockoutStart] = (byte)deviceInfo.LockoutTimers[0];
                // 79-82 System Id
                System.BitConverter.GetBytes(deviceInfo.System.Id).CopyTo(lengthPayload, (int)Enums.CoachDetailByteOrder.SystemStart);
                // 83-86 System Version
                System.BitConverter.GetBytes(deviceInfo.System.Version).CopyTo(lengthPayload, (int)Enums.CoachDetailByteOrder.SystemVersionStart);
                // 87-90 System Configuration
                System.BitConverter.GetBytes(deviceInfo.System.Configuration).CopyTo(lengthPayload, (int)Enums.CoachDetailByteOrder.SystemConfigurationStart);
                // 91 Coach Type
                lengthPayload[(int)Enums.CoachDetailByteOrder.CoachTypeStart] = (byte)deviceInfo.CoachType;
                //92-94 Coach Major, Minor, Micro
                string[] versionParts = deviceInfo.CoachBuild.Split('.');
                // The build string is split on dots into four numbers, with missing parts set to
                // zero, so "2.5" gives 2, 5, 0, 0; a non-integer part makes int.Parse throw, and
                // parts after the fourth are ignored.
                int[] versionInts = new int[4];
                for (int i = 0; i < 4; i++)
                {
                    if (i < versionParts.Length)
                        versionInts[i] = int.Parse(versionParts[i]);
                    else
                        versionInts[i] = 0;
                }
                // Each part is cast to a byte, so a part of 300 is sent as 44.
                lengthPayload[(int)Enums.CoachDetailByteOrder.CoachBuildMajorStart] = (byte)versionInts[0];
                lengthPayload[(int)Enums.CoachDetailByteOrder.CoachBuildMinorStart] = (byte)versionInts[1];
                lengthPayload[(int)Enums.CoachDetailByteOrder.CoachBuildMicroStart] = (byte)versionInts[2];
                // 95-110 Group ID
                // An older coach's short details carry no group id (empty); it is written as zeros.
                System.Guid groupId = string.IsNullOrEmpty(deviceInfo.GroupId) ? System.Guid.Empty : new System.Guid(deviceInfo.GroupId);
                groupId.ToByteArray().CopyTo(lengthPayload, (int)Enums.CoachDetailByteOrder.GroupIDStart);
                // 111 Coach sub-minor version
                lengthPayload[(int)Enums.CoachDetailByteOrder.CoachBuildSubMinorVersion] = (byte)versionInts[3];
                // 112-116 software information
                if (deviceInfo.SoftwareInformation != null)
                {
                    // The id is narrowed to 16 bits and the rest to one byte each; with null
                    // software information these bytes stay zero, because a new byte array starts
                    // zeroed.
                    System.BitConverter.GetBytes((short)deviceInfo.SoftwareInformation.Id).CopyTo(lengthPayload, (int)Enums.CoachDetailByteOrder.SoftwareIdStart);
                    lengthPayload[(int)Enums.CoachDetailByteOrder.SoftwareVersionStart] = (byte)deviceInfo.SoftwareInformation.Version;
                    lengthPayload[(int)Enums.CoachDetailByteOrder.SoftwareConfigurationStart] = (byte)deviceInfo.SoftwareInformation.Configuration;
                    lengthPayload[(int)Enums.CoachDetailByteOrder.SoftwareUpdateNumberStart] = (byte)deviceInfo.SoftwareInformation.SoftwareUpdateNumber;
                }
                // 117
                lengthPayload[(int)Enums.CoachDetailByteOrder.APIIndexStart] = (byte)GlobalConfig.ApiType();
                // 134-137
                byte[] ipBytes = (deviceInfo.InternetInformation?.IpAddress != null && deviceInfo.InternetInformation.IpAddress.Length == 4) ? deviceInfo.InternetInformation.IpAddress : new byte[4];
                // An IP address that is missing or not exactly four bytes is sent as 0.0.0.0.
                ipBytes.CopyTo(lengthPayload, (int)Enums.CoachDetailByteOrder.UnderIpStart);
                // 138-141
                int port = deviceInfo.InternetInformation == null ? 0 : deviceInfo.InternetInformation.Port;
                // The port is zero when internet information is null.
                System.BitConverter.GetBytes(port).CopyTo(lengthPayload, (int)Enums.CoachDetailByteOrder.UnderPortStart);
                // 142 - user permisions
                lengthPayload[(int)Enums.CoachDetailByteOrder.UnderPermissions] = 0;
                if (deviceInfo.UserPermissions != null)
                {
                    // The byte is the sum of the chosen flag values, and the decoder tests each
                    // flag by mask, so the two flags must occupy separate bits.
                    lengthPayload[(int)Enums.CoachDetailByteOrder.UnderPermissions] =
                        (byte)((deviceInfo.UserPermissions.HasVideoAccess ? (byte)Enums.CoachDetailFlags.CanViewCameras : (byte)0) +
                                (deviceInfo.UserPermissions.IsOwner ? (byte)Enums.CoachDetailFlags.IsOwner : (byte)0));
                }
                // 143 - is owner set
                lengthPayload[(int)Enums.CoachDetailByteOrder.UnderHasOwnerField] = 0;
                // Both null and false send zero, so the receiver cannot tell unset from false.
                if (deviceInfo.HasOwner.HasValue)
                {
                    // A true value writes the HasOwner flag value, which is what the decoder masks
                    // for.
                    lengthPayload[(int)Enums.CoachDetailByteOrder.UnderHasOwnerField] = (byte)(deviceInfo.HasOwner.Value ? (byte)Enums.CoachDetailFlags.HasOwner : (byte)0);
                }
            }

            // Null only when deviceInfo was null; otherwise the buffer length is fixed whatever
            // the content.
            return lengthPayload;
        }
    }
}
