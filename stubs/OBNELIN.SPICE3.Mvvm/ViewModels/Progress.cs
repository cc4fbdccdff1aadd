// Replaces the maker's MVVM helper library (not available here): a notifying progress, Value
// in Unit (null: none known) shown with ValueFormat, and a Message.
namespace OBNELIN.SPICE3.Mvvm.ViewModels;

public class Progress : ViewModelBase
{
    double? _Value;
    string _ValueFormat;
    string _Unit;
    string _Message;

    public double? Value { get => _Value; set => Set(ref _Value, value); }

    public string ValueFormat { get => _ValueFormat; set => Set(ref _ValueFormat, value); }

    public string Unit { get => _Unit; set => Set(ref _Unit, value); }

    public string Message { get => _Message; set => Set(ref _Message, value); }
}
