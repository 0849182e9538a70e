/*
 * Mandant data categories; All is the default zero value.
 */
namespace PocketTime.Model;
public enum MandantDataType
{
    All,
    Praesenz,
    Erfassung,
    Permissions
}
