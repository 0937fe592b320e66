namespace IxlaRo.Serializers.MobileBinaryMessages
{
    /// <summary>
    /// Fixed frame and field sizes: network connect 102 (password of 63 from byte 39), mobile
    /// details 181.
    /// </summary>
    public enum MessageSizes
    {
        WifiConnect_BYTES = 102,
        NetworkPasscode = 63,
        MobileInfo_BYTES = 181
    }
}
