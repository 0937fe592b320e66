namespace IxlaRo.Serializers
{
    /// <summary>
    /// Byte positions and sizes in the binary frames; byte 0 is the message type. User entries
    /// (LinkUpdate) are offsets from the start of the entry: GUID, first, last, user name, role,
    /// video flag.
    /// </summary>
    public enum SerializerIndices
    {
        MessageType = 0,
        DataStart = 1,
        MessageTypeByteSize = 1,
        GuidByteLength = 16,
        LinkUpdate_GuidStart = 1,
        LinkUpdate_UserInfoStart = 18,
        UserNames_FirstNameStart = 16,
        UserNames_FirstNameStringLength = 32,
        UserNames_LastNameStart = 48,
        UserNames_LastNameStringLength = 32,
        UserNames_UserNameStart = 80,
        UserNames_UserNameStringLength = 64,
        UserNames_CoachRoleStart = 144,
        UserNames_VideoPermissionStart = 145,
        UserCoachRole_GuidStart = 1,
        UserCoachRole_MessageSize = 18,
        RemoveLinkedUser_MessageSize = 17,
        SoftwareUpdateLength = 6,
        ActionCommand_Value = 4,
        VideoAvailable_StringStart = 1,
        VideoAvailable_BoolIndex = 33,
        VideoAvailable_NumberIndex = 34
    }
}
