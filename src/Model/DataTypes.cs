/*
 * Data categories a fetch can request; both fetch methods default to All.
 */
namespace PocketTime.Model;

public enum DataTypes
{
    All,
    User,
    Gruppen,
    Erfassung,
    Präsenz,
    Projekt,
    Auftrag,
    Werkauftrag,
    Kostenart,
    Material,

    FakturaTypes,
    GruppenFakturaTypes
}
