using System;

namespace PocketTime.Model;
/// <summary>
/// Values are explicit, so members can be reordered without changing numbers.
/// </summary>
public enum ObjectType
{
    /// <summary>
    /// no Type
    /// </summary>
    Default = 0,

    /// <summary>
    /// interne 
    /// </summary>
    Intern = 1,

    Address = 2,

    Projekt = 3,

    Auftrag = 4,

    Werkauftrag = 5,

    Material = 6,

    Kostenart = 7,

    Kostenstelle = 8,

    Spesen = 9,

    Km = 10,
}
