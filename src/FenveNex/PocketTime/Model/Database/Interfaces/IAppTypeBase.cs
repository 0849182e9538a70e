using PocketTime.Model.Database.DatatypesApp;

namespace PocketTime.Model.Database.Interfaces;
public interface IAppTypeBase
{
    string DbKey { get; set; }

    string TableName { get; }
    string IdColumnName { get; }
}
