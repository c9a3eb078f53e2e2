namespace RenvaLio
{
    /// <summary>
    /// The kinds of notification that acknowledge a set command sent to the display
    /// </summary>
    internal enum AckFunctions
    {
        PowerStatusAcknowledgementReceived,
        InputStatusAcknowledgementReceived,
        AudioMuteStatusAcknowledgementReceived,
        VolumeStatusAcknowledgementReceived,
        VideoMuteStatusAcknowledgementReceived
    }
}
