/*
 * Holds the current team selection: one user for team light and a set of users for team entry.
 * Each selection change is saved to Grundlagen when one is set, and announced on the messenger.
 * ReadLastSettings restores both selections from Grundlagen 50 ms after a MandantSelectedMessage,
 * and does nothing while Grundlagen is null.
 */
using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.Messaging;
using TalriTia.Crypto;
using TalriTia.Database.Grundlagen;
using PocketTime.Model.Database;
using PocketTime.Model.Database.DatatypesApp;

namespace PocketTime.Model;

public class TeamErfassungManager : IRecipient<MandantSelectedMessage>
{
    public IGrundlagen? Grundlagen { get; set; }

    public ConcurrentBag<TypeUserApp> TeamErfassungSelectedUser { get; private set; } = new();

    public TeamErfassungManager()
    {
        WeakReferenceMessenger.Default.Register<MandantSelectedMessage>(this);
        // Grundlagen has no value yet during the constructor, so this call returns without reading
        // anything.
        ReadLastSettings();
    }
    public TypeUserApp? TeamLightSelectedUser { get; private set; } = null;

    public List<int> GetCurrentTeamLpeIds()
    {
        return TeamErfassungSelectedUser.Select(x => x.USR_LPE_ID).ToList();
    }

    public int TeamLightSelectedUserLpe => TeamLightSelectedUser?.USR_LPE_ID ?? 0;

    /// <summary>
    /// Team entry counts as active only with at least two users; a single selected user gives
    /// false.
    /// </summary>
    public bool TeamErfassungActive => TeamErfassungSelectedUser.Count > 1;

    public async Task TeamLightSelectionChanged(TypeUserApp? selectedUser)
    {
        TeamLightSelectedUser = selectedUser;

        if (Grundlagen != null)
            await Grundlagen.WriteObjectAsync(KeyNameMandant.TeamErfLightLastUser, selectedUser);

        WeakReferenceMessenger.Default.Send(new TeamLightUserSelectedMessage(TeamLightSelectedUser));
    }

    public async Task TeamErfassungSelectionChanged(IEnumerable<TypeUserApp> selectedUser)
    {
        // The bag is replaced rather than changed, so readers holding the old bag keep a stable
        // set.
        TeamErfassungSelectedUser = new ConcurrentBag<TypeUserApp>(selectedUser);

        if (Grundlagen != null)
            await Grundlagen.WriteObjectAsync(KeyNameMandant.TeamErfLastUserList, TeamErfassungSelectedUser);
        WeakReferenceMessenger.Default.Send(new TeamErfassungChangedMessage());
    }

    public async void Receive(MandantSelectedMessage message)
    {
        await Task.Delay(50).ContinueWith(t => ReadLastSettings());
    }

    private async Task ReadLastSettings()
    {
        if (Grundlagen == null) return;

        // Team Light
        var lastUser = await Grundlagen.TryReadObjectAsync<TypeUserApp>(KeyNameMandant.TeamErfLightLastUser);
        // Restoring goes through the normal change path, so a selection is written back and a
        // message is sent even if nothing changed.
        await TeamLightSelectionChanged(lastUser);

        // Teamerfassung
        var lastUsers = await Grundlagen.TryReadObjectAsync<List<TypeUserApp>>(KeyNameMandant.TeamErfLastUserList) ?? new List<TypeUserApp>();
        await TeamErfassungSelectionChanged(lastUsers);
    }
}
