namespace TalriTia.SettingsManager;

/// <summary>One entry of a setting's dropdown: the name shown for it.</summary>
public class SettingDropdown
{
    public SettingDropdown(string name)
    {
        Name = name;
    }

    public string Name { get; }
}

/// <summary>One entry of a setting's dropdown: the value stored and the name shown.</summary>
public class SettingDropdown<T> : SettingDropdown
{
    public SettingDropdown(T value, string name) : base(name)
    {
        Value = value;
    }

    public T Value { get; }
}
