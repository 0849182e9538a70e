/*
 * Wraps one presence-time record for editing and comparison. The constructor keeps two clones of
 * the given record: _dbItem receives every edit made through the overridden Entity* and team
 * properties, and _dbItemOriginal stays as the baseline. DidAnythingChange and the Original* flags
 * read that baseline. DbItem hands out a further clone whose start and end are rebuilt from
 * EntityDate plus the TimeStart and TimeEnd spans held by the base class. Sync status, creation
 * time, team id and the identifier are read straight from the edited clone.
 */
using LanmeNo.Model.Database.Datatypes;
using TalriTia;
using PocketTime.Model;
using PocketTime.Model.Database;
using PocketTime.Model.Database.DatatypesApp;
using PocketTime.Model.Database.Mandanten;
using System;
using TalriTia.Maui.Dialogs;
using Microsoft.Maui.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using TalriTia.DateTimeHelper;
using NLog;
using System.CodeDom.Compiler;
using PocketTime.Resources;

namespace PocketTime.UserInterface
{
    public class ViewModelPresenceItem : ViewModelTimeItem, IViewModelTimeItem, ITimeEntityViewExpandable
    {

        readonly TypeZPraesenzzeitApp _dbItem;
        readonly TypeZPraesenzzeitApp _dbItemOriginal;

        /// <summary>
        /// Both copies come from Clone, so later edits through this view model touch only _dbItem.
        /// The constructor throws if either clone is not a TypeZPraesenzzeitApp.
        /// </summary>
        public ViewModelPresenceItem(TypeZPraesenzzeitApp dbItem, ActiveUserPermissions permissions, Action? onChange = null) : base(false, permissions, onChange)
        {
            var presenceClone = dbItem.Clone() as TypeZPraesenzzeitApp;
            var presenceOriginal = dbItem.Clone() as TypeZPraesenzzeitApp;
            if (presenceClone == null || presenceOriginal == null)
            {
                throw new InvalidOperationException($"DbItem {presenceClone} is not of TypeZPraesenzzeitApp");
            }
            this._dbItem = presenceClone;
            _dbItemOriginal = presenceOriginal;
            this.SetDurationFromVonBis();
            // Time editing is disabled only when ZpzStartStop is true. With null permissions, null
            // != true yields true, so editing stays allowed.
            this.UserAllowedToEditTime = permissions?.ZpzStartStop != true;
        }

        public override bool DidAnythingChange()
        {
            // Equality of the edited clone with the untouched clone decides whether anything
            // changed, so the result depends on how the record type implements Equals.
            return !_dbItem.Equals(_dbItemOriginal);
        }

        public bool OriginalItemHasEnd => _dbItemOriginal.ZPZ_Bis != null;

        /// <summary>
        /// Duration-only means a nonzero hour value with no start, for example ZPZ_Std100 = 1.5 and
        /// ZPZ_Von = null.
        /// </summary>
        protected override bool OriginalItemHasDurationOnly => _dbItemOriginal.ZPZ_Std100 != 0                                                             && _dbItemOriginal.ZPZ_Von == null;

        /// <summary>
        /// The setter stores the date at midnight and drops any time of day. LoadData's exact date
        /// comparison relies on this.
        /// </summary>
        public override DateOnly EntityDate { get => DateOnly.FromDateTime(_dbItem.ZPZ_Datum); set => _dbItem.ZPZ_Datum = value.ToDateTime(TimeOnly.MinValue); }

        public TypeZPraesenzzeitApp DbItem
        {
            get
            {
                // A fresh clone is built on each read, so callers can change the result without
                // affecting this view model.
                var presenceItem = (_dbItem.Clone() as TypeZPraesenzzeitApp) ?? throw new InvalidOperationException($"DbItem {_dbItemOriginal} is not of TypeZErfassungApp");
                // A null or 00:00 span counts as unset and leaves the stored value. Otherwise the
                // value is the entity date at midnight plus the span, so 08:30 becomes 08:30 on
                // EntityDate.
                if (this.TimeStart != null && TimeStart != TimeSpan.Zero)
                {
                    presenceItem.ZPZ_Von = EntityDate.ToDateTime(TimeOnly.MinValue) + this.TimeStart;
                }
                if (this.TimeEnd != null && TimeEnd != TimeSpan.Zero)
                {
                    presenceItem.ZPZ_Bis = EntityDate.ToDateTime(TimeOnly.MinValue) + this.TimeEnd;
                }
                return presenceItem;
            }
        }

        public override SyncStatus SyncStatus { get => _dbItem.SyncStatus; set => _dbItem.SyncStatus = value; }

        public override SmartSyncStatus SmartSyncStatus => _dbItem.SmartSyncStatus;

        public override DateTime? CreationTime => _dbItem.ZPZ_ErfDat;

        /// <summary>
        /// The kind is fixed to StundenMa, and assigning a different kind throws
        /// NotSupportedException.
        /// </summary>
        public override ErfassungKostenartType Type { get => ErfassungKostenartType.StundenMa; set => throw new NotSupportedException(); }
        public string ViewHeader => DatePretty;
        public string ViewDetail => DurationPretty;
        public bool ViewHasHeader => false;
        /// <summary>
        /// The identifier is built anew on every read from the record's Guid, its runtime type and
        /// IsNewItem.
        /// </summary>
        public DbIdentifier DbIdentifier => new DbIdentifier(_dbItem.Guid, _dbItem.GetType(), this.IsNewItem);

        public string ViewObject => "empty";

        public string ViewZeileDetail => "empty";

        public bool ViewHasDetailKostenart => false;

        /// <summary>
        /// Leer, da nicht nötig
        /// </summary>
        public string AmountFormattedString => "";

        public override double EntityStd100 { get => _dbItem.ZPZ_Std100; set => _dbItem.ZPZ_Std100 = value; }
        /// <summary>
        /// Starts pass through the permissions' rounding before they are stored. Ends and hours are
        /// stored as given.
        /// </summary>
        public override DateTime? EntityVon { get => _dbItem.ZPZ_Von; set => _dbItem.ZPZ_Von = _permissions.GetRoundedTime(value); }
        public override DateTime? EntityBis { get => _dbItem.ZPZ_Bis; set => _dbItem.ZPZ_Bis = value; }
        public Guid Guid => this._dbItem.Guid;

        /// <summary>
        /// A team entry needs a team Guid that is both present and not Guid.Empty.
        /// </summary>
        public override bool IsTeam => this._dbItem.PT2_Team != null && this._dbItem.PT2_Team != Guid.Empty;

        public override Guid? TeamGuid { get => _dbItem.PT2_Team; set => _dbItem.PT2_Team = value; }

    }

}
