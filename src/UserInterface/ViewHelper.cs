/*
 * Maps each sync status to an icon glyph string for display. Edit and New share one glyph, and any
 * other status throws NotSupportedException instead of returning an empty icon.
 */
using PocketTime.Model.Database.DatatypesApp;

namespace PocketTime.UserInterface
{
    public static class ViewHelper
    {
        public static string GetSymbol(SyncStatus syncStatus)
        {
            return syncStatus switch
            {
                SyncStatus.Edit => "\uDB80\uDD1C",
                SyncStatus.New => "\uDB80\uDD1C",
                SyncStatus.Cloud => "\uDB86\uDFE8",
                SyncStatus.Synced => "\uDB80\uDD2D",
                SyncStatus.Confirmed => "\uDB81\uDCE6",
                SyncStatus.BoError => "\uDB81\uDCE7",
                _ => throw new NotSupportedException($"SyncStatus {syncStatus} not supported")
            };
        }
    }
}
