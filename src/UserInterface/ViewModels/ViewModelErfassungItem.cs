/*
 * Wraps one time or cost entry record as an editable view model. The constructor clones the passed
 * record twice: a working copy that every setter writes into, and a baseline that only feeds
 * change detection and OriginalItemHasDurationOnly. Type decides which field is shown and edited:
 * hour types use ZER_Std100 as hours, km uses ZER_Km, and material and Spesen types reuse
 * ZER_Std100 as a quantity. DbItem hands out a fresh clone each time, with start and end rebuilt
 * from the entry date plus the base class's TimeStart and TimeEnd. The Duration and Amount setters
 * do nothing until ViewIsLoaded is true.
 */
using LanmeNo.Model.Database;
using LanmeNo.Model.Database.Datatypes;
using CommunityToolkit.Mvvm.ComponentModel;
using TalriTia.EnumUtil;
using PocketTime.Model;
using PocketTime.Model.Database;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Resources;

namespace PocketTime.UserInterface;

public class ViewModelErfassungItem : ViewModelTimeItem, ITimeEntityViewExpandable
{
    /// <summary>
    /// Working copy that all setters in this class write to; DidAnythingChange compares it with
    /// _dbItemOriginal.
    /// </summary>
    private readonly TypeZErfassungApp _dbItem;
    /// <summary>
    /// Baseline clone that this class never writes to after construction.
    /// </summary>
    private readonly TypeZErfassungApp _dbItemOriginal;
    /// <summary>
    /// Set by the ETyp setter when it inserts a start time; it forces OriginalItemHasDurationOnly
    /// to false.
    /// </summary>
    protected bool _overrideDurationOnly;

    public string KostenArtPretty { get; set; } = LangRes.Kostenart;
    public string KostenStellePretty { get; set; } = LangRes.Kostenstelle;

    public ViewModelErfassungItem(TypeZErfassungApp dbItem, ActiveUserPermissions permissions, bool isNewItem = false,
      Action? onChange = null) : base(isNewItem, permissions, onChange)
    {
      // Two separate Clone calls give one copy to edit and one to compare against; the as-cast
      // yields null if Clone returns another type, and that case throws.
      var zErfassungAppClone = dbItem.Clone() as TypeZErfassungApp;
      var zErfassungAppOriginal = dbItem.Clone() as TypeZErfassungApp;
      if (zErfassungAppClone == null || zErfassungAppOriginal == null)
        throw new InvalidOperationException($"DbItem {dbItem} is not of TypeZErfassungApp");
      _dbItem = zErfassungAppClone;
      _dbItemOriginal = zErfassungAppOriginal;
      SetDurationFromVonBis();
      // Time editing is allowed unless ZerStartStop is exactly true, so a null permissions object
      // also allows it.
      UserAllowedToEditTime = permissions?.ZerStartStop != true;
    }

    public override bool DidAnythingChange()
    {
      return !_dbItem.Equals(_dbItemOriginal);
    }

    public override double Duration
    {
      // Material and both Spesen types report 0 hours because their ZER_Std100 holds a quantity
      // (see Amount); for example, Material with ZER_Std100 = 3 gives Duration 0 and Amount 3.
      get =>
        _dbItem.ZER_Type.In(ErfassungKostenartType.Material, ErfassungKostenartType.SpesenNichtVerrechnen,
          ErfassungKostenartType.SpesenVerrechnen) ? 0 : _dbItem.ZER_Std100;
      set
      {
        // Writes that arrive before the view is loaded are dropped, not stored.
        if (!ViewIsLoaded)
          return;
        _dbItem.ZER_Std100 = value;
        OnPropertyChanged(nameof(DurationView));
      }
    }

    /// <summary>
    /// True when the original had hours but no start time, unless ETyp has since inserted a start.
    /// </summary>
    protected override bool OriginalItemHasDurationOnly =>
      _dbItemOriginal.ZER_Std100 != 0 && _dbItemOriginal.ZER_Von == null && !_overrideDurationOnly;

    public override double EntityStd100
    {
      // Raw hours field, without the type filter that Duration applies.
      get => _dbItem.ZER_Std100;
      set => _dbItem.ZER_Std100 = value;
    }

    public override DateTime? EntityVon
    {
      get => _dbItem.ZER_Von;
      set => _dbItem.ZER_Von = value;
    }

    public override DateTime? EntityBis
    {
      get => _dbItem.ZER_Bis;
      set => _dbItem.ZER_Bis = value;
    }

    public override DateOnly EntityDate
    {
      get => DateOnly.FromDateTime(_dbItem.ZER_Datum);
      // Stored as midnight of that date, so any time part previously in ZER_Datum is lost.
      set => _dbItem.ZER_Datum = value.ToDateTime(TimeOnly.MinValue);
    }

    /// <summary>
    /// Needs both the permission and an entry type that accepts a plain duration.
    /// </summary>
    public bool DurationEditAllowed => UserAllowedToEditTime && _dbItem.ZER_StdETyp is KostenArtEntryType.DurationOnly or KostenArtEntryType.All;
    protected override bool StartStopEditAllowed => _dbItem.ZER_StdETyp is KostenArtEntryType.StartStopOnly or KostenArtEntryType.All;

    public string Verrechnen
    {
      get { return _dbItem.Verrechnen; }
      set { _dbItem.Verrechnen = value; }
    }

    
    public TypeZErfassungApp DbItem
    {
      get
      {
        // Each read builds a new clone of the working copy and overlays start and end on it.
        if (_dbItem.Clone() is not TypeZErfassungApp zErfassungAppClone)
          throw new InvalidOperationException($"DbItem {_dbItem} is not of TypeZErfassungApp");

        var day = EntityDate.ToDateTime(TimeOnly.MinValue);

        // Start and end are rebuilt only when HasStart or HasEnd is set; otherwise the clone keeps
        // the working copy's value. For example, a TimeStart of 08:30 becomes the entry date at
        // midnight plus 8.5 hours.
        if (HasStart)
          zErfassungAppClone.ZER_Von = TimeStart == null ? null : day + TimeStart.Value;

        if (HasEnd)
          zErfassungAppClone.ZER_Bis = TimeEnd == null ? null : day + TimeEnd.Value;

        return zErfassungAppClone;
      }
    }

    public override DateTime? CreationTime => _dbItem.ZER_ErfDat;

    public bool ShowAmountEntry => !TypeHasHours;

    /// <summary>
    /// A positive MAT_ID selects "Mat"; 0 or a negative value selects "KA".
    /// </summary>
    public string KostenartString => MAT_ID > 0 ? "Mat" : "KA";

    public bool TimeSelectionVisible => TypeHasHours;

    private string _einheit = "";
    public string Einheit
    {
      get
      {
        // Priority: the value set through this property, then the record's unit, then a default by
        // type, then empty.
        if (!string.IsNullOrEmpty(_einheit))
          return _einheit;
        
        if (!string.IsNullOrEmpty(_dbItem.Einheit))
          return _dbItem.Einheit;

        if(Type == ErfassungKostenartType.km)
          return "km";

        if (Type.In(ErfassungKostenartType.SpesenVerrechnen, ErfassungKostenartType.SpesenNichtVerrechnen))
          return "x";

        if (Type == ErfassungKostenartType.Material)
          return "Stk";

        return "";
      }
      set
      {
        // Setting an empty string leaves both fields empty, so the getter falls back to the type
        // default again.
        _dbItem.Einheit = value;
        _einheit = value;
      }
    }

    public string Bezeichnung
    {
      get => _dbItem.ZER_Bezeichnung;
      set
      {
        _dbItem.ZER_Bezeichnung = value;
        // Zeile2 mirrors the description, and ViewZeileDetail reads it.
        _dbItem.Zeile2 = value;
        OnChange?.Invoke();
      }
    }

    public string Text
    {
      get => _dbItem.ZER_Text;
      set
      {
        _dbItem.ZER_Text = value;
        OnChange?.Invoke();
      }
    }



    public int ADR_ID
    {
      get { return _dbItem.ZER_ADR_ID; }
      set { _dbItem.ZER_ADR_ID = value; }
    }

    public void ResetTypToNull()
    {
      // Clears every object link before a different object type is chosen.
      ADR_ID = 0;
      PRO_ID = 0;
      RKA_ID_A = 0;
      RKA_ID_W = 0;
    }

    public void ResetArtToNull()
    {
      MAT_ID = 0;
      Kostenart = null;
    }

    public KostenArtEntryType ETyp
    {
      get => _dbItem.ZER_StdETyp;
      set
      {
        // Switching to StartStopOnly from another type zeroes the duration, which only takes
        // effect once the view is loaded.
        if (value == KostenArtEntryType.StartStopOnly && _dbItem.ZER_StdETyp != KostenArtEntryType.StartStopOnly)
          Duration = 0;
        // A start-capable type on an entry without a start gets the current time, rounded through
        // the permissions, as its start.
        if (value.In(KostenArtEntryType.All, KostenArtEntryType.StartStopOnly) && !HasStart && ViewIsLoaded)
        {
          _overrideDurationOnly = true;
          TimeStart = _permissions.GetRoundedTime(DateTime.Now.TimeOfDay);
        }

        if(value == KostenArtEntryType.DurationOnly)
        {
          // Duration-only entries keep no start or end.
          EntityVon = null;
          EntityBis = null;
        }
        
        // The new type is written last so that the checks above compare against the previous type.
        _dbItem.ZER_StdETyp = value;
      }
    }

    public string Kostenart
    {
      get => _dbItem.ZER_ZKA;
      set => _dbItem.ZER_ZKA = value;
    }

    public int PRO_ID
    {
      get => _dbItem.ZER_PRO;
      set => _dbItem.ZER_PRO = value;
    }

    public int MAT_ID
    {
      get => _dbItem.ZER_MAT_ID;
      set => _dbItem.ZER_MAT_ID = value;
    }

    public int RKA_ID_W
    {
      get => _dbItem.ZER_RKA_ID_W;
      set => _dbItem.ZER_RKA_ID_W = value;
    }

    public int RKA_ID_A
    {
      get => _dbItem.ZER_RKA_ID_A;
      set => _dbItem.ZER_RKA_ID_A = value;
    }

    public string Kostenstelle
    {
      get => _dbItem.ZER_ZKS;
      set => _dbItem.ZER_ZKS = value;
    }

    public override SyncStatus SyncStatus
    {
      get => _dbItem.SyncStatus;
      set => _dbItem.SyncStatus = value;
    }

    public override SmartSyncStatus SmartSyncStatus => _dbItem.SmartSyncStatus;

    public override string ToString()
    {
      return $"ErfassungItem ID {_dbItem.DbKey}, {DatePretty} {DurationPretty}";
    }

    public double Amount
    {
      // km reads ZER_Km; every other type reads ZER_Std100.
      get => Type == ErfassungKostenartType.km ? _dbItem.ZER_Km : _dbItem.ZER_Std100;
      set
      {
        if (!ViewIsLoaded)
          return;
        
        // Hour types are ignored here, with no write and no change notification; their hours go
        // through Duration.
        if (Type == ErfassungKostenartType.km)
          _dbItem.ZER_Km = value;
        else if (Type.In(ErfassungKostenartType.Material, ErfassungKostenartType.SpesenVerrechnen,
                   ErfassungKostenartType.SpesenNichtVerrechnen))
          _dbItem.ZER_Std100 = value;
        else
          return;
        
        OnPropertyChanged(nameof(Amount));
        OnPropertyChanged(nameof(AmountText));
      }
    }

    // Field gets value that was put into the Entry Field. Since double -> string Conversion is sensitive
    // to the current language, only changes to valid Values on the Model
    public string AmountText
    {
      get => Amount.ToString();
      set
      {
        var valueStr = value;

        // Accepts either '.' or ',' and maps it to the culture's separator. For example, "1.5"
        // under a ',' culture becomes "1,5" and parses as 1.5.
        if (System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
          valueStr = valueStr.Replace(",", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);

        if (System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == ",")
          valueStr = valueStr.Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);

        // Input that ends in a separator, or ends in 0 after a separator, is not applied. Applying
        // it would raise AmountText, and the getter would re-render Amount.ToString, turning "2,"
        // or "2,50" into "2" or "2,5" while the user is still typing. "2,5" and "10" are applied.
        if (!(valueStr.EndsWith('.') || valueStr.EndsWith(',') || (valueStr.EndsWith('0') && valueStr.Contains(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator))) 
            && double.TryParse(valueStr, System.Globalization.CultureInfo.CurrentCulture, out var newValue))
          Amount = newValue;
      }
    }

    public override ErfassungKostenartType Type
    {
      get { return _dbItem.ZER_Type; }
      set { _dbItem.ZER_Type = value; }
    }

    private string? _object;

    public string ObjectPretty
    {
      get
      {
        // Preference: the value set here, then the record's Zeile1, then the internal-type label.
        var showText = "";
        if (!string.IsNullOrEmpty(_object))
          showText = _object;
        else if (!string.IsNullOrEmpty(_dbItem.Zeile1))
          showText = _dbItem.Zeile1;
        else
          showText = LangRes.TypeIntern;

        // Trims trailing spaces and then trailing dashes, so "A - " becomes "A ", because the
        // space before the dash stays.
        return showText.TrimEnd(' ').TrimEnd('-');
      }
      set
      {
        _object = value;
        _dbItem.Zeile1 = value;
      }
    }

    public (ObjectType Objecttype, int ObjectId) ErfassungsType => _dbItem.GetErfassungType();

    public DbIdentifier DbIdentifier => new(_dbItem.Guid, _dbItem.GetType(), IsNewItem);

    public string ViewObject => ObjectPretty;

    public string ViewZeileDetail => _dbItem.Zeile2 ?? "";

    public bool ViewHasDetailKostenart => ViewZeileDetail.Length > 0;

    /// <summary>
    /// Every type except km, material and the two Spesen types counts as hours.
    /// </summary>
    private bool TypeHasHours => !Type.In(ErfassungKostenartType.km, ErfassungKostenartType.Material,
      ErfassungKostenartType.SpesenVerrechnen, ErfassungKostenartType.SpesenNichtVerrechnen);

    public string AmountFormattedString => TypeHasHours ? "" : Amount + " " + Einheit;

    public override string DurationFormattedString => !TypeHasHours ? "" : $"{Duration:0.00} {LangRes.DimensionHoursShort}";

    public Guid Guid => _dbItem.Guid;

    public override string DatePretty  => $"{EntityDate:dd.MM.yy}";

    public override string ObjectOrDateHeader => CurrentGrouping == ErfassungGrouping.ByTime ? ObjectPretty : DatePretty;

    /// <summary>
    /// A null team and Guid.Empty both mean the entry is not a team entry.
    /// </summary>
    public override bool IsTeam => _dbItem.PT2_Team is { } teamGuid && teamGuid != Guid.Empty;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so material qualifies only when TeamAuchMaterial is set.
    /// </summary>
    public bool TypeIsAllowedForTeam => TypeHasHours || _permissions.TeamAuchMaterial && Type == ErfassungKostenartType.Material;

    public override Guid? TeamGuid
    {
      get => _dbItem.PT2_Team;
      set => _dbItem.PT2_Team = value;
    }
}
