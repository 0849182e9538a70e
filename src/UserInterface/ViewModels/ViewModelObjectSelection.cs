/*
 * Lets the user pick one record of a given object type from a searchable list and returns its key
 * to the previous page. The constructor starts an initial load through FilterList, which turns a
 * search text into a filter, reads up to a configured number of rows from the tenant's repository
 * and passes them to SetObjectsToShow. SetObjectsToShow narrows the rows by cost-type or
 * cost-centre permissions and by the predefined filter values, then sorts them into Objects.
 * ObjectSelection navigates back with the chosen record's ObjectType and DbKey.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PocketTime.Model;
using PocketTime.Model.Database;
using PocketTime.Model.Database.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PocketTime.UserInterface
{
    public partial class ViewModelObjectSelection<T> : ObservableObject, IViewModelObjectSelection
        where T : IAppTypeBase, IObjectSelectionType, new()
    {
        private readonly PocketTime.Model.Database.IRepository _repository;
        private readonly PocketTime.Model.ObjectType _objectType;
        private readonly List<string> _predefinedFilter;
        /// <summary>
        /// Its PermittedKostenarten and PermittedKostenstellen lists restrict which rows are shown;
        /// an empty list means no restriction.
        /// </summary>
        private readonly ActiveUserPermissions _permissions;
        private readonly Model.Database.Mandanten.IMandant _mandant;


        /// <summary>
        /// Changing this also raises a change for RowDefinitions, so the layout switches between
        /// two and three rows.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(RowDefinitions))]
        private bool _searchIsFocused;

        /// <summary>
        /// überschrift:
        /// </summary>
        public string ObjectHeader
        {
            get
            {
                switch (_objectType)
                {
                    case Model.ObjectType.Address:
                        return PocketTime.Resources.LangRes.Address;
                    case Model.ObjectType.Projekt:
                        return PocketTime.Resources.LangRes.Project;
                    case Model.ObjectType.Material:
                        return PocketTime.Resources.LangRes.Material;
                    case Model.ObjectType.Kostenart:
                        return PocketTime.Resources.LangRes.Kostenart;
                    case Model.ObjectType.Kostenstelle:
                        return PocketTime.Resources.LangRes.Kostenstelle;
                    case Model.ObjectType.Auftrag:
                        return PocketTime.Resources.LangRes.Auftrag;
                    case Model.ObjectType.Werkauftrag:
                        return PocketTime.Resources.LangRes.Werkauftrag;
                    case Model.ObjectType.Km:
                        return PocketTime.Resources.LangRes.Km;
                    case Model.ObjectType.Spesen:
                        return PocketTime.Resources.LangRes.Spesen;
                    default:
                        // Returned for any object type not listed above.
                        return "unknown!";
                }
            }
        }

        [ObservableProperty]
        private IList<T> _objects = new List<T>();


        public ViewModelObjectSelection(Model.Database.IRepositoryFactory repositoryFactory, 
                                        Model.Database.Mandanten.IMandant mandant, 
                                        Model.ObjectType objectType, 
                                        List<string> predefinedFilter,
                                        ActiveUserPermissions permissions)
        {
            // The repository is bound to this tenant's MandantId, so every later query reads only
            // that tenant's data.
            _repository = repositoryFactory.CreateRepository(mandant.MandantId);
            _objectType = objectType;
            _predefinedFilter = predefinedFilter;
            _permissions = permissions;
            _mandant = mandant;    

            // Raised here because ObjectHeader depends only on _objectType, which is fixed from
            // this point on.
            OnPropertyChanged(nameof(ObjectHeader));

            // The returned task is not awaited, so the constructor finishes before the first list
            // arrives in Objects.
            FilterList();
        }

        private void SetObjectsToShow(List<T> items)
        {
            // Permission filtering runs after the row limit has been applied in the query, so
            // fewer rows than the limit may remain.
            if (_objectType == Model.ObjectType.Kostenart && _permissions.PermittedKostenarten.Any())
            {
                items = items.Where(x => _permissions.PermittedKostenarten.Contains(x.DbKey)).ToList();
            }
            else if (_objectType == Model.ObjectType.Kostenstelle && _permissions.PermittedKostenstellen.Any())
            {
                items = items.Where(x => _permissions.PermittedKostenstellen.Contains(x.DbKey)).ToList();
            }

            // An empty predefined filter keeps every item; otherwise an item stays only if its
            // Filter value is one of the given strings.
            if (_predefinedFilter.Count == 0)
            {
                Objects = items.OrderBy(x => x.ListHeader).ToList();
            }
            else
            {
                Objects = items.Where(x => _predefinedFilter.Contains(x.Filter)).OrderBy(x => x.ListHeader).ToList();
            }
        }

        /// <summary>
        /// objekt auswählen
        /// </summary>
        public async Task ObjectSelection(object selecteItem)
        {
            // Items of any other type are ignored and no navigation happens.
            if (selecteItem is T)
            {
                T selectedObject = (T)selecteItem;

                TalriTia.Log.logger.Trace("ObjectSelection: navigate back");

                // ".." goes back one page, and the dictionary passes ObjectType and DbKey to it as
                // navigation parameters.
                try
                {
                    //Zurücknavigieren - mit Parametern
                    await Microsoft.Maui.Controls.Shell.Current.GoToAsync("..",
                        new Dictionary<string, object>
                        {
                            ["ObjectType"] = _objectType,
                            ["DbKey"] = selectedObject.DbKey
                        });
                }
                catch (Exception ex)
                {
                    // A failed navigation is only logged; the page stays where it is.
                    TalriTia.Log.logger.Error(ex);
                }

            }
        }

        /// <summary>
        /// Tabelle wird gefiltert
        /// </summary>
        public async Task FilterList(string query = "")
        {
            try
            {
                var numberOfObjects = await GetNumberOfObjectsToDisplay();

                // Words are split on spaces and empty entries are dropped, so "foo  bar" gives two
                // words and an empty query gives none.
                var queryWords = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);

                var list = new List<string>();

                foreach (var word in queryWords)
                {
                    // Each apostrophe is doubled so a word containing one stays inside the quoted
                    // literal.
                    var escapedWord = word.Replace("'", "''");
                    list.Add($"({"ListHeader"} like '%{escapedWord}%' or {"ListDetail"} like '%{escapedWord}%' )");
                }

                // Every word has to match in either column, e.g. "foo bar" gives the foo clause
                // AND the bar clause; no words gives an empty filter string.
                var filter = string.Join(" AND ", list);

                // numberOfObjects is passed as the value for the limit placeholder.
                var items = await _repository.Select<T>(filter, "order by ListHeader ASC limit ?", numberOfObjects);

                SetObjectsToShow(items);

            }
            catch (Exception ex)
            {
                // Any failure while reading or filtering is logged and leaves Objects unchanged.
                TalriTia.Log.logger.Error(ex);
            }
        }

        private Task<int> GetNumberOfObjectsToDisplay()
        {

            if (_mandant.GrundlagenMandant != null)
            {
                // Reads the initial-load setting from the base tenant, with 100 as the default
                // value.
                return _mandant.GrundlagenMandant.ReadAsync(KeyNameMandant.SettingObjectSelectionInitialLoad, 100, true);
            }
            // Without a base tenant the limit is always 100.
            return Task.FromResult(100);
        }

        /// <summary>
        /// A new Command is built on each read of this property; it reruns FilterList with the
        /// entered text.
        /// </summary>
        public System.Windows.Input.ICommand PerformSearch =>
            new Microsoft.Maui.Controls.Command<string>(async (query) =>
            {
                await FilterList(query);
            });

        public Microsoft.Maui.Controls.RowDefinitionCollection RowDefinitions
        {
            get
            {
                // While the search box is not focused, an auto-sized row sits above a single star
                // row.
                if (!SearchIsFocused)
                {
                    return new Microsoft.Maui.Controls.RowDefinitionCollection
                    {
                        new Microsoft.Maui.Controls.RowDefinition(Microsoft.Maui.GridLength.Auto),
                        new Microsoft.Maui.Controls.RowDefinition(Microsoft.Maui.GridLength.Star),
                    };
                }
                // While the search box is focused, a second star row is added below the first, so
                // the two star rows share the remaining height.
                return new Microsoft.Maui.Controls.RowDefinitionCollection
                {
                    new Microsoft.Maui.Controls.RowDefinition(Microsoft.Maui.GridLength.Auto),
                    new Microsoft.Maui.Controls.RowDefinition(Microsoft.Maui.GridLength.Star),
                    new Microsoft.Maui.Controls.RowDefinition(Microsoft.Maui.GridLength.Star),
                };
            }
        }
   }
}
