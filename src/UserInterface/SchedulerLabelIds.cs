/*
 * Scheduler labels: presence uses 0 and 1, Erfassung uses 10 and 11.
 */
namespace PocketTime.UserInterface;
public enum SchedulerLabelIds
{
    //Netto
    Presence = 0,
    PresenceOpen = 1,

    //Erfassung
    Erfassung = 10,
    ErfassungOpen = 11,
}
