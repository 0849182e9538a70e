/*
 * Two grouping modes for entries: by time or by object.
 */
namespace PocketTime.UserInterface;
public enum ErfassungGrouping
{
    ByTime,
    ByObject
}
