/*
 * Converts between Message objects and the binary Bluetooth wire format, switching on the message
 * type byte in each direction: ReadMessage turns a received byte array into a Message, and
 * WriteMessage turns a Message into a byte array. Most types are laid out at fixed offsets here.
 * Others are handed to per-type encoders and decoders, and outgoing payloads are first
 * deserialized from the bytes in Message.Data through MessageSerializer. The instance keeps state
 * across calls. Partial network-list packets wait in a dictionary until they are merged, and
 * LinkUpdate user records collect in a list, with a coach id, until a closing message releases
 * them. An outgoing LinkUpdate with no data resets that list and id, and ReadMessage returns null
 * whenever a frame yields nothing to pass up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxlaRo.Interfaces;
using IxlaRo.MessagingStack;
using SoldeVo;
using System.Text;
using IxlaRo.MessagingStack.MessageData;
using IxlaRo.Serializers.MobileBinaryMessages;
using Logging;
using IxlaRo.helpers;
using Newtonsoft.Json.Linq;

namespace IxlaRo.Serializers
{
    /// <summary>
    /// Serializer for the binary protocol. Multi-part network lists and LinkUpdate sequences are
    /// joined in this instance's fields, so one instance must see all the related incoming frames,
    /// in order.
    /// </summary>
    public class BinaryBluetoothSerializer : IBluetoothSerializer
    {
        /// <summary>
        /// User records from single-user LinkUpdate frames, collected until a LinkUpdate of another
        /// size emits them together with coachId. It is null before the first record and after each
        /// emit, and an outgoing LinkUpdate with null data sets it to an empty list.
        /// </summary>
        private List<UserProfile> userProfileList;

        /// <summary>
        /// Coach GUID string taken from a LinkUpdate that holds only the GUID, and reused when the
        /// collected users are emitted. An outgoing LinkUpdate with null data clears it to an empty
        /// string.
        /// </summary>
        private string coachId;

        /// <summary>
        /// Partial network lists keyed by the packet's Key. An entry stays until Merge reports the
        /// list complete, and is then removed.
        /// </summary>
        Dictionary<int, AvailableNetworkListPacket> AvailableNetworkListPackets = new Dictionary<int, AvailableNetworkListPacket>();

        /// <summary>
        /// Size in bytes of each user record in an outgoing LinkUpdate. It is also written into the
        /// frame as the chunk size, and a chunk of 146 or more makes the reader take the video
        /// permission byte.
        /// </summary>
        private readonly int UserInfoMessageLength = 146;

        /// <summary>
        /// JSON property names removed from a parsed copy of outgoing payloads before that copy is
        /// logged.
        /// </summary>
        private static string[] SensitiveJsonFields = { "Password", "NewPassword", "ConfirmPassword" };

        /// <summary>
        /// Major protocol version of this binary format, read from configuration.
        /// </summary>
        public int GetMajorMPV()
        {
            return IxlaRo.ConfigurationItems.MessageProtocolVersion.BinaryMajorVersion;
        }

        /// <summary>
        /// Minor counterpart of GetMajorMPV, read from the same configuration section.
        /// </summary>
        public int GetMinorMPV()
        {
            return IxlaRo.ConfigurationItems.MessageProtocolVersion.BinaryMinorVersion;
        }

        /// <summary>
        /// Builds a version 1.x notification from a type and a 16-bit flag word. Bits 0-1 choose
        /// the OK text, bits 2-3 the cancel text, bits 8-11 the title and bits 12-15 the message,
        /// and any unmapped code gives an empty string. Example: flags 0x2105 give Ok, Cancel,
        /// "Update in progress" and the NoUI message.
        /// </summary>
        private Notification TranslateNotification(Notification.NotificationTypes type, UInt16 flags)
        {
            //notifications are read in inverse from how they are written
            Notification notification = new Notification();
            notification.NotificationType = type;

            switch (flags&3)
            {
                case 1:
                    notification.OkText = "Ok";
                    break;
                case 2:
                    notification.OkText = "Yes";
                    break;
                // Codes 0 and 3 both land here, so the notification has no OK text.
                default:
                    notification.OkText = string.Empty;
                    break;
            }
            switch ((flags >> 2) & 3)
            {
                case 1:
                    notification.CancelText = "Cancel";
                    break;
                case 2:
                    notification.CancelText = "No";
                    break;
                default:
                    notification.CancelText = string.Empty;
                    break;
            }
            // Bits 4 to 7 are not read by any of these switches.
            switch ((flags >> 8) & 15)
            {
                case 1:
                    notification.Title = "Update in progress";
                    break;
                case 2:
                    notification.Title = "No UI";
                    break;
                case 3:
                    notification.Title = "Building UI";
                    break;
                case 4:
                    notification.Title = "Error";
                    break;
                default:
                    notification.Title = string.Empty;
                    break;
            }
            // Codes 1 to 3 take their text from ConfigurationItems.ApplicationMessages, and code 4
            // uses a fixed failure text.
            switch ((flags >> 12) & 15)
            {
                case 1:
                    notification.Message = ConfigurationItems.ApplicationMessages.UpdatingCoachMessage;
                    break;
                case 2:
                    notification.Message = ConfigurationItems.ApplicationMessages.NoUI;
                    break;
                case 3:
                    notification.Message = ConfigurationItems.ApplicationMessages.UploadingCoachMessage;
                    break;
                case 4:
                    notification.Message = "The firmware update failed.";
                    break;
                default:
                    notification.Message = string.Empty;
                    break;
            }
            return notification;
        }

        /// <summary>
        /// Decodes one received frame: logs it in hex, switches on its type byte and fills
        /// incomingMessage for the cases that yield data. Cases without a length check read fixed
        /// offsets and assume the array is long enough. Unhandled types, empty cases, unmatched
        /// sizes and intermediate parts of a multi-frame list all return null.
        /// </summary>
        public Message ReadMessage(byte[] serializedMessage)
        {
            Logger.Log("Incoming binary message (" + serializedMessage.Length.ToString() + " bytes) : ");
            // BitConverter.ToString renders the bytes as dash-separated hex pairs, e.g. 01-2A-FF.
            Logger.Log(BitConverter.ToString(serializedMessage));
            Message incomingMessage = null;

            // Byte values that match no listed type fall to the default case, which logs the first
            // byte and returns null.
            switch ((MessagingEnums.MessageTypes)serializedMessage[(Int32) SerializerIndices.MessageType])
            {
                case MessagingEnums.MessageTypes.Command:
                    byte[] commandBytes = new byte[15]; //A command is 15 bytes, the remaining bytes are padding to create a message that is the same size as all other messages
                    // Takes the 15 bytes after the type byte. A frame shorter than 16 bytes makes
                    // Array.Copy throw.
                    Array.Copy(serializedMessage, 1, commandBytes, 0, 15);
                    ActionCommand command_data = new ActionCommand();
                    command_data.DecodeBinary(commandBytes);

                    incomingMessage = new Message(MessagingEnums.MessageTypes.Command, command_data);
                    break;

                case MessagingEnums.MessageTypes.Notification:
                    Notification notification_data;
                    //Version 1.x notifications
                    if (serializedMessage.Length == 4)
                    {
                        // The two flag bytes are little-endian, with the second byte as the high
                        // half, so bytes 0x05, 0x21 make flags 0x2105.
                        UInt16 flags = serializedMessage[(Int32)SerializerIndices.DataStart + 1];
                        flags += (UInt16)(serializedMessage[(Int32)SerializerIndices.DataStart + 2] * 256);
                        notification_data = TranslateNotification((Notification.NotificationTypes)serializedMessage[(Int32)SerializerIndices.DataStart], flags);
                        incomingMessage = new Message(MessagingEnums.MessageTypes.Notification, notification_data);
                    }
                    //Version 2.0 Notifications
                    else if (serializedMessage.Length >= 5)
                    {
                        // Newer frames carry a single notification code at index 4, which
                        // NotificationMapper turns into a Notification. Lengths below 4 match
                        // neither branch, and the message stays null.
                        notification_data = NotificationMapper.CreateNotification(serializedMessage[4]);
                        incomingMessage = new Message(MessagingEnums.MessageTypes.Notification, notification_data);
                    }

                    // This runs even when neither length branch matched and nothing is passed up.
                    Logger.Log("Passing up: Notification");
                    break;

                case MessagingEnums.MessageTypes.PageView:
                    Query pv_data = new Query();
                    // BitConverter reads the four bytes in the platform's byte order, the same
                    // order WriteMessage uses with GetBytes.
                    pv_data.Id = BitConverter.ToInt32(serializedMessage, (Int32)SerializerIndices.DataStart);
                    incomingMessage = new Message(MessagingEnums.MessageTypes.PageView, pv_data);                       //Don't log
                    break;

                case MessagingEnums.MessageTypes.FolderStructure:
                    CoachUpdate fs_data = new CoachUpdate();
                    // Only the system id is carried, so the other CoachUpdate members keep their
                    // defaults.
                    fs_data.SystemId = BitConverter.ToInt32(serializedMessage, (Int32)SerializerIndices.DataStart);
                    
                    incomingMessage = new Message(MessagingEnums.MessageTypes.FolderStructure, fs_data);
                    break;

                // This type is not decoded, so null is returned.
                case MessagingEnums.MessageTypes.ImageInformation:
                    break;

                case MessagingEnums.MessageTypes.ProcessUpdate:
                    ProcessUpdate pu_data = new ProcessUpdate();
                    // The process type and the success flag sit at fixed indexes 1 and 2. Any
                    // nonzero success byte counts as true.
                    pu_data.Process = (ProcessUpdate.ProcessType)serializedMessage[1];
                    pu_data.Success = (serializedMessage[2] != 0);

                    incomingMessage = new Message(MessagingEnums.MessageTypes.ProcessUpdate, pu_data);
                    break;

                case MessagingEnums.MessageTypes.WidgetStatus:
                    Query wid_data = new Query();
                    // Id and ParentId are consecutive 32-bit integers after the type byte, in the
                    // same order WriteMessage writes them.
                    wid_data.Id = BitConverter.ToInt32(serializedMessage, (Int32)SerializerIndices.DataStart);
                    wid_data.ParentId = BitConverter.ToInt32(serializedMessage, (Int32)SerializerIndices.DataStart + 4);

                    incomingMessage = new Message(MessagingEnums.MessageTypes.WidgetStatus, wid_data);
                    //Don't log for now
                    break;

                case MessagingEnums.MessageTypes.VersionCheck:
                    // Three lengths are accepted: the type byte alone, which is a request with
                    // null data; plus 4 bytes, a legacy UI id; and plus 9 bytes, a system id, four
                    // timeouts and one lockout. Any other length logs an error and returns null.
                    if (serializedMessage.Length == (Int32) SerializerIndices.MessageTypeByteSize)
                    {
                        incomingMessage = new Message(MessagingEnums.MessageTypes.VersionCheck, null);
                    }
                    else if (serializedMessage.Length == (Int32)SerializerIndices.MessageTypeByteSize + 4)
                    {
                        UpdateData old_vc_data = new UpdateData();
                        // Only UIId is set, so System stays null. WriteMessage relies on a null
                        // System to pick this same 4-byte layout.
                        old_vc_data.UIId = BitConverter.ToInt32(serializedMessage, (Int32)SerializerIndices.DataStart);

                        incomingMessage = new Message
                        {
                            MessageType = MessagingEnums.MessageTypes.VersionCheck,
                            Data = MessageSerializer.SerializeObject(old_vc_data),
                        };
                        Logger.Log( "Passing up: VersionCheck");
                    }
                    else if (serializedMessage.Length == (Int32) SerializerIndices.MessageTypeByteSize + 9)
                    {
                        UpdateData vc_data = new UpdateData();
                        vc_data.System = new DesignStudioSystem();
                        vc_data.System.Id = BitConverter.ToInt32(serializedMessage, (Int32)SerializerIndices.DataStart);
                        List<int> timeouts = new List<int>();
                        // Timeout bytes are whole seconds scaled by 1000, so a byte of 30 becomes
                        // 30000. The order matches the timeouts[0..3] that WriteMessage writes.
                        timeouts.Add(serializedMessage[(Int32)SerializerIndices.DataStart + 4] * 1000);
                        timeouts.Add(serializedMessage[(Int32)SerializerIndices.DataStart + 5] * 1000);
                        timeouts.Add(serializedMessage[(Int32)SerializerIndices.DataStart + 6] * 1000);
                        timeouts.Add(serializedMessage[(Int32)SerializerIndices.DataStart + 7] * 1000);
                        vc_data.TimeoutTimers = timeouts;
                        List<int> lockoutTimers = new List<int>();
                        // The lockout byte is kept as it is, without the 1000 scale the timeouts
                        // get.
                        lockoutTimers.Add(serializedMessage[(Int32)SerializerIndices.DataStart + 8]);
                        vc_data.LockoutTimers = lockoutTimers;

                        incomingMessage = new Message
                        {
                            MessageType = MessagingEnums.MessageTypes.VersionCheck,
                            Data = MessageSerializer.SerializeObject(vc_data),
                        };
                        Logger.Log( "Passing up: VersionCheck");
                    }
                    else
                    {
                        Logger.Log( "Message is the wrong size!");
                    }
                    break;

                case MessagingEnums.MessageTypes.Processing:
                    Processing p_data = new Processing();
                    // Two layouts exist. Exactly 6 bytes is the older form with an inline
                    // notification, and 7 or more carries mapper codes. Shorter frames leave
                    // p_data at its defaults, but it is still passed up.
                    if (serializedMessage.Length == 6)
                    {
                        p_data.IsDone = serializedMessage[1] == 1;
                        // Byte 5 selects the status text, and codes other than 1 and 2 give an
                        // empty string.
                        switch (serializedMessage[5])
                        {
                            case 1:
                                p_data.Message = "Update in progress";
                                break;
                            case 2:
                                p_data.Message = "Update Failed!";
                                break;
                            default:
                                p_data.Message = string.Empty;
                                break;

                        }
                        // A finished process carries no notification. Otherwise byte 2 is the
                        // notification type and bytes 3-4 are the little-endian flag word for
                        // TranslateNotification.
                        if (p_data.IsDone)
                            p_data.Notification = null;
                        else
                        {
                            UInt16 flags = serializedMessage[3];
                            flags += (UInt16)(serializedMessage[4] * 256);
                            p_data.Notification = TranslateNotification((Notification.NotificationTypes)serializedMessage[2], flags);
                        }
                    }
                    else if (serializedMessage.Length >= 7)
                    {
                        p_data.IsDone = serializedMessage[1] == 1;
                        // Bytes 5 and 6 are mapper codes, the same ones WriteMessage produces with
                        // ProcessingMapper and NotificationMapper.
                        p_data.Message = ProcessingMapper.CreateMessage(serializedMessage[5]);
                        p_data.Notification = NotificationMapper.CreateNotification(serializedMessage[6]);
                    }

                    incomingMessage = new Message(MessagingEnums.MessageTypes.Processing, p_data);
                    Logger.Log( "Processing data: " + incomingMessage.Data?.ToString());
                    break;

                case MessagingEnums.MessageTypes.UpdateVBus:
                    incomingMessage = new Message(MessagingEnums.MessageTypes.UpdateVBus, null);
                    break;

                case MessagingEnums.MessageTypes.AvailableNetworkUpdate:
                    // A frame of only the type byte is a request and is passed up with null data.
                    if (serializedMessage.Length == (Int32) SerializerIndices.MessageTypeByteSize)
                    {
                        incomingMessage = new Message(MessagingEnums.MessageTypes.AvailableNetworkUpdate, null);
                    }
                    else
                    {
                        //The network list may span more than one message.
                        AvailableNetworkListPacket networkPacket = AvailableNetworkUpdate.DecodeBinary(serializedMessage);
                        // A key that is already waiting means this frame is a later part. Merge
                        // folds it in, and only when Merge returns true are the joined networks
                        // emitted and the entry dropped. Otherwise null goes up and the entry
                        // keeps waiting.
                        if (AvailableNetworkListPackets.ContainsKey(networkPacket.Key))
                        {
                            if (AvailableNetworkListPackets[networkPacket.Key].Merge(networkPacket))
                            {
                                List<NetworkInfo> combinedList = new List<NetworkInfo>();
                                combinedList.AddRange(AvailableNetworkListPackets[networkPacket.Key].Networks);
                                AvailableNetworkListPackets.Remove(networkPacket.Key);
                                incomingMessage = new Message
                                {
                                    MessageType = MessagingEnums.MessageTypes.AvailableNetworkUpdate,
                                    Data = MessageSerializer.SerializeObject(combinedList),
                                };
                            }
                        }
                        else
                        {
                            //The whole list is in this packet, can process right away
                            if (networkPacket.Networks.Count == networkPacket.TotalItems)
                            {

                                // Example: a first packet holding 5 networks with TotalItems 5 is
                                // emitted straight away and never enters the dictionary.
                                incomingMessage = new Message
                                {
                                    MessageType = MessagingEnums.MessageTypes.AvailableNetworkUpdate,
                                    Data = MessageSerializer.SerializeObject(networkPacket.Networks),
                                };
                            }
                            //Save this so you can process when the next packet comes in.
                            else
                            {
                                // Add cannot collide here, because the ContainsKey branch above
                                // handles existing keys. Null is returned until a later part
                                // completes the list.
                                AvailableNetworkListPackets.Add(networkPacket.Key, networkPacket);
                            }
                        }
                    }

                    break;
                case MessagingEnums.MessageTypes.CoachDeviceDetails:
                    // Like the ManageNetwork and MobileDeviceDetails cases, decoding is left to
                    // the type's own DecodeBinary, which receives the whole frame including the
                    // type byte.
                    incomingMessage = new Message(MessagingEnums.MessageTypes.CoachDeviceDetails, CoachDeviceDetails.DecodeBinary(serializedMessage));
                    break;

                case MessagingEnums.MessageTypes.ManageNetwork:
                    incomingMessage = new Message(MessagingEnums.MessageTypes.ManageNetwork, ManageNetwork.DecodeBinary(serializedMessage));
                    break;

                case MessagingEnums.MessageTypes.AvailableNetworks:
                    // A null result from the decoder becomes null Data rather than being
                    // serialized.
                    Notification details = AvailableNetworks.DecodeBinary(serializedMessage);
                    incomingMessage = new Message
                    {
                        MessageType = MessagingEnums.MessageTypes.AvailableNetworks,
                        Data = details != null ? MessageSerializer.SerializeObject(details) : null,
                    };
                    break;

                case MessagingEnums.MessageTypes.MobileDeviceDetails:
                    incomingMessage = new Message(MessagingEnums.MessageTypes.MobileDeviceDetails, Serializers.MobileBinaryMessages.MobileDeviceDetails.DecodeBinary(serializedMessage));
                    break;

                case MessagingEnums.MessageTypes.PairingMode:
                    // Any nonzero byte after the type enables pairing mode.
                    incomingMessage = new Message(MessagingEnums.MessageTypes.PairingMode, serializedMessage[1] != 0);
                    break;

                case MessagingEnums.MessageTypes.LinkUpdate:
                    // LinkUpdate frames are told apart by length. 146 or 147 bytes is one user
                    // record to collect; more than 147 is a full user list; exactly the end of the
                    // GUID is a coach id to remember; anything else closes a collected sequence.
                    // Only the full list and the closing form pass a message up.
                    if (serializedMessage.Length == 146 || serializedMessage.Length == 147)
                    {
                        UserProfile user = new UserProfile();

                        // Record layout: a 16-byte user GUID at 1, first name 32 bytes at 17, last
                        // name 32 at 49, user name 64 at 81, coach role at 145, and, in 147-byte
                        // frames, a video permission flag at 146.
                        user.UserId = BinaryParserHelper.GetGuidFromArrayAsString(serializedMessage, 1);
                        user.FirstName = BinaryParserHelper.GetStringFromArray(serializedMessage, 17, 32);
                        user.LastName = BinaryParserHelper.GetStringFromArray(serializedMessage, 49, 32);
                        user.UserName = BinaryParserHelper.GetStringFromArray(serializedMessage, 81, 64);
                        // The frame holds no password fields, so both are set to empty strings.
                        user.NewPassword = "";
                        user.ConfirmPassword = "";
                        user.CoachRole = serializedMessage[145];
                        if (serializedMessage.Length >= 147)
                        {
                            // Only bit 0 of the permission byte counts. In 146-byte frames
                            // PermissionVideoAccess keeps its default.
                            user.PermissionVideoAccess = ((serializedMessage[146] & 0x01) == 0x01);
                        }

                        if (userProfileList == null)
                        {
                            userProfileList = new List<UserProfile>();
                        }
                        
                        // Nothing is passed up yet. The record waits in userProfileList for the
                        // closing LinkUpdate.
                        userProfileList.Add(user);
                        Logger.Log( $"LinkUpdate: User {user.UserName} added to temp user list.");
                    }
                    else if (serializedMessage.Length > 147)
                    {
                        CoachLinkInformation link = new CoachLinkInformation();

                        // Full-list layout: the coach GUID, one byte giving the size of each user
                        // record, then back-to-back records of that size.
                        link.coachId = BinaryParserHelper.GetGuidFromArrayAsString(serializedMessage, (int)SerializerIndices.LinkUpdate_GuidStart);
                        List<UserProfile> users = new List<UserProfile>();

                        //Users start after the guid and the chunk size byte
                        int start = (int) SerializerIndices.LinkUpdate_GuidStart + (int) SerializerIndices.GuidByteLength + 1;
                        // The chunk size comes from the frame itself, so records of 146 bytes and
                        // shorter records without the permission byte are read by the same loop.
                        int chunkSize = serializedMessage[(int)SerializerIndices.LinkUpdate_GuidStart + (int)SerializerIndices.GuidByteLength];

                        //Each user entry must at least reach the coach role byte
                        while(chunkSize > (int)SerializerIndices.UserNames_CoachRoleStart && start + chunkSize <= serializedMessage.Length)
                        {
                            UserProfile user = new UserProfile();
                            user.UserId = BinaryParserHelper.GetGuidFromArrayAsString(serializedMessage, start);
                            user.FirstName = BinaryParserHelper.GetStringFromArray(serializedMessage, start + (int)SerializerIndices.UserNames_FirstNameStart, (int)SerializerIndices.UserNames_FirstNameStringLength);
                            user.LastName = BinaryParserHelper.GetStringFromArray(serializedMessage, start + (int)SerializerIndices.UserNames_LastNameStart, (int)SerializerIndices.UserNames_LastNameStringLength);
                            user.UserName = BinaryParserHelper.GetStringFromArray(serializedMessage, start + (int)SerializerIndices.UserNames_UserNameStart, (int)SerializerIndices.UserNames_UserNameStringLength);
                            user.NewPassword = "";
                            user.ConfirmPassword = "";
                            user.CoachRole = serializedMessage[start + (int)SerializerIndices.UserNames_CoachRoleStart];
                                
                            // Chunks of 146 bytes or more include the video permission byte.
                            // Smaller chunks leave it at its default.
                            if(chunkSize >= 146)
                            {
                                 user.PermissionVideoAccess = ((serializedMessage[start + (int)SerializerIndices.UserNames_VideoPermissionStart] & 0x01) == 0x01);
                            }

                            users.Add(user);
                            start = start + chunkSize;
                        }
                        link.Users = users;
                        incomingMessage = new Message
                        {
                            MessageType = MessagingEnums.MessageTypes.LinkUpdate,
                            Data = MessageSerializer.SerializeObject(link),
                        };
                        Logger.Log( "Passing up: LinkUpdate");
                    }
                    else if (serializedMessage.Length == (int) SerializerIndices.LinkUpdate_GuidStart + (int) SerializerIndices.GuidByteLength)
                    {
                        // The id is only stored. Nothing goes up until the closing LinkUpdate
                        // pairs this id with the collected users.
                        coachId = BinaryParserHelper.GetGuidFromArrayAsString(serializedMessage, (int)SerializerIndices.LinkUpdate_GuidStart);
                        Logger.Log( $"LinkUpdate: Got coach id ({coachId}).");
                    }
                    else
                    {
                        // Closing frame: emits coachId and the collected users, then clears the
                        // list. If no user records came in, Users is null. coachId is not cleared
                        // and carries over to the next sequence.
                        CoachLinkInformation link = new CoachLinkInformation()
                        {
                            coachId = coachId,
                            Users = userProfileList,
                        };
                       incomingMessage = new Message
                        {
                            MessageType = MessagingEnums.MessageTypes.LinkUpdate,
                            Data = MessageSerializer.SerializeObject(link),
                        };
                        Logger.Log( "Passing up: LinkUpdate");
                        userProfileList = null;
                    }
                    break;

                case MessagingEnums.MessageTypes.ResetOwnership:
                    incomingMessage = new Message(MessagingEnums.MessageTypes.ResetOwnership, null);
                    break;

                case MessagingEnums.MessageTypes.SelfIdentify:
                    Logger.Log( "Passing up: SelfIdentify");
                    incomingMessage = new Message(MessagingEnums.MessageTypes.SelfIdentify, null);
                    break;

                case MessagingEnums.MessageTypes.UpdateUserCoachRole:
                    // The length must exceed the end of the GUID so that the role byte right after
                    // it exists. Shorter frames give null.
                    if(serializedMessage.Length > (int) SerializerIndices.GuidByteLength + (int) SerializerIndices.UserCoachRole_GuidStart)
                    {
                        UserCoachRoleUpdate update = new UserCoachRoleUpdate();
                        update.UserId = BinaryParserHelper.GetGuidFromArrayAsString(serializedMessage, (int) SerializerIndices.UserCoachRole_GuidStart);
                        update.CoachRole = serializedMessage[(int) SerializerIndices.GuidByteLength + (int) SerializerIndices.UserCoachRole_GuidStart];   // Role goes right after the guid
                        incomingMessage = new Message(MessagingEnums.MessageTypes.UpdateUserCoachRole, update);
                    }
                    break;

                case MessagingEnums.MessageTypes.RemoveLinkedUser:
                    UserProfile profile = new UserProfile();
                    // Only the user GUID is read, so the other profile fields keep their defaults.
                    profile.UserId = BinaryParserHelper.GetGuidFromArrayAsString(serializedMessage, (int) SerializerIndices.LinkUpdate_GuidStart); //No need to make an extra number for this
                    Logger.Log( "Passing up: RemoveLinkedUser");
                    incomingMessage = new Message(MessagingEnums.MessageTypes.RemoveLinkedUser, profile);
                    break;

                case MessagingEnums.MessageTypes.CoachSoftwareUpdate:
                    Logger.Log( "Get CoachSoftwareUpdate message");
                    // A frame of only the type byte is a request with null data, and frames at
                    // least SoftwareUpdateLength long carry the info. Lengths in between give
                    // null.
                    if (serializedMessage.Length == (int)SerializerIndices.MessageTypeByteSize)
                    {
                        incomingMessage = new Message(MessagingEnums.MessageTypes.CoachSoftwareUpdate, null);
                    }
                    else if (serializedMessage.Length >= (int)SerializerIndices.SoftwareUpdateLength)
                    {
                        SoftwareUpdate sw = new SoftwareUpdate()
                        {
                            SoftwareInfo = new SoftwareInformation()
                        };
                        // Layout after the type byte: a 16-bit id, then one byte each for version,
                        // configuration and update number, mirroring WriteMessage.
                        sw.SoftwareInfo.Id = BitConverter.ToInt16(serializedMessage, (int) SerializerIndices.DataStart);
                        sw.SoftwareInfo.Version = serializedMessage[(int)SerializerIndices.DataStart + 2];
                        sw.SoftwareInfo.Configuration = serializedMessage[(int)SerializerIndices.DataStart + 3];
                        sw.SoftwareInfo.SoftwareUpdateNumber = serializedMessage[(int)SerializerIndices.DataStart + 4];

                        incomingMessage = new Message(MessagingEnums.MessageTypes.CoachSoftwareUpdate, sw);
                    }
                    break;

                case MessagingEnums.MessageTypes.UpdateModuleStatusNumber:
                    break;

                case MessagingEnums.MessageTypes.NewConnection:
                    break;

                case MessagingEnums.MessageTypes.ChangeBluetoothName:
                    Logger.Log( "Passing up: ChangeBluetoothName");
                    // Exactly one byte after the type is a bool reply, and 32 or more bytes is a
                    // padded coach name. Other lengths return null, although the log line above
                    // has already run.
                    if (serializedMessage.Length == (int)SerializerIndices.MessageTypeByteSize + 1)
                    {
                        incomingMessage = new Message(MessagingEnums.MessageTypes.ChangeBluetoothName, serializedMessage[1] != 0);
                    }
                    else if (serializedMessage.Length >= (int)SerializerIndices.MessageTypeByteSize + 32)
                    {
                        string coachName = BinaryParserHelper.GetStringFromArray(serializedMessage, (int)SerializerIndices.MessageTypeByteSize, 32);

                        incomingMessage = new Message
                        {
                            MessageType = MessagingEnums.MessageTypes.ChangeBluetoothName,
                            Data = MessageSerializer.SerializeString(coachName),
                        };
                    }
                    break;

                case MessagingEnums.MessageTypes.NewCoachOwner:
                    Logger.Log( "Passing up: NewCoachOwner");
                    // The new owner is a 16-byte GUID right after the type byte, passed up as a
                    // serialized string.
                    string newOwner = BinaryParserHelper.GetGuidFromArrayAsString(serializedMessage, (int) SerializerIndices.DataStart);
                    incomingMessage = new Message
                    {
                        MessageType = MessagingEnums.MessageTypes.NewCoachOwner,
                        Data = MessageSerializer.SerializeString(newOwner),
                    };
                    break;

                case MessagingEnums.MessageTypes.WidgetVisibility:
                    List<bool> visibilities = new List<bool>();
                    // Visibility flags come in 16-byte blocks. A frame of 17 or more bytes gives
                    // the first block and 33 or more adds the second. Bytes past 33 are ignored,
                    // and a frame under 17 bytes passes nothing up.
                    if (serializedMessage.Length >= 17)
                    {
                        byte[] first16Bytes = new byte[16];
                        Array.Copy(serializedMessage, 1, first16Bytes, 0, 16);
                        visibilities = BinaryParserHelper.GetVisibilityListFromArray(first16Bytes);
                    }
                    if(serializedMessage.Length >= 33)
                    {
                        byte[] second16Bytes = new byte[16];
                        Array.Copy(serializedMessage, 17, second16Bytes, 0, 16);
                        List<bool> addedVisibilities = BinaryParserHelper.GetVisibilityListFromArray(second16Bytes);
                        visibilities.AddRange(addedVisibilities);
                    }
                    if(visibilities.Count > 0)
                    {
                        WidgetVisibilityDetails visibilityDetails = new WidgetVisibilityDetails { VisibilityFlags = visibilities };
                        incomingMessage = new Message
                        {
                            MessageType = MessagingEnums.MessageTypes.WidgetVisibility,
                            Data = MessageSerializer.SerializeObject(visibilityDetails),
                        };
                        Logger.Log( $"Passing up: WidgetVisibility {visibilities.Count}");
                    }
                    break;

                case MessagingEnums.MessageTypes.PageStatus:
                    // The page id needs four bytes after the type. Shorter frames give null.
                    if (serializedMessage.Length >= (int)SerializerIndices.MessageTypeByteSize + 4)
                    {
                        PageStatus page = new PageStatus();

                        int pageID = BitConverter.ToInt32(serializedMessage, (int)SerializerIndices.MessageTypeByteSize);
                        page.PageId = pageID;

                        // Records begin at byte 5 and are 7 bytes each: a 32-bit id, a 16-bit
                        // value at ActionCommand_Value and a flag byte after it. Leftover bytes
                        // shorter than a record are skipped.
                        int start = 5;
                        int chunkSize = 7;

                        while (start + chunkSize <= serializedMessage.Length)
                        {
                            ActionCommand command = new ActionCommand();

                            int id = BitConverter.ToInt32(serializedMessage, start);
                            // The 16-bit value is sign-extended to int, so bytes FF FF read as -1.
                            int val = BitConverter.ToInt16(serializedMessage, start + (int)SerializerIndices.ActionCommand_Value);
                            byte flags = serializedMessage[start + (int)SerializerIndices.ActionCommand_Value + 2];

                            command.PageId = pageID;
                            command.Id = id;
                            command.Value = val;
                            // Flag byte: the top four bits are the command, followed by pressed
                            // (0x08), sliding (0x04), on (0x02) and fault (0x01). Example: 0x2A
                            // gives command 2, pressed and on.
                            command.MobileCommand = (ActionCommand.Action)(flags >> 4);
                            command.IsPressed = (flags & 0x08) != 0;
                            command.IsSliding = (flags & 0x04) != 0;
                            command.On = (flags & 0x02) != 0;
                            command.Fault = (flags & 0x01) != 0;

                            // Each decoded command is logged in full before it is added to the
                            // page.
                            LogActionCommand(command);

                            page.AddCommand(command);

                            start = start + chunkSize;
                        }
                        Logger.Log( "Passing up: PageStatus");
                        incomingMessage = new Message(MessagingEnums.MessageTypes.PageStatus, page);
                    }
                    break;

                case MessagingEnums.MessageTypes.PageLeave:
                    break;

                case MessagingEnums.MessageTypes.HomePageChanged:
                    Logger.Log( "Passing up: HomePageChanged");
                    // The home page id is a 32-bit integer after the type byte, passed as the
                    // message object rather than serialized.
                    incomingMessage = new Message(MessagingEnums.MessageTypes.HomePageChanged, BitConverter.ToInt32(serializedMessage, (Int32)SerializerIndices.DataStart));
                    break;

                case MessagingEnums.MessageTypes.Heartbeat:
                    // The payload is a run of 32-bit page ids. The set drops duplicates, so ids 7,
                    // 7, 9 pass up as {7, 9}.
                    HashSet<int> pageSet = new HashSet<int>();
                    int hmstart = 1;
                    int hmchunkSize = 4;

                    // hmstart counts from 1 and the read offset subtracts 1 from it. With a 9-byte
                    // frame, ids are read at DataStart and DataStart + 4, and a partial last id is
                    // skipped.
                    while (hmstart + hmchunkSize <= serializedMessage.Length)
                    {
                        pageSet.Add(BitConverter.ToInt32(serializedMessage, (Int32)SerializerIndices.DataStart + (hmstart - 1)));
                        hmstart = hmstart + hmchunkSize;
                    }
                    incomingMessage = new Message(MessagingEnums.MessageTypes.Heartbeat, pageSet);
                    break;

                case MessagingEnums.MessageTypes.FileLoadCommand:
                    Logger.Log( "Passing up: FileLoadCommand");
                    // Exactly four bytes after the type is a numeric file id. Any other length is
                    // read as a 32-byte file name.
                    if (serializedMessage.Length == (Int32) SerializerIndices.MessageTypeByteSize + 4)
                    {
                        incomingMessage = new Message(MessagingEnums.MessageTypes.FileLoadCommand, BitConverter.ToInt32(serializedMessage, (Int32)SerializerIndices.DataStart));
                    }
                    else
                    {
                        string filename = BinaryParserHelper.GetStringFromArray(serializedMessage, (int)SerializerIndices.MessageTypeByteSize, 32);
                        incomingMessage = new Message
                        {
                            MessageType = MessagingEnums.MessageTypes.FileLoadCommand,
                            Data = MessageSerializer.SerializeString(filename),
                        };
                    }
                    break;

                case MessagingEnums.MessageTypes.StvvMessage:
                    Logger.Log( "Got stvv message");
                    incomingMessage = new Message();
                    incomingMessage.MessageType = MessagingEnums.MessageTypes.StvvMessage;
                    // Everything after the type byte is copied raw into Data, without JSON
                    // serialization. A frame of only the type byte gives an empty array.
                    incomingMessage.Data = new byte[serializedMessage.Length - 1];
                    Array.Copy(serializedMessage, (Int32)SerializerIndices.DataStart, incomingMessage.Data, 0, incomingMessage.Data.Length);
                    break;

                case MessagingEnums.MessageTypes.BtomFile:
                    break;

                case MessagingEnums.MessageTypes.RequestCoachGuid:
                    // A bare request: only the type is passed up.
                    incomingMessage = new Message
                    {
                        MessageType = MessagingEnums.MessageTypes.RequestCoachGuid,
                        Data = null,
                    };
                    break;

                case MessagingEnums.MessageTypes.CoachGuid:
                    break;

                case MessagingEnums.MessageTypes.ProgressUpdate:
                    ProgressStatusUpdate progressData = new ProgressStatusUpdate
                    {
                        ProgressAmount = BitConverter.ToDouble(serializedMessage, 1),
                        Complete = serializedMessage[9] != 0,
                    };
                    incomingMessage = new Message(MessagingEnums.MessageTypes.ProgressUpdate, progressData);
                    break;

                case MessagingEnums.MessageTypes.FileCheck:
                    break;

                case MessagingEnums.MessageTypes.CameraConfiguration:
                    // A frame of only the type byte is a request and is passed up with null data.
                    if (serializedMessage.Length == (Int32) SerializerIndices.MessageTypeByteSize)
                    {
                        incomingMessage = new Message(MessagingEnums.MessageTypes.CameraConfiguration, null);
                    }
                    else
                    {
                        CameraConfigurationData cameraData = Serializers.MobileBinaryMessages.CameraConfiguration.DecodeBinary(serializedMessage);
                        byte[] serializedData = null;
                        // An empty camera list passes up null Data instead of a serialized empty
                        // configuration.
                        if(cameraData.Cameras.Count() > 0)
                        {
                            serializedData = MessageSerializer.SerializeObject(cameraData);
                        }

                        incomingMessage = new Message
                        {
                            MessageType = MessagingEnums.MessageTypes.CameraConfiguration,
                            Data = serializedData,
                        };
                    }
                    break;

                case MessagingEnums.MessageTypes.VideoAvailable:
                    // Layout: a 32-byte camera name, an availability byte that counts only when it
                    // is exactly 1, the camera number, then a variable-length URL in the helper's
                    // encoding.
                    VideoInformation videoInfo = new VideoInformation()
                    {
                        CameraName = BinaryParserHelper.GetStringFromArray(serializedMessage, (int)SerializerIndices.VideoAvailable_StringStart, 32),
                        Available = (serializedMessage[(int)SerializerIndices.VideoAvailable_BoolIndex] == 1),
                        CameraNumber = serializedMessage[(int)SerializerIndices.VideoAvailable_NumberIndex],
                        Url = BinaryParserHelper.GetVariableLengthDecodedString(serializedMessage, (int)SerializerIndices.VideoAvailable_NumberIndex + 1),
                    };

                    incomingMessage = new Message(MessagingEnums.MessageTypes.VideoAvailable, videoInfo);
                    break;
                case MessagingEnums.MessageTypes.UserCoachPermissions:
                    // The remaining cases hand the whole frame to their own decoders and pass the
                    // result up as the message object.
                    UserPermissions perm = UserCoachPermissions.DecodeBinary(serializedMessage);

                    incomingMessage = new Message(MessagingEnums.MessageTypes.UserCoachPermissions, perm);
                    break;

                case MessagingEnums.MessageTypes.AccessRequest:
                    AccessRequest req = AccessRequestSerializer.DecodeBinary(serializedMessage);

                    incomingMessage = new Message(MessagingEnums.MessageTypes.AccessRequest, req);

                    break;
                case MessagingEnums.MessageTypes.AccessStatus:
                    AccessStatus status = AccessStatusSerializer.DecodeBinary(serializedMessage);

                    incomingMessage = new Message(MessagingEnums.MessageTypes.AccessStatus, status);

                    break;
                case MessagingEnums.MessageTypes.ServiceMode:
                    ServiceModeData serviceMode = ServiceModeSerializer.DecodeBinary(serializedMessage);

                    incomingMessage = new Message(MessagingEnums.MessageTypes.ServiceMode, serviceMode);
                    break;

                case MessagingEnums.MessageTypes.InternetInformation:
                    InternetInformation internetInfo = InternetInformationSerializer.DecodeBinary(serializedMessage);

                    incomingMessage = new Message(MessagingEnums.MessageTypes.InternetInformation, internetInfo);
                    break;

                default:
                    // Unknown types are logged, and null is returned.
                    Logger.Log( "Unhandled message type (" + serializedMessage[0].ToString() + ")");
                    break;
            }

            return incomingMessage;
        }

        /// <summary>
        /// Logs every field of a decoded page-status command, one per line, under its encoded form.
        /// </summary>
        private void LogActionCommand(ActionCommand ac)
        {
            Logger.Log( "Command Info (" + ac.Encode() + ")");
            Logger.Log( "         ID: " + ac.Id.ToString());
            Logger.Log( "        Cmd: " + ac.MobileCommand.ToString());
            Logger.Log( "        Val: " + ac.Value.ToString());
            Logger.Log( "    Pressed: " + ac.IsPressed.ToString());
            Logger.Log( "    Sliding: " + ac.IsSliding.ToString());
            Logger.Log( "         On: " + ac.On.ToString());
            Logger.Log( "      Fault: " + ac.Fault.ToString());
        }

        /// <summary>
        /// Removes each name in SensitiveJsonFields from this object's own properties only. A name
        /// that is absent from the object is skipped without error.
        /// </summary>
        private static void RemoveSensitiveJsonFields(JObject details)
        {
            foreach (var sensitiveField in SensitiveJsonFields)
            {
                details.Remove(sensitiveField);
            }
        }

        /// <summary>
        /// Strips sensitive fields at this level, then descends into each property whose value is a
        /// JSON object, so a Password nested in objects at any depth is removed. Values of other
        /// kinds are not descended into.
        /// </summary>
        private static void RecursiveRemoveSensitiveJsonFields(JObject jsontoPrune)
        {
            RemoveSensitiveJsonFields(jsontoPrune);

            // The names are taken into a list first, so the loop walks a fixed snapshot of this
            // level's properties.
            var properties = jsontoPrune.Properties()?.Select(p => p.Name)?.ToList();

            if (properties == null)
            {
                return;
            }

            foreach (var propertyName in properties)
            {
                try
                {
                    // For values that are not objects, Value<JObject> can throw. The empty catch
                    // skips such a property, so one odd value does not stop the walk.
                    var obj = jsontoPrune.Value<JObject>(propertyName);

                    if (obj != null)
                    {
                        RecursiveRemoveSensitiveJsonFields(obj);
                    }
                }
                catch
                {
                    // Do nothing
                }
            }
        }

        /// <summary>
        /// Encodes one outgoing Message. It logs a pruned copy of the payload, decodes Data for the
        /// message type and lays out the binary frame, leaving byte 0 to be filled with the type at
        /// the end. The default branch returns null.
        /// </summary>
        public byte[] WriteMessage(Message message)
        {
            Logger.Log( "Outgoing JSON message: " + message.MessageType.ToString());

            if (message.Data != null)
            {
                // Data is treated as UTF-8 JSON here for logging only. The bytes that are sent are
                // built separately below.
                var jsonString = Encoding.UTF8.GetString(message.Data);

                try
                {
                    // JObject.Parse throws for text that is not a JSON object, such as an array or
                    // a bare string, and the catch then logs the raw text instead.
                    JObject details = JObject.Parse(jsonString);
                    if (details != null)
                    {
                        // Pruning changes only this parsed copy. message.Data is untouched and
                        // still carries the fields.
                        RecursiveRemoveSensitiveJsonFields(details);
                        Logger.Log($"Data = {details}");
                    }
                }
                catch
                {
                    Logger.Log($"Data = {jsonString}");
                }
            }

            // Starting with a one-byte array means that cases which set nothing, or which fail
            // inside the Command try, still send a frame of just the type byte.
            byte[] serializedMessage = new byte[1];
            switch (message.MessageType)
            {
                case MessagingEnums.MessageTypes.Command:
                    try
                    {
                        // A failure to decode or encode is logged and swallowed, which leaves the
                        // one-byte frame.
                        ActionCommand ac = MessageSerializer.DeserializeObject<ActionCommand>(message.Data);
                        // The type byte plus the 15-byte command, the same size ReadMessage
                        // expects.
                        serializedMessage = new byte[16];
                        byte[] command = ac.EncodeBinary();
                        command.CopyTo(serializedMessage, (Int32)SerializerIndices.DataStart);
                    }
                    catch (Exception e)
                    {
                        Logger.Log(e.Message);
                    }
                    break;

                case MessagingEnums.MessageTypes.Notification:
                    Notification notification = MessageSerializer.DeserializeObject<Notification>(message.Data);
                    serializedMessage = new byte[(Int32) SerializerIndices.MessageTypeByteSize + 4];
                    // Only the mapper code at index 4 is written, the version 2.0 form that
                    // ReadMessage hands to NotificationMapper. The bytes in between stay zero.
                    serializedMessage[4] = NotificationMapper.MapNotification(notification);
                    break;

                case MessagingEnums.MessageTypes.PageView:
                    Query pv_data = MessageSerializer.DeserializeObject<Query>(message.Data);
                    //Data is the ID to request
                    int id = pv_data.Id;
                    serializedMessage = new byte[(Int32) SerializerIndices.MessageTypeByteSize + 4];
                    BitConverter.GetBytes(id).CopyTo(serializedMessage, (Int32)SerializerIndices.DataStart);
                    break;

                case MessagingEnums.MessageTypes.FolderStructure:
                    CoachUpdate fs_data = MessageSerializer.DeserializeObject<CoachUpdate>(message.Data);
                    serializedMessage = new byte[(Int32) SerializerIndices.MessageTypeByteSize + 4];
                    BitConverter.GetBytes(fs_data.SystemId).CopyTo(serializedMessage, (Int32)SerializerIndices.DataStart);
                    break;

                case MessagingEnums.MessageTypes.ImageInformation:
                    break;

                case MessagingEnums.MessageTypes.ProcessUpdate:
                    ProcessUpdate pu_data = MessageSerializer.DeserializeObject<ProcessUpdate>(message.Data);
                    // The process type and the success flag are written as single bytes, so the
                    // process type must fit in a byte.
                    serializedMessage = new byte[(Int32) SerializerIndices.MessageTypeByteSize + 2];
                    serializedMessage[(Int32)SerializerIndices.DataStart] = (byte)pu_data.Process;
                    serializedMessage[(Int32)SerializerIndices.DataStart + 1] = pu_data.Success ? (byte)1 : (byte)0;
                    break;

                case MessagingEnums.MessageTypes.WidgetStatus:
                    Query wid_data = MessageSerializer.DeserializeObject<Query>(message.Data);
                    serializedMessage = new byte[(Int32) SerializerIndices.MessageTypeByteSize + 8];
                    BitConverter.GetBytes(wid_data.Id).CopyTo(serializedMessage, (Int32)SerializerIndices.DataStart);
                    BitConverter.GetBytes(wid_data.ParentId).CopyTo(serializedMessage, (Int32)SerializerIndices.DataStart + 4);
                    break;

                case MessagingEnums.MessageTypes.VersionCheck:
                    
                    Logger.Log("Got " + message.MessageType.ToString());
                    // Null data sends a bare request of just the type byte.
                    if (message.Data == null)
                    {
                        serializedMessage = new byte[(Int32) SerializerIndices.MessageTypeByteSize];
                    }
                    else
                    {
                        //old comformation files don't deserializr as VersionCheckData reliably, so check for old comformations first
                        UpdateData vc_data = MessageSerializer.DeserializeObject<UpdateData>(message.Data);
                        // A null System marks the legacy form, which carries only UIId as one
                        // 32-bit value.
                        if (vc_data.System == null)
                        {
                            int dssID = vc_data.UIId;
                            Logger.Log("dssId = " + dssID.ToString());
                            serializedMessage = new byte[(Int32) SerializerIndices.MessageTypeByteSize + 4];
                            BitConverter.GetBytes(dssID).CopyTo(serializedMessage, (Int32)SerializerIndices.DataStart);
                        }
                        else
                        {
                            // Full form: the system id, then four timeouts in seconds and one
                            // lockout value, one byte each. TimeoutTimers needs at least four
                            // entries and LockoutTimers at least one, or the index reads throw.
                            // Each value must fit in a byte after division; the division
                            // truncates, so 30000 ms is sent as 30 and 1500 ms as 1.
                            serializedMessage = new byte[(int) SerializerIndices.MessageTypeByteSize + sizeof(Int32) + 4 + 1];        //messageType + int + 4 timeouts + lockout
                            BitConverter.GetBytes(vc_data.System.Id).CopyTo(serializedMessage, (Int32)SerializerIndices.DataStart);
                            List<byte> timeouts = new List<byte>();
                            foreach (int timeout in vc_data.TimeoutTimers)
                            {
                                timeouts.Add((byte)(timeout / 1000));
                            }
                            serializedMessage[5] = timeouts[0];
                            serializedMessage[6] = timeouts[1];
                            serializedMessage[7] = timeouts[2];
                            serializedMessage[8] = timeouts[3];
                            serializedMessage[9] = (byte) vc_data.LockoutTimers[0];
                        }
                    }
                    break;

                case MessagingEnums.MessageTypes.Processing:
                    Processing p_data = MessageSerializer.DeserializeObject<Processing>(message.Data);
                    // Seven bytes in the newer layout: the done flag at 1 and mapper codes at 5
                    // and 6, with bytes 2 to 4 left zero.
                    serializedMessage = new byte[2+4+1];
                    serializedMessage[1] = (byte)(p_data.IsDone ? 1 : 0);
                    serializedMessage[5] = ProcessingMapper.MapProcessingMessage(p_data.Message);
                    serializedMessage[6] = NotificationMapper.MapNotification(p_data.Notification);
                    break;

                case MessagingEnums.MessageTypes.UpdateVBus:
                    serializedMessage = new byte[1];
                    break;

                case MessagingEnums.MessageTypes.AvailableNetworkUpdate:
                    // Null data sends the bare request form, which ReadMessage passes up with null
                    // data.
                    if (message.Data == null)
                    {
                        serializedMessage = new byte[(Int32) SerializerIndices.MessageTypeByteSize];
                    }
                    else
                    {
                        List<NetworkInfo> networkDetails = MessageSerializer.DeserializeObject<List<NetworkInfo>>(message.Data);
                        serializedMessage = MobileBinaryMessages.AvailableNetworkUpdate.EncodeBinary(networkDetails);
                    }
                    break;

                case MessagingEnums.MessageTypes.CoachDeviceDetails:
                    serializedMessage = CoachDeviceDetails.EncodeBinary(MessageSerializer.DeserializeObject<CoachDeviceInformation>(message.Data));
                    break;

                case MessagingEnums.MessageTypes.ManageNetwork:
                    serializedMessage = ManageNetwork.EncodeBinary(MessageSerializer.DeserializeObject<NetworkInfo>(message.Data));
                    break;

                case MessagingEnums.MessageTypes.AvailableNetworks:
                    // Only whether Data is present is encoded; its contents are not read.
                    serializedMessage = AvailableNetworks.EncodeBinary(message.Data != null);
                    break;

                case MessagingEnums.MessageTypes.MobileDeviceDetails:
                    Logger.Log( "Preparing MobileDeviceDetails message");
                    // This encoder takes the whole Message rather than a deserialized object.
                    serializedMessage = MobileDeviceDetails.EncodeBinary(message);
                    break;

                case MessagingEnums.MessageTypes.PairingMode:
                    bool enable = MessageSerializer.DeserializeObject<bool>(message.Data);
                    serializedMessage = new byte[(Int32) SerializerIndices.MessageTypeByteSize + 1];
                    serializedMessage[(Int32)SerializerIndices.DataStart] = enable ? (byte)1 : (byte)0;
                    break;

                case MessagingEnums.MessageTypes.CoachGuid:
                    string id_string = MessageSerializer.DeserializeString(message.Data);
                    // An empty or unparsable id leaves the one-byte frame, so only the type is
                    // sent.
                    if (!string.IsNullOrEmpty(id_string))
                    {
                        Guid id_guid;
                        if (Guid.TryParse(id_string, out id_guid))
                        {
                            serializedMessage = new byte[16 + (int)SerializerIndices.MessageTypeByteSize];
                            // Guid.ToByteArray puts the first three groups in little-endian order,
                            // so the bytes differ from the text order of the GUID.
                            id_guid.ToByteArray().CopyTo(serializedMessage, 1);
                        }
                    }
                    break;

                case MessagingEnums.MessageTypes.LinkUpdate:
                    if (message.Data == null)
                    {
                        // Null data resets the shared LinkUpdate state that ReadMessage uses to
                        // collect users, and sends just the type byte. After this, a closing
                        // LinkUpdate with no users in between passes up an empty list instead of
                        // null.
                        userProfileList = new List<UserProfile>();
                        coachId = "";
                        serializedMessage = new byte[1];
                    }
                    else
                    {
                        CoachLinkInformation link = MessageSerializer.DeserializeObject<CoachLinkInformation>(message.Data);
                        // The size is the header up to LinkUpdate_UserInfoStart plus 146 bytes per
                        // user; for example, three users add 438 bytes.
                        serializedMessage = new byte[(int)SerializerIndices.LinkUpdate_UserInfoStart + link.Users.Count() * UserInfoMessageLength];
                        // new Guid throws FormatException for a coach id or a user id that is not
                        // a GUID string.
                        Guid coach = new Guid(link.coachId);
                        coach.ToByteArray().CopyTo(serializedMessage, (int)SerializerIndices.LinkUpdate_GuidStart);
                        // The record size written here is the chunk size ReadMessage uses to step
                        // through the users.
                        serializedMessage[(int)SerializerIndices.LinkUpdate_GuidStart + (int)SerializerIndices.GuidByteLength] = (byte) UserInfoMessageLength;
                        var start = (int) SerializerIndices.LinkUpdate_UserInfoStart;

                        foreach (UserProfile user in link.Users)
                        {
                            Guid userGuid = new Guid(user.UserId);
                            userGuid.ToByteArray().CopyTo(serializedMessage, start);
                            // Each name is requested at its field's fixed width, the same widths
                            // ReadMessage reads back.
                            var first = BinaryParserHelper.GetStringAsBytesWithSize(user.FirstName, (int)SerializerIndices.UserNames_FirstNameStringLength);
                            var last = BinaryParserHelper.GetStringAsBytesWithSize(user.LastName, (int)SerializerIndices.UserNames_LastNameStringLength);
                            var username = BinaryParserHelper.GetStringAsBytesWithSize(user.UserName, (int)SerializerIndices.UserNames_UserNameStringLength);
                            first.CopyTo(serializedMessage, start + (int)SerializerIndices.UserNames_FirstNameStart);
                            last.CopyTo(serializedMessage, start + (int)SerializerIndices.UserNames_LastNameStart);
                            username.CopyTo(serializedMessage, start + (int)SerializerIndices.UserNames_UserNameStart);
                            // CoachRole is cast to a byte, so it must lie in 0 to 255 to be read
                            // back unchanged.
                            serializedMessage[start + (int)SerializerIndices.UserNames_CoachRoleStart] = (byte)user.CoachRole;
                            serializedMessage[start + (int)SerializerIndices.UserNames_VideoPermissionStart] = (byte) (user.PermissionVideoAccess ? 0x01 : 0x00);
                            start = start + UserInfoMessageLength;
                        }
                    }                        
                    break;

                case MessagingEnums.MessageTypes.ResetOwnership:
                    serializedMessage = new byte[(int)SerializerIndices.MessageTypeByteSize];
                    break;

                case MessagingEnums.MessageTypes.SelfIdentify:
                    serializedMessage = new byte[(int)SerializerIndices.MessageTypeByteSize];
                    break;

                case MessagingEnums.MessageTypes.UpdateUserCoachRole:
                    UserCoachRoleUpdate update = MessageSerializer.DeserializeObject<UserCoachRoleUpdate>(message.Data);
                    // Fixed-size frame: the user GUID, then the role byte right after it, as
                    // ReadMessage expects.
                    serializedMessage = new byte[(int)SerializerIndices.UserCoachRole_MessageSize];
                    Guid userID = new Guid(update.UserId);
                    userID.ToByteArray().CopyTo(serializedMessage, (int) SerializerIndices.UserCoachRole_GuidStart);
                    serializedMessage[(int)SerializerIndices.GuidByteLength + (int)SerializerIndices.UserCoachRole_GuidStart] = (byte) update.CoachRole;
                    break;

                case MessagingEnums.MessageTypes.RemoveLinkedUser:
                    UserProfile linkedUser = MessageSerializer.DeserializeObject<UserProfile>(message.Data);
                    serializedMessage = new byte[(int)SerializerIndices.RemoveLinkedUser_MessageSize];
                    // Reuses the LinkUpdate GUID offset, as the reader does.
                    userID = new Guid(linkedUser.UserId);
                    userID.ToByteArray().CopyTo(serializedMessage, (int)SerializerIndices.LinkUpdate_GuidStart);
                    break;

                case MessagingEnums.MessageTypes.CoachSoftwareUpdate:
                    // With data, the id is narrowed to 16 bits and the other fields to one byte
                    // each. Null data sends the bare request.
                    if (message.Data != null)
                    {
                        SoftwareUpdate sw = MessageSerializer.DeserializeObject<SoftwareUpdate>(message.Data);
                        serializedMessage = new byte[(int)SerializerIndices.SoftwareUpdateLength];
                        BitConverter.GetBytes((Int16)sw.SoftwareInfo.Id).CopyTo(serializedMessage, (Int32)SerializerIndices.DataStart);
                        serializedMessage[(int)SerializerIndices.DataStart + 2] = (byte)sw.SoftwareInfo.Version;
                        serializedMessage[(int)SerializerIndices.DataStart + 3] = (byte)sw.SoftwareInfo.Configuration;
                        serializedMessage[(int)SerializerIndices.DataStart + 4] = (byte)sw.SoftwareInfo.SoftwareUpdateNumber;
                    }
                    else
                    {
                        serializedMessage = new byte[(int)SerializerIndices.MessageTypeByteSize];
                    }
                    break;

                case MessagingEnums.MessageTypes.UpdateModuleStatusNumber:
                    break;

                case MessagingEnums.MessageTypes.NewConnection:
                    break;

                case MessagingEnums.MessageTypes.ChangeBluetoothName:
                    // The length of the serialized payload decides the form. Under two bytes it is
                    // read as a bool and sent as one byte; otherwise it is read as a name and sent
                    // in a 32-byte field. Data must not be null here.
                    if (message.Data.Length < 2)    // Android sends a string, but iOS sends bool
                    {
                        serializedMessage = new byte[2];
                        bool result = MessageSerializer.DeserializeObject<bool>(message.Data);
                        serializedMessage[(int)SerializerIndices.DataStart] = (byte)(result ? 1 : 0);
                    }
                    else
                    {
                        string coachName = MessageSerializer.DeserializeString(message.Data);
                        serializedMessage = new byte[(Int32) SerializerIndices.MessageTypeByteSize + 32];
                        BinaryParserHelper.GetStringAsBytesWithSize(coachName, 32).CopyTo(serializedMessage, (Int32)SerializerIndices.DataStart);
                    }
                    break;

                case MessagingEnums.MessageTypes.NewCoachOwner:
                    string newOwner = MessageSerializer.DeserializeString(message.Data);
                    serializedMessage = new byte[(Int32) SerializerIndices.MessageTypeByteSize + 16];
                    // The owner string must parse as a GUID, because new Guid throws otherwise.
                    Guid ownerGuid = new Guid(newOwner);
                    ownerGuid.ToByteArray().CopyTo(serializedMessage, (Int32)SerializerIndices.DataStart);
                    break;

                case MessagingEnums.MessageTypes.WidgetVisibility:
                    WidgetVisibilityDetails visibilityDetails = MessageSerializer.DeserializeObject<WidgetVisibilityDetails>(message.Data);
                    // More than 128 flags selects the 32-byte mask, otherwise 16 bytes, so 130
                    // flags send 33 bytes in all and 100 flags send 17.
                    int replySize = visibilityDetails.VisibilityFlags.Count > 128 ? 32 : 16;
                    serializedMessage = new byte[replySize + 1];
                    byte[] bitmask = BinaryParserHelper.GetArrayFromVisibilityList(visibilityDetails.VisibilityFlags, replySize);
                    Array.Copy(bitmask, 0, serializedMessage, 1, replySize);
                    break;

                case MessagingEnums.MessageTypes.PageStatus:
                    PageStatus page = MessageSerializer.DeserializeObject<PageStatus>(message.Data);
                    // The frame size is the type byte, the 4-byte page id and 7 bytes per command;
                    // for example, 3 commands give MessageTypeByteSize + 25.
                    serializedMessage = new byte[(Int32) SerializerIndices.MessageTypeByteSize + 4 + page.GetCommands().Count * 7];
                    BitConverter.GetBytes(page.PageId).CopyTo(serializedMessage, (Int32)SerializerIndices.DataStart);

                    int offset = (Int32) SerializerIndices.DataStart + 4;

                    foreach(ActionCommand command in page.GetCommands())
                    {
                        BitConverter.GetBytes(command.Id).CopyTo(serializedMessage, offset);
                        // Value is narrowed to 16 bits, so it must lie in -32768..32767 to
                        // survive. The reader sign-extends it back.
                        BitConverter.GetBytes((Int16) command.Value).CopyTo(serializedMessage, offset + (int)SerializerIndices.ActionCommand_Value);
                        // MobileCommand goes in the top nibble. Only values 0 to 15 are read back
                        // unchanged, since ReadMessage takes flags >> 4.
                        byte flags = (byte) ((int) command.MobileCommand << 4);
                        flags |= (byte) (command.IsPressed ? 0x08 : 0x00);
                        flags |= (byte) (command.IsSliding ? 0x04 : 0x00);
                        flags |= (byte) (command.On ? 0x02 : 0x00);
                        flags |= (byte) (command.Fault ? 0x01 : 0x00);
                        serializedMessage[offset + (int)SerializerIndices.ActionCommand_Value + 2] = flags;
                        offset += 7;
                    }
                    break;

                case MessagingEnums.MessageTypes.PageLeave:
                    break;

                case MessagingEnums.MessageTypes.HomePageChanged:
                    var homePageID = MessageSerializer.DeserializeObject<int>(message.Data);
                    serializedMessage = new byte[(Int32) SerializerIndices.MessageTypeByteSize + sizeof(Int32)];
                    BitConverter.GetBytes(homePageID).CopyTo(serializedMessage, 1);
                    break;

                case MessagingEnums.MessageTypes.Heartbeat:
                    HashSet<int> pageSet = MessageSerializer.DeserializeObject<HashSet<int>>(message.Data);
                    int hmCnt = 0;
                    // The array is sized for the whole set, but the loop stops after 21 ids (hmCnt
                    // 0 to 20). Any slots past that stay zero.
                    serializedMessage = new byte[pageSet.Count*sizeof(Int32)+1];
                    // Ids are written in the set's enumeration order.
                    foreach(int pageid in pageSet)
                    {
                        if (hmCnt > 20)
                            break;
                        BitConverter.GetBytes(pageid).CopyTo(serializedMessage, hmCnt * sizeof(Int32)+(Int32)SerializerIndices.DataStart);
                        hmCnt++;
                    }
                    break;

                case MessagingEnums.MessageTypes.FileLoadCommand:
                    // The check is on the length of the serialized payload, not on a binary size.
                    // Longer payloads are treated as a file name and shorter ones as a numeric id.
                    if(message.Data.Length > (Int32) SerializerIndices.MessageTypeByteSize + 4)     //IOS originally made filename 32, but Android used a string
                    {
                        string filename = MessageSerializer.DeserializeString(message.Data);
                        serializedMessage = new byte[(Int32) SerializerIndices.MessageTypeByteSize + 32];
                        BinaryParserHelper.GetStringAsBytesWithSize(filename, 32).CopyTo(serializedMessage, (Int32)SerializerIndices.DataStart);
                    }
                    else
                    {
                        int num = MessageSerializer.DeserializeObject<int>(message.Data);
                        serializedMessage = new byte[(Int32) SerializerIndices.MessageTypeByteSize + 4];
                        BitConverter.GetBytes(num).CopyTo(serializedMessage, (Int32)SerializerIndices.DataStart);
                    }
                    break;

                case MessagingEnums.MessageTypes.StvvMessage:
                    // Data is copied raw after the type byte, the inverse of ReadMessage's copy. A
                    // null Data would throw here.
                    serializedMessage = new byte[(Int32)SerializerIndices.MessageTypeByteSize + message.Data.Length];
                    Array.Copy(message.Data, 0, serializedMessage, 1, message.Data.Length);
                    break;

                case MessagingEnums.MessageTypes.BtomFile:
                    BtomFile btomFile = MessageSerializer.DeserializeObject<BtomFile>(message.Data);
                    // Frame: the type byte, one file-type byte, then the file bytes unchanged.
                    serializedMessage = new byte[btomFile.FileData.Length + 2];
                    serializedMessage[1] = (byte)btomFile.FileType;
                    btomFile.FileData.CopyTo(serializedMessage, 2);
                    break;

                case MessagingEnums.MessageTypes.ProgressUpdate:
                    ProgressStatusUpdate progress = MessageSerializer.DeserializeObject<ProgressStatusUpdate>(message.Data);
                    // The 8-byte double at DataStart and the completion byte at 9 match the
                    // offsets ReadMessage reads.
                    serializedMessage = new byte[(Int32) SerializerIndices.MessageTypeByteSize + 8 + 1];
                    BitConverter.GetBytes(progress.ProgressAmount).CopyTo(serializedMessage, (Int32)SerializerIndices.DataStart);
                    serializedMessage[9] = (byte)(progress.Complete ? 1 : 0);
                    break;

                case MessagingEnums.MessageTypes.CameraConfiguration:
                    // Null data sends a bare request of just the type byte.
                    if (message.Data == null)
                    {
                        serializedMessage = new byte[(Int32)SerializerIndices.MessageTypeByteSize];
                    }
                    else
                    {
                        CameraConfigurationData cameraData = MessageSerializer.DeserializeObject<CameraConfigurationData>(message.Data);
                        serializedMessage = Serializers.MobileBinaryMessages.CameraConfiguration.EncodeBinary(cameraData);
                    }
                    break;

                case MessagingEnums.MessageTypes.VideoAvailable:
                    VideoInformation videoInfo = MessageSerializer.DeserializeObject<VideoInformation>(message.Data);
                    // The URL goes last because its encoded length varies. The frame size is the
                    // fixed part plus that length.
                    byte[] url = BinaryParserHelper.GetVariableLengthEncodedString(videoInfo.Url);
                    int urlstart = (int) SerializerIndices.VideoAvailable_NumberIndex + 1;
                    int messageSize = urlstart + url.Length;       /* message type, then 32 byte string, one byte bool, one byte number, then the url */
                    serializedMessage = new byte[messageSize];
                    BinaryParserHelper.GetStringAsBytesWithSize(videoInfo.CameraName, 32).CopyTo(serializedMessage, (int) SerializerIndices.VideoAvailable_StringStart);
                    serializedMessage[(int)SerializerIndices.VideoAvailable_BoolIndex] = (byte) (videoInfo.Available ? 0x01 : 0x00);
                    serializedMessage[(int)SerializerIndices.VideoAvailable_NumberIndex] = videoInfo.CameraNumber;
                    url.CopyTo(serializedMessage, urlstart);
                    break;


                case MessagingEnums.MessageTypes.UserCoachPermissions:
                    // These remaining types use their own encoders on the deserialized object, and
                    // byte 0 is still overwritten with the type below.
                    var permission = MessageSerializer.DeserializeObject<UserPermissions>(message.Data);

                   serializedMessage = UserCoachPermissions.EncodeBinary(permission);
                    break;

                case MessagingEnums.MessageTypes.AccessRequest:
                    var req = MessageSerializer.DeserializeObject<AccessRequest>(message.Data);

                  serializedMessage =  AccessRequestSerializer.EncodeBinary(req);
                    break;
                case MessagingEnums.MessageTypes.AccessStatus:
                    var status = MessageSerializer.DeserializeObject<AccessStatus>(message.Data);

                    serializedMessage = AccessStatusSerializer.EncodeBinary(status);
                    break;

                case MessagingEnums.MessageTypes.ServiceMode:
                    var serviceMode = MessageSerializer.DeserializeObject<ServiceModeData>(message.Data);

                    serializedMessage = ServiceModeSerializer.EncodeBinary(serviceMode);
                    break;

                case MessagingEnums.MessageTypes.InternetInformation:
                    var internetInfo = MessageSerializer.DeserializeObject<InternetInformation>(message.Data);

                    serializedMessage = InternetInformationSerializer.EncodeBinary(internetInfo);
                    break;

                default:
                    Logger.Log( "SendMessage - Unhandled message type: " + message.MessageType.ToString());
                    // Null here skips the type byte and the logging below, and the caller receives
                    // null.
                    serializedMessage = null;
                    break;
            }

            if (serializedMessage != null)
            {
                // Every non-null frame gets its type in byte 0, including frames built by the
                // delegated encoders.
                serializedMessage[0] = (byte)message.MessageType;

                Logger.Log( "Outgoing binary message (" + serializedMessage.Length.ToString() + " bytes) : ");
                Logger.Log( BitConverter.ToString(serializedMessage));
            }
            return serializedMessage;
        }
    }
}
