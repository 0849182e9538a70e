using TalriTia.Database.Grundlagen;

namespace TalriTia.SettingsManager;

public class SettingItemSpecification<T> {
    /// <summary>Constructor for SettingSpec </summary>
    /// <param name="key">The key in grundlagen corresponding to the setting</param>
    /// <param name="defaultValue">The default value for the setting</param>
    /// <param name="name">The name displayed for the setting. If left blanc, the Description of the key will be used</param>
    /// <param name="dropdownSettings">Add a list of SettingDropdown to the setting. Leave blanc to not use dropdown-menu</param>
    /// <param name="onChange">Set a function to execute upon changing the setting</param>
    public SettingItemSpecification(GrundlagenKey key, T defaultValue, string? name = null, List<SettingDropdown<T>>? dropdownSettings = null, Action<T>? onChange = null, bool isReadonly = false) {
        GrundlagenKey = key;
        // Only null falls back to the key's Description; an empty string is kept as the displayed
        // name.
        Name = name ?? key.Description;
        DefaultValue = defaultValue;
        // Null becomes an empty list, so DropdownSettings is never null and callers can enumerate
        // it without checking.
        DropdownSettings = dropdownSettings ?? new List<SettingDropdown<T>>();
        OnChange = onChange;
        IsReadonly = isReadonly;
    }

    public GrundlagenKey GrundlagenKey { get; set; }
    public string Name { get; set; }
    public T DefaultValue { get; }
    public List<SettingDropdown<T>> DropdownSettings { get; private set; }
    public Action<T>? OnChange { get; set; }
    public bool IsReadonly { get; set; }
}
