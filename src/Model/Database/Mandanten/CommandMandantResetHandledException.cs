namespace PocketTime.Model.Database.Mandanten;

/// <summary>A reset command from the cloud was handled: stop processing the data of this page.</summary>
public class CommandMandantResetHandledException : Exception
{
}
