/*
 * Row type for the table named by TableName that holds one record per Mandant_ID: company, pin,
 * password, last server and device times, server data, license count and AdapterModus.
 */
using TalriTia.SignalR;

namespace CloudService.Model.Database.Datatypes;

public class Mandant
{
    /// <summary>
    /// RequiredAppVersion and Mandant_CryptoCheck have internal setters, so only code in the same
    /// assembly can assign them.
    /// </summary>
    public string RequiredAppVersion { get; internal set; }

    public virtual int Mandant_ID { get; set; }
    public const string TableName = "Mandant";

    public string Mandant_Firma { get; set; }

    public int Mandant_Pin { get; set; }

    public string Mandant_Kennwort { get; set; }

    public DateTime LastServerDT { get; set; }
    public DateTime LastDeviceDT { get; set; }

    public string ServerGUID { get; set; }

    public int Mandant_ServerVersion { get; set; }

    public int Mandant_InfoAppUpdate { get; set; }

    public int Mandant_LizenzAnzahl { get; set; }

    public AdapterModus AdapterModus { get; set; }

    public string Mandant_CryptoCheck { get; internal set; }

    public int Mandant_inaktiv { get; set; }
}
