/*
 * Sets up a company as the login does and feeds synced rows into it through the app's own data
 * processor. Select saves the company login, selects the company and applies the rows. Apply can
 * also be called on its own to feed more rows into a selected company. SelectWithDemoUser builds
 * on Select with the rows of UsersAndGroups.
 */
using CloudService.Model.Database.Datatypes;
using PocketTime.Model;
using PocketTime.Model.Database;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Model.Database.Interfaces;
using PocketTime.Model.Database.Mandanten;
using TalriTia;
using TalriTia.Crypto;

namespace PocketTime.Tests.Model;

/// <summary>Selects a company the way the login does, and feeds it synced users, groups and team rows.</summary>
public static class Company
{
    /// <summary>
    /// The company password and the crypto key. Their concatenation is the key every row of
    /// UsersAndGroups is encrypted with.
    /// </summary>
    public const string Password = "pw", CryptoKey = "key";

    /// <summary>
    /// Seven cloud rows with ids 1 to 7: user Demo (password demo, group 1), user anna (password
    /// anna, group 2), the groups Team and Solo, Team's member entry for LPE 2, and one GruppenKS
    /// and one GruppenKA row for group 1. The bookingLock value sets BER_Buchungssperre on group 1
    /// only.
    /// </summary>
    public static Data[] UsersAndGroups(DateTime bookingLock) =>
    [
        TestApp.Row(1, "PT2_InternUsers", new TypeUserApp { USR_ID = 1, USR_LPE_ID = 1, LPE_Nr = 1, USR_Kurz = "Demo", USR_UserName = "Demo User", USR_UserPW = Hash.GetHash("demo", true), USR_BER_ID = 1 }, Password + CryptoKey),
        TestApp.Row(2, "PT2_InternUsers", new TypeUserApp { USR_ID = 2, USR_LPE_ID = 2, LPE_Nr = 2, USR_Kurz = "anna", USR_UserPW = Hash.GetHash("anna", true), USR_BER_ID = 2 }, Password + CryptoKey),
        TestApp.Row(3, "PT2_Gruppen", new Gruppen { BER_ID = 1, BER_Bezeichnung = "Team", BER_Typ = "11111", BER_Art = "1", BER_Praesenzzeit = 1, BER_TageVeraenderbar = 5, BER_Buchungssperre = bookingLock, BER_Teamerfassung = 1 }, Password + CryptoKey),
        TestApp.Row(4, "PT2_Gruppen", new Gruppen { BER_ID = 2, BER_Bezeichnung = "Solo", BER_Typ = "10000", BER_Art = "0000", BER_InZukunftErlauben = 1, BER_TageVeraenderbar = 365 }, Password + CryptoKey),
        TestApp.Row(5, "PT2_GruppenTeam", new GruppenTeam { GTE_ID = 1, GTE_BER_ID = 1, GTE_LPE = 2 }, Password + CryptoKey),
        TestApp.Row(6, "PT2_GruppenKS", new GruppenKS { GKS_ID = 1, GKS_BER_ID = 1, GKS_KS = "300" }, Password + CryptoKey),
        TestApp.Row(7, "PT2_GruppenKA", new GruppenKA { GKA_ID = 1, GKA_BER_ID = 1, GKA_KA = "100" }, Password + CryptoKey),
    ];

    public static async Task<IMandant> Select(int mandantId, params Data[] rows)
    {
        // The PIN equals the company id, and the password is stored RC4-encrypted beside the plain
        // crypto key.
        await TestApp.Get<IAppSettings>().SaveMandant(new MandantLogin
        {
            MandantId = mandantId, MandantPin = mandantId, MandantFirma = $"Firma {mandantId}",
            MandantPassword = RC4.Encrypt(Password)!, CryptoKey = CryptoKey
        });
        var mandant = TestApp.Get<IMandant>();
        await mandant.SelectMandant(mandantId, false);
        // Rows are applied only after the selection, because Apply takes the company's id and
        // encryption password from the mandant.
        await Apply(mandant, rows);
        return mandant;
    }

    /// <summary>
    /// Processes the rows as one batch starting at data id 0, using the company's encryption
    /// password, and returns the processor's result tuple as it is.
    /// </summary>
    public static Task<(bool moreDataToProcess, long lastDataId, bool singleMessageReceived, HashSet<Type> changedTypes, bool needSyncReset)>
        Apply(IMandant mandant, params Data[] rows) =>
        TestApp.Get<IDataProcessorFactory>().CreateDataProcessor(mandant.MandantId, mandant.EncryptionPassword)
            .ProcessDataEntries(mandant.MandantId, new RowsFromCloud(rows), 0, mandant.GrundlagenMandant);

    /// <summary>Logs the demo user in and loads the permissions of its group.</summary>
    public static async Task<IMandant> SelectWithDemoUser(int mandantId)
    {
        // Group Team's booking lock lies 10 days back.
        var mandant = await Select(mandantId, UsersAndGroups(DateTime.Today.AddDays(-10)));
        // Logging in as demo with the password demo must succeed before the group's permissions
        // are loaded.
        Assert.Equal(UserLoginResult.Success, await mandant.SelectUser(0, "demo", "demo"));
        await TestApp.Get<ActiveUserPermissions>().LoadForUser();
        return mandant;
    }
}
