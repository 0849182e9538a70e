namespace TalriTia.Maui.Mailing;

public static class EmailHelper
{
    /// <summary>Opens a new mail with the given files attached in the device's mail app.</summary>
    public static Task SendMail(string subject, string body, string[] to, string[] attachments)
    {
        var message = new EmailMessage { Subject = subject, Body = body, To = to.ToList() };
        foreach (var file in attachments)
            message.Attachments.Add(new EmailAttachment(file));
        return Email.Default.ComposeAsync(message);
    }
}
