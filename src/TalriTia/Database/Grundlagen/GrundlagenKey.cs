namespace TalriTia.Database.Grundlagen;

/// <summary>
/// The given key is used to show the users
/// Also Conversions from/to client are implemented here
/// Used e.g. in user preferences
/// </summary>
public class GrundlagenKey
{
    /// <summary>
    /// Optional texts default to empty strings, never null.
    /// </summary>
    public GrundlagenKey(string name, string description = "", string category = "", string tooltip = "")
    {
        Tooltip = tooltip;
        Name = name;
        Description = description;
        Category = category;
    }

    public string Tooltip { get; set; }

    public string Description { get; set; }

    public string Category { get; set; }
    
    /// <summary>
    /// Name is fixed at construction and is what ToString returns, so it is the text shown wherever
    /// the key is displayed.
    /// </summary>
    public string Name { get; }

    public override string ToString()
    {
        return Name;
    }
}
