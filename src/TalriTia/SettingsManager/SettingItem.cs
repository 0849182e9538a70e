/*
 * Binds one setting described by a SettingItemSpecification to a storage object. Initialize loads
 * the value once, after which Value and the dropdown views read the cached copy. Every assignment
 * updates the cache, starts a storage write and raises the specification's OnChange callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalriTia.Database.Grundlagen;

namespace TalriTia.SettingsManager;

public class SettingItem<Titem, Tstorage>
    where Tstorage : IAsyncGrundlagen {
    private readonly SettingItemSpecification<Titem> _baseSetting;
    private readonly Tstorage _grundlagen;

    private Titem? _value;

    public SettingItem(SettingItemSpecification<Titem> baseSetting, Tstorage grundlagen) {
        _baseSetting = baseSetting;
        _grundlagen = grundlagen;
    }

    public GrundlagenKey GrundlagenKey => _baseSetting.GrundlagenKey;
    public string Name => _baseSetting.Name;
    public Dictionary<string, object> ToolTip => new() { { "title", _baseSetting.GrundlagenKey.Tooltip } };
    public bool IsReadOnly => _baseSetting.IsReadonly;
    public bool PauseChangeNotification { get; set; } = false;
    public List<SettingDropdown<Titem>> DropdownSettings => _baseSetting.DropdownSettings;
    /// <summary>
    /// Reads and writes the specification's callback, so any other item built on the same
    /// specification sees the change.
    /// </summary>
    public Action<Titem>? OnChange {
        get { return _baseSetting.OnChange; }
        set { _baseSetting.OnChange = value; }
    }


    public SettingDropdown<Titem> ValueDropdown {
        // First throws if no dropdown entry holds a value equal to the current one, for example
        // when the list is empty.
        get { return DropdownSettings.First(x => EqualityComparer<Titem>.Default.Equals(x.Value, Value)); }
        set { Value = value.Value; }
    }

    public Titem Value {
        get {
            if (_value != null) {
                return _value;
            }

            throw new NotSupportedException("you must call Initilize before using any setting");
        }
        set {
            _value = value;
            Log.Debug($"write value {_value} to {GrundlagenKey}");

            // The write task is discarded without awaiting, so the setter returns, logs and
            // notifies before storage may have finished, and a failed write is not reported here.
            _ = _grundlagen.WriteAsync<Titem>(GrundlagenKey, _value!);
            Log.Debug($"post write value {_value} to {GrundlagenKey}");
            if (_baseSetting.OnChange != null && !PauseChangeNotification) {
                _baseSetting.OnChange(value);
            }
        }
    }

    public async Task Initialize(Titem defaultValue) {
        _value = await _grundlagen.ReadAsync<Titem>(GrundlagenKey, defaultValue, true);
    }

    public SettingDropdown<Titem> Item {
        get {
            if (_value != null) {
                return ValueDropdown;
            }

            throw new NotSupportedException("you must call Initilize before using any setting");
        }
        set { Value = value.Value; }
    }
}
