/*
 * View model contract for picking an object from a filterable list.
 */
using System.Threading.Tasks;

namespace PocketTime.UserInterface;
public interface IViewModelObjectSelection
{
    Task ObjectSelection(object selecteItem);
    Task FilterList(string query = "");
    bool SearchIsFocused { get; set; }
}
