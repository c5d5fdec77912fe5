namespace SolleVia.Viper;

/// <summary>What became of one console-feed AMI block.</summary>
public enum ViperConsoleFeedOutcome
{
    Decoded,
    Duplicate,
    Expired,
    Ignored,
    IncompleteFrame,
    Malformed,
    Unsupported,
    UnsupportedCapacity,
}

/// <summary>The park-related event an AMI block describes.</summary>
public enum ViperParkEventKind
{
    Unknown,
    Parked,
    Unparked,
    Abandoned,
    TimedOut,
    ChannelHungUp,
    HoldWarning,
    LineConnected,
    LineHeld,
}
