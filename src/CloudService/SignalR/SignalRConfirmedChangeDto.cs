/*
 * Carries the key, optional Guid and type of a confirmed change; ToString formats all three for
 * logs.
 */
namespace CloudService.SignalR;

public class SignalRConfirmedChangeDto
{
    public string DbKey { get; set; }

    public Guid? Guid { get; set; }

    public string Type { get; set; }

    public override string ToString()
    {
        return $"Confirmed change for Type {Type} with Key {DbKey} and Guid {Guid}";
    }
}
