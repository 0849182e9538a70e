/*
 * Turns three lists of setting specifications (bool, int and string) into SettingItem objects
 * bound to one storage object, then serves their values by key. The constructor only stores the
 * specifications. Initilize must run before anything can be read: it builds one item per
 * specification, awaits each item's Initialize with the specification's default value, and fills
 * the matching public list. ReadByName picks the list that matches T and converts the found item's
 * value. Until Initilize has run, every read returns default(T) and NumberOfSettings is 0.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TalriTia.Database.Grundlagen;

namespace TalriTia.SettingsManager;

public class SettingsManager<Tstorage> where Tstorage : IAsyncGrundlagen
{
    /// <summary>
    /// Kept for the object's lifetime, so each call to Initilize rebuilds the items from the same
    /// specifications.
    /// </summary>
    private List<SettingItemSpecification<bool>> SettingsBoolToCreate { get; }

    /// <summary>
    /// Starts empty and is filled only by Initilize.
    /// </summary>
    public List<SettingItem<bool, Tstorage>> SettingsBool { get; private set; } = new(0);

    private List<SettingItemSpecification<int>> SettingsIntToCreate { get; }

    public List<SettingItem<int, Tstorage>> SettingsInt { get; private set; } = new(0);

    private List<SettingItemSpecification<string>> SettingsStringToCreate { get; }

    public List<SettingItem<string, Tstorage>> SettingsString { get; private set; } = new(0);

    /// <summary>
    /// Counts created items, not specifications. For example, 2 bool, 1 int and 0 string
    /// specifications give 3 after Initilize and 0 before it.
    /// </summary>
    public int NumberOfSettings => SettingsBool.Count + SettingsInt.Count + SettingsString.Count;

    public SettingsManager(List<SettingItemSpecification<bool>> settingsBoolToCreate,
        List<SettingItemSpecification<int>> settingsIntToCreate,
        List<SettingItemSpecification<string>> settingsStringToCreate)
    {
        SettingsBoolToCreate = settingsBoolToCreate;
        SettingsIntToCreate = settingsIntToCreate;
        SettingsStringToCreate = settingsStringToCreate;
    }

    /// <summary>
    /// Each list is cleared right before it is refilled, so calling this again replaces the items
    /// instead of adding duplicates. Items are awaited one at a time in the order bool, int,
    /// string. If an Initialize call throws, the exception propagates, the current list stays
    /// partly filled, and the lists after it keep their previous items.
    /// </summary>
    public async Task Initilize(Tstorage grundlagen)
    {
        SettingsBool.Clear();
        foreach (SettingItemSpecification<bool> specification in SettingsBoolToCreate)
        {
            SettingItem<bool, Tstorage> item = new(specification, grundlagen);
            await item.Initialize(specification.DefaultValue);
            SettingsBool.Add(item);
        }

        SettingsInt.Clear();
        foreach (SettingItemSpecification<int> specification in SettingsIntToCreate)
        {
            SettingItem<int, Tstorage> item = new(specification, grundlagen);
            await item.Initialize(specification.DefaultValue);
            SettingsInt.Add(item);
        }

        SettingsString.Clear();
        foreach (SettingItemSpecification<string> specification in SettingsStringToCreate)
        {
            SettingItem<string, Tstorage> item = new(specification, grundlagen);
            await item.Initialize(specification.DefaultValue);
            SettingsString.Add(item);
        }
    }

    /// <summary>
    /// T must be bool, int or string
    /// </summary>
    public T? ReadByName<T>(GrundlagenKey keyname)
    {
        // A type check selects the list to search. Find returns the first item whose key equals
        // keyname, so if keys are duplicated the earliest specification wins. ChangeType converts
        // between identical types here, which makes it a cast of the boxed value.
        if (typeof(T) == typeof(bool))
        {
            SettingItem<bool, Tstorage>? item = SettingsBool.Find(x => x.GrundlagenKey == keyname);

            if (item != null)
            {
                return (T?) System.Convert.ChangeType(item.Value, typeof(T));
            }
        }
        if (typeof(T) == typeof(int))
        {
            SettingItem<int, Tstorage>? item = SettingsInt.Find(x => x.GrundlagenKey == keyname);

            if (item != null)
            {
                return (T?) System.Convert.ChangeType(item.Value, typeof(T));
            }
        }
        if (typeof(T) == typeof(string))
        {
            SettingItem<string, Tstorage>? item = SettingsString.Find(x => x.GrundlagenKey == keyname);

            if (item != null)
            {
                return (T?) System.Convert.ChangeType(item.Value, typeof(T));
            }
        }

        Log.logger.Trace($"SettingsManager: Could not find GrundlagenSetting {keyname}. Return false");
        // Reached when T is not bool, int or string, or when the key is absent from the selected
        // list. The result is default(T): false, 0 or null.
        return default;
    }
}
