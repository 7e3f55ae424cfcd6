/*
 * Models for binding screens. An editable code row re-raises its derived display properties
 * whenever its index, code or note changes. A discovered-code item decides whether it can be
 * chosen from two optional callbacks, so its answer can change without any field of its own
 * changing. Overview sections hold name/value rows and format each value with the invariant
 * culture.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using ZTerminal.Oblero;

namespace ZTerminal.App.ViewModels;

public partial class ObisEditRowViewModel : ObservableObject
{
    public ObisEditRowViewModel(int index, string code)
    {
        Index = index;
        // A null code is stored as empty, so Error and the other text derived from Code never
        // start from null.
        Code = code ?? "";
    }

    [ObservableProperty]
    private bool isPair;

    [ObservableProperty]
    private int index;

    /// <summary>
    /// Number and CodeName are computed from Index, so they are re-announced here; without this,
    /// bound labels would keep the old number.
    /// </summary>
    partial void OnIndexChanged(int value)
    {
        OnPropertyChanged(nameof(Number));
        OnPropertyChanged(nameof(CodeName));
    }

    [ObservableProperty]
    private string code = "";

    partial void OnCodeChanged(string value)
    {
        // ObisScreen.RowError returning null becomes an empty Error, which makes HasError false.
        OnPropertyChanged(nameof(Error));
        OnPropertyChanged(nameof(HasError));
    }

    [ObservableProperty]
    private string sameCodeNote = "";

    partial void OnSameCodeNoteChanged(string value)
    {
        OnPropertyChanged(nameof(HasSameCodeNote));
    }

    public string Number => ScreenNumber.FromOne(Index);
    public string CodeName => "Row " + Number + " code";
    public string Error => ObisScreen.RowError(Code) ?? "";
    public bool HasError => Error.Length > 0;
    public bool HasSameCodeNote => !string.IsNullOrEmpty(SameCodeNote);
}

public partial class DiscoveredCodeViewModel : ObservableObject
{
    private readonly Func<bool> _listening;
    private readonly Func<bool> _moreAllowed;
    [ObservableProperty]
    private bool isSelected;

    public DiscoveredCodeViewModel(int number, ObleroDiscoveredCode source,
        bool selected, Func<bool> listening) : this(number, source, selected, listening, null) { }

    public DiscoveredCodeViewModel(int number, ObleroDiscoveredCode source,
        bool selected, Func<bool> listening, Func<bool> moreAllowed)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        Source = source;
        Number = number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        Code = ObisScreen.CodeText(source);
        Sample = source.Sample ?? "";
        Tag = ObisScreen.CodeTag(source);
        IsSelectable = source.Selectable;
        _listening = listening;
        _moreAllowed = moreAllowed;
        // Setting the backing field directly means construction raises no change notification.
        isSelected = selected;
    }

    public ObleroDiscoveredCode Source { get; private set; }
    public string Number { get; private set; }
    public string Code { get; private set; }
    public string Sample { get; private set; }
    public string Tag { get; private set; }
    public bool HasTag => Tag.Length > 0;
    public bool IsSelectable { get; private set; }
    public bool CanChoose
    {
        // A null callback counts as no restriction. Example: a selectable item, not listening, not
        // yet selected, with moreAllowed returning false, gives false; the same item already
        // selected gives true, because the limit only applies to items not yet selected.
        get { return IsSelectable && (_listening == null || !_listening()) && (IsSelected || _moreAllowed == null || _moreAllowed()); }
    }

    public string CheckName => "Select " + Code;
    /// <summary>
    /// CanChoose reads the callbacks live, so its binding only updates when this is called after
    /// their results change.
    /// </summary>
    public void RefreshChoice() { OnPropertyChanged("CanChoose"); }
}

public sealed class OverviewRowItem
{
    public OverviewRowItem(string name, string value, string note, string tip)
    {
        Name = name;
        Value = value;
        Note = note ?? "";
        Tip = tip;
    }

    public string Name { get; private set; }
    public string Value { get; private set; }
    public string Note { get; private set; }
    public string Tip { get; private set; }

    /// <summary>
    /// For example, Name "Rate" and Tip "bps" give "Rate · bps"; an empty Tip gives Name alone.
    /// </summary>
    public string NameTip { get { return string.IsNullOrEmpty(Tip) ? Name : Name + " · " + Tip; } }
    public string NoteTip
    {
        // Note "" with Tip "x" gives "x", and Note "n" with Tip "x" gives "n · x".
        get { return string.IsNullOrEmpty(Tip) ? Note : (Note.Length > 0 ? Note + " · " : "") + Tip; }
    }
}

public sealed class OverviewSection
{
    public OverviewSection(string title)
    {
        Title = title;
        Rows = new System.Collections.ObjectModel.ObservableCollection<OverviewRowItem>();
    }

    public string Title { get; private set; }
    public System.Collections.ObjectModel.ObservableCollection<OverviewRowItem> Rows { get; private set; }

    public void Add(string name, object value, string note)
    {
        Add(name, value, note, null);
    }

    public void Add(string name, object value, string note, string tip)
    {
        // The invariant culture makes 1.5 show as "1.5" in every locale, and a null value becomes
        // an empty string.
        Rows.Add(new OverviewRowItem(name,
            Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture),
            note ?? "", tip));
    }

    public void Add(ZTerminal.Modbus.OverviewLine line)
    {
        // Null lines are skipped without adding a row.
        if (line != null) Rows.Add(new OverviewRowItem(line.Name, line.Value, line.Note, line.Tip));
    }
}
