/*
 * Contract for request header values: authorization, mandant id, service type, a type string and
 * two flags.
 */
namespace CloudService.RestApi;

public interface IDataHeader
{
    string Authorization { get; set; }
    bool ExcludeDeleted { get; set; }
    int MandantId { get; set; }
    ServiceType ServiceType { get; set; }
    string SpecificType { get; set; }
    bool GetNewestOnly { get; set; }
}
