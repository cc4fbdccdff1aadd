// Replaces the maker's MVVM helper library (not available here): text-entry models. DecimalText
// holds a number typed as Text (shown with ValueFormat; text that is no number or is below
// MinValue leaves no Value); InsecurePasswordText holds a password as plain text.
using System.Globalization;

namespace OBNELIN.SPICE3.Mvvm.ViewModels;

public class DecimalText : ViewModelBase
{
    decimal? _Value;

    public decimal? MinValue { get; set; }

    public string ValueFormat { get; set; }

    public decimal? Value
    {
        get => _Value;
        set
        {
            if (Set(ref _Value, value))
                OnPropertyChanged(nameof(Text));
        }
    }

    public string Text
    {
        get => Value?.ToString(ValueFormat, CultureInfo.CurrentCulture);
        set => Value = decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out var d) && !(d < MinValue) ? d : (decimal?)null;
    }
}

public class InsecurePasswordText : ViewModelBase
{
    string _Password;

    public string Password { get => _Password; set => Set(ref _Password, value); }
}
