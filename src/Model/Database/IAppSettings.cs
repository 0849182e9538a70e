/*
 * Contract for stored login and terminal settings: it loads and saves mandant logins, including
 * the last used one, lists users, records the last user for a mandant, and exposes whether the
 * terminal is active and its timeout.
 */
using TalriTia.Database.Grundlagen;
using TalriTia.SettingsManager;
using PocketTime.Model.Database.DatatypesApp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PocketTime.Model.Database;
public interface IAppSettings
{
    Task<MandantLogin> GetLastMandantLogin();
    Task<MandantLogin> GetMandantLogin(int mandantId);
    Task SaveMandant(MandantLogin mandant);
    Task<List<MandantLogin>> GetMandanten();

    Task<List<UserLogin>> GetUser();
    Task RememberLastUser(UserLogin userLogin, int mandantId);
    SettingsManager<IGrundlagen> SettingsManager { get; }
    Task<bool> IsTerminalActive();
    TimeSpan GetTerminalTimeout();
    Task DeleteAccountMandant(int userIdToDelete);
}
