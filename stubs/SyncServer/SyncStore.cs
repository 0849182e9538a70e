// Stand-in replacement of the PocketTime cloud service: the in-memory state (mandants, Data rows, changes, files,
// app versions) and the loading of the JSON data file. Entity values are encrypted with the project's own AesHelper.
using CloudService.Model.Database.Datatypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalriTia;
using TalriTia.Crypto;
using TalriTia.SignalR;
using TalriTia.Update;

namespace PocketTime.SyncServer;

public sealed class MandantInfo
{
    public int Id { get; init; }
    public int Pin { get; init; }
    public string Password { get; init; } = "";
    public string CryptoKey { get; init; } = "";
    public string Firma { get; init; } = "";
    public bool Inactive { get; init; }
    /// <summary>AesHelper.GetCryptoCheckString(CryptoKey), computed at load; returned by Login.</summary>
    public string CryptoCheckString { get; init; } = "";
    /// <summary>The message sent with the login answer (null: none).</summary>
    public LoginMessage? Message { get; init; }
    /// <summary>Key of the entity values, as the app builds it: mandant password + crypto key.</summary>
    public string EncryptionPassword => Password + CryptoKey;
}

/// <summary>A message for the app after login: HTML text, when to show it, on which platforms ("android", "ios", "win")
/// and up to which app version (empty: all).</summary>
public sealed record LoginMessage(string Html, SignalRMessageOption Option, string Platform, string AppVersion);

/// <summary>A released version of a product (the app is product 84) and the name of its installer file.</summary>
public sealed record UpdateVersion(int ProId, string Name, AutoUpdateOption AutoUpdate, string File);

public sealed record UploadedFile(int MandantId, string Type, string FileName, byte[] Content, DateTime Received);

public sealed class SyncStore
{
    /// <summary>Dat_Typ → property of the entity JSON that holds its DbKey (primary key).</summary>
    public static readonly IReadOnlyDictionary<string, string> KeyProperties = new Dictionary<string, string>
    {
        ["PT2_InternUsers"] = "USR_ID", ["PT2_Gruppen"] = "BER_ID", ["PT2_Kostenarten"] = "ZKA_Nr",
        ["PT2_Kostenstellen"] = "ZKS_Nr", ["PT2_Projekt"] = "PRO_ID", ["PT2_KAuftrag"] = "RKA_ID",
        ["PT2_KWerkauftrag"] = "RKA_ID", ["PT2_Adressen"] = "ADR_ID", ["PT2_Material"] = "MAT_ID",
        ["PT2_GruppenKA"] = "GKA_ID", ["PT2_GruppenKS"] = "GKS_ID", ["PT2_Filter"] = "PFI_ID",
        ["PT2_GruppenTeam"] = "GTE_ID", ["PT2_Projektphasen"] = "ID", ["PT2_FakturaTypes"] = "Code",
        ["PT2_GruppenFaktura"] = "GFT_ID", ["PT2_Erfassung"] = "Guid", ["PT2_Praesenz"] = "Guid",
        ["PT2_Dateien"] = "Guid",
    };

    public const string CommandType = "Command";

    private readonly object _lock = new();
    private readonly List<MandantInfo> _mandants = new();
    private readonly List<Data> _rows = new();
    private readonly List<Change> _changes = new();
    private readonly List<UploadedFile> _files = new();
    private readonly List<UpdateVersion> _versions = new();
    private readonly Dictionary<string, int> _connections = new();
    private long _lastDatId, _lastQueId;

    /// <summary>Raised with the mandant id after its data changed (the host pushes DataUpdateAvailable).</summary>
    public event Action<int>? DataChanged;

    /// <summary>When set, REST calls without a connection id are refused with 401 (default: accepted).</summary>
    public bool RequireConnectionId { get; set; }

    /// <summary>Folder that uploaded files are also written to (null: memory only).</summary>
    public string? FilesFolder { get; set; }

    public IReadOnlyList<MandantInfo> Mandants { get { lock (_lock) return _mandants.ToList(); } }

    public MandantInfo? FindMandant(int id) { lock (_lock) return _mandants.Find(m => m.Id == id); }

    public MandantInfo? FindMandantByPin(int pin) { lock (_lock) return _mandants.Find(m => m.Pin == pin && !m.Inactive); }

    // ---- data file -------------------------------------------------------------------------------------

    public static SyncStore LoadFile(string path) => Load(File.ReadAllText(path));

    /// <summary>Reads a data file: { "mandants": [ { id, pin, password, cryptoKey, firma, inactive?,
    /// message?: { html, option?, platform?, appVersion? }, data: { Dat_Typ: [entity, ...] }, generateProjects?,
    /// commands?: [ { key, timeStamp? } ] } ], "versions"?: [ { proId, name, autoUpdate?, file } ] }.</summary>
    public static SyncStore Load(string json)
    {
        var store = new SyncStore();
        var root = JsonConvert.DeserializeObject<JObject>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None })!;
        foreach (JObject m in root["mandants"] ?? new JArray())
        {
            var cryptoKey = (string?)m["cryptoKey"] ?? "";
            var mandant = new MandantInfo
            {
                Id = (int)m["id"]!, Pin = (int)m["pin"]!, Password = (string?)m["password"] ?? "",
                CryptoKey = cryptoKey, Firma = (string?)m["firma"] ?? "", Inactive = (bool?)m["inactive"] ?? false,
                CryptoCheckString = AesHelper.GetCryptoCheckString(cryptoKey),
                Message = m["message"] is JObject msg ? new LoginMessage((string?)msg["html"] ?? "",
                    (SignalRMessageOption)((int?)msg["option"] ?? 0), (string?)msg["platform"] ?? "", (string?)msg["appVersion"] ?? "") : null,
            };
            store._mandants.Add(mandant);
            foreach (var (type, list) in (JObject?)m["data"] ?? new JObject())
                foreach (JObject entity in (JArray)list!)
                    store.AddEntity(mandant.Id, type, entity, notify: false);
            store.GenerateProjects(mandant.Id, (int?)m["generateProjects"] ?? 0);
            foreach (JObject c in m["commands"] ?? new JArray())
            {
                var ts = (string?)c["timeStamp"];
                store.AddCommand(mandant.Id, (string)c["key"]!, ts == null ? null : DateTimeOffset.Parse(ts).LocalDateTime, notify: false);
            }
        }
        foreach (JObject v in root["versions"] ?? new JArray())
            store.AddVersion(new UpdateVersion((int)v["proId"]!, (string)v["name"]!, (AutoUpdateOption)((int?)v["autoUpdate"] ?? 0),
                (string)v["file"]!));
        return store;
    }

    private void GenerateProjects(int mandantId, int count)
    {
        for (var i = 1; i <= count; i++)
        {
            var (nr, name) = ($"G-{i:0000}", $"Generated project {i}");
            AddEntity(mandantId, "PT2_Projekt", new JObject
            {
                ["PRO_ID"] = 10000 + i, ["PRO_Nr"] = nr, ["PRO_Bezeichnung"] = name, ["Filter"] = nr, ["PRO_Abgeschlossen"] = false,
                ["ListHeader"] = $"{nr} {name}", ["ListDetail"] = "offen", // as the cloud service fills the object list
            }, notify: false);
        }
    }

    // ---- writing rows ----------------------------------------------------------------------------------

    /// <summary>Adds (or replaces) an entity given as plain JSON with the app's property names; the server
    /// encrypts it with the mandant's key. Users may carry "password" instead of USR_UserPW (hashed here).</summary>
    public long AddEntity(int mandantId, string type, string entityJson) =>
        AddEntity(mandantId, type, JsonConvert.DeserializeObject<JObject>(entityJson,
            new JsonSerializerSettings { DateParseHandling = DateParseHandling.None })!, notify: true);

    public long AddEntity(int mandantId, string type, JObject entity, bool notify = true)
    {
        var mandant = FindMandant(mandantId) ?? throw new ArgumentException($"unknown mandant {mandantId}");
        if (!KeyProperties.TryGetValue(type, out var keyProperty))
            throw new ArgumentException($"unknown data type {type}");
        entity = (JObject)entity.DeepClone();
        if (type == "PT2_InternUsers" && entity["password"] is { } pw)
        {
            entity.Remove("password");
            entity["USR_UserPW"] ??= Hash.GetHash((string)pw!, true);
        }
        var key = (string?)entity[keyProperty] ?? throw new ArgumentException($"{type} entity without {keyProperty}: {entity}");
        var value = AesHelper.EncryptToBase64(mandant.EncryptionPassword, entity.ToString(Formatting.None));
        return Upsert(NewRow(mandantId, type, key, value, keyProperty == "Guid" ? Guid.Parse(key) : null), notify);
    }

    /// <summary>Deletes an entity: a row with Dat_Geloescht = true and Dat_Value = null.</summary>
    public long DeleteEntity(int mandantId, string type, string key, bool notify = true) =>
        Upsert(NewRow(mandantId, type, key, null, Guid.TryParse(key, out var g) ? g : null), notify);

    /// <summary>A command row (e.g. "TriggerAppsToResetAllData"), time stamp now unless given.</summary>
    public long AddCommand(int mandantId, string key, DateTime? timeStamp = null, bool notify = true)
    {
        var row = NewRow(mandantId, CommandType, key, null, null);
        row.Dat_Geloescht = false;
        row.Dat_TimeStamp = timeStamp ?? DateTime.Now;
        return Upsert(row, notify);
    }

    /// <summary>What POST api/change does: stores a Change and echoes it as a new Data row. The value is the
    /// encrypted string as sent (opaque); null or empty means delete. Also usable as "change from another device".</summary>
    public long AddChange(int mandantId, string type, Guid guid, string? encryptedValue, string dbKey = "0")
    {
        if (FindMandant(mandantId) == null) throw new ArgumentException($"unknown mandant {mandantId}");
        var value = string.IsNullOrEmpty(encryptedValue) ? null : encryptedValue;
        var key = guid != Guid.Empty || string.IsNullOrEmpty(dbKey) ? guid.ToString() : dbKey;
        lock (_lock)
            _changes.Add(new Change
            {
                QUE_ID = ++_lastQueId, QUE_Mandant_ID = mandantId, QUE_Typ = type, QUE_Key = dbKey, QUE_Value = value,
                QUE_Guid = guid, QUE_TimeStamp = DateTime.Now, QUE_Status = ChangeStatus.ConfirmedToApp,
            });
        return Upsert(NewRow(mandantId, type, key, value == null ? null : WithGuid(mandantId, value, guid), guid), notify: true);
    }

    /// <summary>Books a change as the back office does: the entity keeps the Guid that came in the header
    /// (the app leaves it out of the body).</summary>
    private string WithGuid(int mandantId, string encryptedValue, Guid guid)
    {
        var entity = JObject.Parse(Decrypt(mandantId, encryptedValue) ?? "{}");
        entity["Guid"] = guid;
        return Encrypt(mandantId, entity.ToString(Formatting.None));
    }

    public void AddFile(UploadedFile file)
    {
        lock (_lock) _files.Add(file);
        if (FilesFolder != null)
        {
            var dir = Path.Combine(FilesFolder, file.MandantId.ToString());
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, Path.GetFileName(file.FileName)), file.Content);
        }
    }

    private static Data NewRow(int mandantId, string type, string key, string? value, Guid? guid) => new()
    {
        Dat_Mandant_ID = mandantId, Dat_Typ = type, Dat_Key = key, Dat_Value = value, Dat_Geloescht = value == null,
        Dat_TimeStamp = DateTime.Now, Dat_Guid = guid,
    };

    /// <summary>Appends the row with the next Dat_ID; an older row of the same mandant, type and key is dropped,
    /// so a first download (ExcludeDeleted) never brings back something deleted later.</summary>
    private long Upsert(Data row, bool notify)
    {
        lock (_lock)
        {
            _rows.RemoveAll(r => r.Dat_Mandant_ID == row.Dat_Mandant_ID && r.Dat_Typ == row.Dat_Typ && r.Dat_Key == row.Dat_Key);
            row.Dat_ID = ++_lastDatId;
            _rows.Add(row);
        }
        if (notify) DataChanged?.Invoke(row.Dat_Mandant_ID);
        return row.Dat_ID;
    }

    // ---- reading ---------------------------------------------------------------------------------------

    /// <summary>One page for GET api/data: the lowest <paramref name="count"/> rows with Dat_ID ≥ from (or, with
    /// newestOnly, the newest ones), ascending, and how many matching rows lie after the page.</summary>
    public (List<Data> Rows, int Remaining) GetPage(int mandantId, long from, int count, string? specificType,
        bool excludeDeleted, bool newestOnly)
    {
        lock (_lock)
        {
            var match = _rows.Where(r => r.Dat_Mandant_ID == mandantId && r.Dat_ID >= from
                && (string.IsNullOrEmpty(specificType) || r.Dat_Typ == specificType)
                && (!excludeDeleted || !r.Dat_Geloescht)).ToList(); // _rows is in ascending Dat_ID
            var page = newestOnly ? match.Skip(Math.Max(0, match.Count - count)).ToList() : match.Take(Math.Max(0, count)).ToList();
            var last = page.Count > 0 ? page[^1].Dat_ID : from - 1;
            return (page, match.Count(r => r.Dat_ID > last));
        }
    }

    public IReadOnlyList<Data> GetRows(int mandantId) { lock (_lock) return _rows.Where(r => r.Dat_Mandant_ID == mandantId).ToList(); }

    public IReadOnlyList<Change> GetChanges(int mandantId) { lock (_lock) return _changes.Where(c => c.QUE_Mandant_ID == mandantId).ToList(); }

    public IReadOnlyList<UploadedFile> GetFiles(int mandantId) { lock (_lock) return _files.Where(f => f.MandantId == mandantId).ToList(); }

    /// <summary>Decrypts a Dat_Value / change body with the mandant's key (for tests and checks).</summary>
    public string? Decrypt(int mandantId, string value) =>
        AesHelper.DecryptFromBase64(FindMandant(mandantId)!.EncryptionPassword, value);

    public string Encrypt(int mandantId, string json) =>
        AesHelper.EncryptToBase64(FindMandant(mandantId)!.EncryptionPassword, json);

    // ---- app versions ----------------------------------------------------------------------------------

    public void AddVersion(UpdateVersion version) { lock (_lock) _versions.Add(version); }

    public bool RemoveVersion(UpdateVersion version) { lock (_lock) return _versions.Remove(version); }

    /// <summary>The highest version of the product (by its numbers; a suffix after '-' or '+' is left out), or null.</summary>
    public UpdateVersion? LatestVersion(int proId)
    {
        lock (_lock)
            return _versions.Where(v => v.ProId == proId).MaxBy(v => Version.Parse(v.Name.Split('-', '+')[0]));
    }

    // ---- SignalR connections ---------------------------------------------------------------------------

    internal void SetConnection(string connectionId, int mandantId) { lock (_lock) _connections[connectionId] = mandantId; }

    internal int? RemoveConnection(string connectionId)
    {
        lock (_lock) return _connections.Remove(connectionId, out var m) ? m : null;
    }

    public int? MandantOfConnection(string connectionId) { lock (_lock) return _connections.TryGetValue(connectionId, out var m) ? m : null; }

    public IReadOnlyList<string> GetConnections(int mandantId)
    {
        lock (_lock) return _connections.Where(c => c.Value == mandantId).Select(c => c.Key).ToList();
    }
}
