/*
 * Builds two lists of users for team selection: one where a single "team light" user is picked,
 * and one where several users are picked for team capture. LoadData reads the current selections
 * from TeamErfassungManager, queries the users from the repository and marks the matching entries
 * as selected. It runs from the constructor and again whenever a permissions or team-capture
 * message arrives. User actions go through SelectionTeamLightChanged and
 * TeamErfassungUserSelected, which pass the new selection back to the manager and raise change
 * notifications for the derived properties.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using TalriTia;
using NLog;
using PocketTime.Model;
using PocketTime.Model.Database;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Model.Database.Mandanten;

namespace PocketTime.UserInterface;

/// <summary>
/// Pairs a database user with a selection flag that the lists bind to.
/// </summary>
public class TeamSelectionUser
{
	public TeamSelectionUser(TypeUserApp dbItem, bool selected = false)
	{
		DbItem = dbItem;
		UserSelected = selected;
	}

	public TypeUserApp DbItem { get; }
	public bool UserSelected { get; set; }
	public string UserName => DbItem.USR_UserName;
}

public partial class ViewModelTeamSelection : ObservableObject, IRecipient<PermissionsChangedMessage>, IRecipient<TeamErfassungChangedMessage>
{
	private readonly IMandant _mandant;
	private readonly ActiveUserPermissions _permissions;
	private readonly IRepositoryFactory _repositoryFactory;
	private readonly TeamErfassungManager _teamErfassungManager;
	private bool _loadDataRunning;

	public ViewModelTeamSelection(IMandant mandant, TeamErfassungManager teamErfasungManager, ActiveUserPermissions userPermissions, IRepositoryFactory repositoryFactory)
	{
		WeakReferenceMessenger.Default.Register<PermissionsChangedMessage>(this);
		WeakReferenceMessenger.Default.Register<TeamErfassungChangedMessage>(this);

		_mandant = mandant;
		_permissions = userPermissions;
		_repositoryFactory = repositoryFactory;
		_teamErfassungManager = teamErfasungManager;

		LoadData();
	}

	/// <summary>
	/// Gives two star rows when both team modes are permitted and one otherwise. A new collection
	/// is built on every read, so LoadData must raise a change notification for the grid to update.
	/// </summary>
	public RowDefinitionCollection GridMainRowDefinition => TeamLightPermitted && TeamFullPermitted ? new RowDefinitionCollection(new[]
		{
			new RowDefinition(GridLength.Star),
			new RowDefinition(GridLength.Star)
		}) : new RowDefinitionCollection(new[]
		{
			new RowDefinition(GridLength.Star)
		});

	public bool TeamLightPermitted => _permissions.TeamLight;
	public bool TeamFullPermitted => _permissions.TeamErfassung || _permissions.TeamPräsenz;
	public bool TeamErfassungDeactivated => !_teamErfassungManager.TeamErfassungActive;

	public bool IAmNotInSelectedTeam
	{
		get
		{
			if (TeamErfassungDeactivated) return false;

			// The light-selected user is checked first, then the logged-in user, then 0. For
			// example, with no light user and logged-in LPE 5, the result is true unless a
			// selected team member has LPE 5.
			var res = TeamMembersErfassung.Where(x => x.UserSelected).Select(x => x.DbItem.USR_LPE_ID).Contains(_teamErfassungManager.TeamLightSelectedUser?.USR_LPE_ID ?? _permissions.LoggedInUser?.USR_LPE_ID ?? 0);

			return !res;
		}
	}

	#region Load Data  --------------------------------------------------------------------------------------------------

	public async Task LoadData()
	{
		Log.logger.Warn($"LoadData {_loadDataRunning}");
		// A call made while a load is still running returns at once, so a message that arrives
		// mid-load starts no second load. The finally block clears the flag.
		if (_loadDataRunning) return;

		_loadDataRunning = true;
		try
		{
			SelectedUser = _teamErfassungManager.TeamLightSelectedUser;
			var users = await GetAllPermittedUser(_repositoryFactory.CreateRepository(_mandant.MandantId), _permissions);
			TeamMembersLight = new(users
				.Select(x =>
				{
					// A stored light LPE of 0 means nothing is chosen, so the logged-in user's
					// entry is marked as the default.
					var selected = (_teamErfassungManager.TeamLightSelectedUserLpe != 0
							? _teamErfassungManager.TeamLightSelectedUserLpe
							: _mandant.LoggedInLpeId)
						== x.USR_LPE_ID;
					return new TeamSelectionUser(x, selected);
				}).OrderBy(x => x.UserName));
			// A user is marked selected when its LPE id appears among the manager's team-capture
			// users.
			TeamMembersErfassung = new(users.Select(user => (user, selected: _teamErfassungManager.TeamErfassungSelectedUser.Select(x => x.USR_LPE_ID).Contains(user.USR_LPE_ID)))
				.OrderBy(a => a.user.USR_UserName)
				.Select(a => new TeamSelectionUser(a.user, a.selected)));

		}
		catch (Exception ex)
		{
			Log.logger.Error(ex);
		}
		finally
		{
			_loadDataRunning = false;
			// These notifications are raised in finally, so the view refreshes even when loading
			// threw.
			OnPropertyChanged(nameof(IAmNotInSelectedTeam));
			OnPropertyChanged(nameof(TeamLightPermitted));
			OnPropertyChanged(nameof(TeamFullPermitted));
			OnPropertyChanged(nameof(GridMainRowDefinition));
		}
	}

	[SuppressMessage("Style", "IDE0060:Nicht verwendete Parameter entfernen")]
	public static async Task<List<TypeUserApp>> GetAllPermittedUser(IRepository repository, ActiveUserPermissions permissions)
	{
		List<TypeUserApp> users;

		// With exactly one permitted id, the whole user table is read without a filter. Otherwise
		// users are filtered by the permitted ids, and an empty id list gives no users.
		if (permissions.PermittedLpeIds.Count == 1)
		{
			// Ist wahrscheinlich schneller
			users = await repository.Query<TypeUserApp>(false).ToListAsync();
		}
		else
		{
			users = await repository.Query<TypeUserApp>(false).Where(x => permissions.PermittedLpeIds.Contains(x.USR_LPE_ID)).ToListAsync();
		}

		return users;
	}

	#endregion

	#region Responders  -------------------------------------------------------------------------------------------------

	[RelayCommand]
	public async Task SelectionTeamLightChanged()
	{
		if (SelectedUser is TeamSelectionUser selectedUser)
		{
			Log.logger.Info($"TeamErfassung Light: User changed to {selectedUser.UserName}, LPE {selectedUser.DbItem.USR_LPE_ID}");
			// Choosing your own user passes null to the manager instead of your database item.
			var user = selectedUser.DbItem.USR_LPE_ID == _mandant.LoggedInLpeId ? null : selectedUser.DbItem;
			await _teamErfassungManager.TeamLightSelectionChanged(user);
			if (!IAmNotInSelectedTeam)
			{
				// The navigation task is not awaited. After 100 ms it moves to the capture page on
				// the main thread.
				Task.Delay(100).ContinueWith(t =>
				{
					MainThread.BeginInvokeOnMainThread(async () =>
					{
						await Shell.Current.GoToAsync("///Erfassung");
					});
				});
			}
		}
	}

	/// <summary>
	/// Receive must return void to match IRecipient. LoadData catches its own exceptions.
	/// </summary>
	public async void Receive(TeamErfassungChangedMessage message)
	{
		await LoadData();
	}

	public async void Receive(PermissionsChangedMessage message)
	{
		await LoadData();
	}

	#endregion

	#region Helper Responders  -------------------------------------------------------------------------------------------

	internal async Task TeamErfassungUserSelected(string userName)
	{
		// Builds new objects in a new list, toggling every entry whose name matches, so the
		// binding sees a changed reference.
		TeamMembersErfassung = new(TeamMembersErfassung.Select(x => new TeamSelectionUser(x.DbItem,
					x.UserName == userName ? !x.UserSelected : x.UserSelected))
				.OrderBy(x => x.UserName));
		await _teamErfassungManager.TeamErfassungSelectionChanged(TeamMembersErfassung.Where(x => x.UserSelected).Select(x => x.DbItem));
		OnPropertyChanged(nameof(TeamMembersErfassung));
		OnPropertyChanged(nameof(TeamErfassungDeactivated));
		OnPropertyChanged(nameof(IAmNotInSelectedTeam));
	}
	#endregion
	#region Observable Properties---------------------------------------------------------------------------------------

	[ObservableProperty]
	private List<TeamSelectionUser> _teamMembersLight = [];

	[ObservableProperty]
	private List<TeamSelectionUser> _teamMembersErfassung = [];

	/// <summary>
	/// Typed as object; SelectionTeamLightChanged acts only when it holds a TeamSelectionUser.
	/// </summary>
	public object? SelectedUser { get; set; }

	#endregion
}
