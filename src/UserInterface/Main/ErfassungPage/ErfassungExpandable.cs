/*
 * Models a collapsible group header with a text, an hours sum and a list of children. The
 * constructor keeps the children privately and publishes them through Children at once only when
 * the group starts expanded. Otherwise the Expand command publishes them on its first run.
 * Changing Expanded also raises a change notice for the glyph.
 */
using Microsoft.Maui.Controls;
using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PocketTime.UserInterface;

using System.Runtime.CompilerServices;
using Resources;

public partial class ErfassungExpandable : ObservableObject
{
    public ErfassungExpandable(string headerText, double headerSum, ObservableCollection<ITimeEntityViewExpandable> children, bool expanded)
    {
        HeaderText = headerText;
        HeaderSum = headerSum;
        Expanded = expanded;
        _children = children;

        if (expanded)
        {
            Children = children;
        }
    }

    public string ExpanderGlyph => Expanded ? "\uDB80\uDD40" : "\uDB80\uDD42";
    public string HeaderText { get; set; }
    private double _headerSum;
    public double HeaderSum 
    { 
        get
        {
            return _headerSum;
        }
        set 
        { 
            _headerSum = value; 
            // HeaderSumFormatted is derived from HeaderSum, so it needs its own notice. HeaderSum
            // itself raises none.
            OnPropertyChanged("HeaderSumFormatted");
        } 
    }
    /// <summary>
    /// For example, 7.5 yields "7.50 " followed by the short hours unit.
    /// </summary>
    public string HeaderSumFormatted => HeaderSum.ToString("0.00")+" "+LangRes.DimensionHoursShort;
    public ObservableCollection<ITimeEntityViewExpandable> Children { get; set; }

    private readonly ObservableCollection<ITimeEntityViewExpandable> _children;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ExpanderGlyph))]
    private bool _expanded = false;

    [RelayCommand]
    void Expand()
    {
        // Only the first call assigns Children, and Expanded is left unchanged here.
        if (Children == null)
        {
            Children = _children;
            // Children is a plain auto-property that raises no notice of its own, so bound views
            // are told here.
            OnPropertyChanged("Children");
        }
    }

}
