/*
 * Minimum contract for stored rows: a string key plus table and id-column names.
 */
using PocketTime.Model.Database.DatatypesApp;

namespace PocketTime.Model.Database.Interfaces;
public interface IAppTypeBase
{
    const string Column_Guid = "Guid";

    string DbKey { get; set; }

    string TableName { get; }
    string IdColumnName { get; }
}
