/*
 * Names the response header that reports how many entities are still left.
 */
namespace CloudService.RestApi;

public static class ResponseHeaderNames
{
    public const string NumberOfEntitesLeft = "X-remainingData";
}
