/*
 * Read-only texts that a selectable object supplies for list display and filtering.
 */
namespace PocketTime.Model.Database.Interfaces;
public interface IObjectSelectionType
{
    string ListHeader { get; }
    string ListDetail { get; }
    string Bezeichnung { get; }
    string Filter { get; }
    string Zusatztext { get; }
}
