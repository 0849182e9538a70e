/*
 * Time ranges for filtering entries: day, week or month.
 */
namespace PocketTime.UserInterface;
public enum ErfassungTimeFilters
{
    Day,
    Week,
    Month
}
