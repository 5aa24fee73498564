/*
 * Bindable state for one displayed installation step: each property setter raises PropertyChanged,
 * and SetPending, SetRunning and SetDone switch the icon, colors and detail text together while
 * leaving Label as it was set.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace AIAssistantSetup;

public class StepItem : INotifyPropertyChanged
{
    private string _icon = "○";
    private Brush _iconColor = Brushes.Gray;
    private string _label = "";
    private Brush _labelColor = Brushes.Gray;
    private string _detail = "";

    public string Icon { get => _icon; set { _icon = value; OnPC(nameof(Icon)); } }
    public Brush IconColor { get => _iconColor; set { _iconColor = value; OnPC(nameof(IconColor)); } }
    public string Label { get => _label; set { _label = value; OnPC(nameof(Label)); } }
    public Brush LabelColor { get => _labelColor; set { _labelColor = value; OnPC(nameof(LabelColor)); } }
    public string Detail { get => _detail; set { _detail = value; OnPC(nameof(Detail)); } }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPC(string n) => PropertyChanged?.Invoke(this, new(n));

    private static readonly Brush BPending = new SolidColorBrush(Color.FromRgb(0x6E, 0x6E, 0x68));
    private static readonly Brush BRunning = new SolidColorBrush(Color.FromRgb(0x7F, 0xA9, 0xF0));
    private static readonly Brush BDone = new SolidColorBrush(Color.FromRgb(0x63, 0xB0, 0x8C));
    private static readonly Brush BFaded = new SolidColorBrush(Color.FromRgb(0xA0, 0xA0, 0x99));
    private static readonly Brush BText = new SolidColorBrush(Color.FromRgb(0xF0, 0xF0, 0xED));

    /// <summary>
    /// Freezing makes the shared brushes immutable, so the same static instances can serve every
    /// StepItem and be used from any thread.
    /// </summary>
    static StepItem()
    {
        BPending.Freeze();
        BRunning.Freeze();
        BDone.Freeze();
        BFaded.Freeze();
        BText.Freeze();
    }

    public void SetPending()
    { Icon = "○"; IconColor = BPending; LabelColor = BPending; Detail = ""; }

    /// <summary>
    /// The only state method that keeps a detail line; SetPending and SetDone clear it.
    /// </summary>
    public void SetRunning(string detail = "")
    { Icon = "●"; IconColor = BRunning; LabelColor = BText; Detail = detail; }

    public void SetDone()
    { Icon = "✓"; IconColor = BDone; LabelColor = BFaded; Detail = ""; }
}
