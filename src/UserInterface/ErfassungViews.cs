/*
 * Two views: presence entries or Erfassung entries.
 */
namespace PocketTime.UserInterface;
public enum ErfassungViews
{
    Presence,
    Erfassung
}
