using TalriTia.SignalR.Client;

namespace TalriTia.SignalR;

/// <summary>
/// Notification from server a one client. Client should load the content and act accordingle
/// </summary>
public class SignalRNotification
{

    /// <summary>
    /// Being required, every object initializer for this class or its subclasses must set Target.
    /// </summary>
    public required ClientType Target { get; set; }

    public override string ToString()
    {
        return $"SignalR Notification Target: {Target}";
    }
}

/// <summary>
/// Inherits DAT_ID and Target from NewFileFromBoNotification, but its ToString reports only the
/// file name and target.
/// </summary>
public class FileRequestNotification : NewFileFromBoNotification
{
    public string? Filename { get; set; }

    public override string ToString()
    {
        return $"SignalR FileRequestNotification for file {Filename} Target: {Target}";

    }
}

public class NewFileFromBoNotification : SignalRNotification
{
    public int DAT_ID { get; set; } 

    public override string ToString()
    {
        return $"SignalR NewFileFromBoNotification for DAT_ID {DAT_ID} Target: {Target}";
    }
}
