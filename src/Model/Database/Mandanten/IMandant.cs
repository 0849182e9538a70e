/*
 * Contract for the active mandant session: it holds the mandant id, the id before a reset, the
 * encryption password and the logged-in user, selects a mandant and a user, saves and deletes
 * entries and ends open ones, and exposes the mandant's Grundlagen and the last server response.
 */
using TalriTia.Database.Grundlagen;
using TalriTia.SettingsManager;
using static TalriTia.SignalR.LoginResult;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Model.Database.Interfaces;
using System;
using System.Threading.Tasks;

namespace PocketTime.Model.Database.Mandanten;

public interface IMandant
{
    int MandantId { get; }
    int MandantIdBeforeReset { get; }
    string EncryptionPassword { get; }
    int LoggedInLpeId { get; }

    TypeUserApp? LoggedInUser { get; }

    Task DeleteData<Ttable>(Ttable entity) where Ttable : IEditableType, IAppTypeBase, new();
    /// <summary>
    /// Constrained to types that have a date, start, end and duration together with the editable
    /// fields.
    /// </summary>
    Task<T?> EndLastOpenEntity<T>(DateTime timeEnd, int lpeId) where T : class, IDateTypeWithStartStop, IEditableType, new();
    Task<Ttable?> SaveData<Ttable>(Ttable entity) where Ttable : class, IEditableType, new();


    /// <summary>
    /// Login Mandant 
    /// immer mit SignalR verbinden, aber login mit flag.
    /// </summary>
    Task SelectMandant(int mandantId, bool doSignalRLogin);

    /// <summary>
    /// Every parameter is optional; the outcome is one of the four UserLoginResult values.
    /// </summary>
    Task<UserLoginResult> SelectUser(int lpeId = 0, string? userKurz = null, string? password = null, bool fromTerminal = false);

    Task<TypeZErfassungApp?> GetErfassungCopyToResume(Guid guid);

    IGrundlagen GrundlagenMandant { get; }

    void ResetMandant();

    ResponseMessage? LastServerResponse { get; }

    void LogoutUser();
}

public enum UserLoginResult
{
    Success,
    UserWrong,
    PasswordWrong,
    Error,
}
