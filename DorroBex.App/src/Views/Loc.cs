/*
 * {v:Loc Key} becomes a one-way binding to an indexer on one shared Texts object. That object
 * raises an indexer change on each LanguageChanged, so each such text reads Get again; a converter
 * for hiding elements sits beside it.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using DorroBex.App.Services;

namespace DorroBex.App.Views;

/// <summary>
/// {v:Loc Key}: the localised text, bound so it follows LocalizationService.LanguageChanged.
/// </summary>
public sealed class Loc(string key) : MarkupExtension
{
    private static readonly Texts Source = new();

    /// <summary>
    /// Returning the Binding's own ProvideValue gives WPF a live expression rather than a fixed
    /// string.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding($"[{key}]") { Source = Source, Mode = BindingMode.OneWay }.ProvideValue(serviceProvider);

    public sealed class Texts : INotifyPropertyChanged
    {
        /// <summary>
        /// Binding.IndexerName marks every indexer path as changed, so each Loc text refreshes at
        /// once.
        /// </summary>
        public Texts() => LocalizationService.LanguageChanged +=
            () => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Binding.IndexerName));

        public string this[string key] => LocalizationService.Get(key);

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}

/// <summary>Collapsed when the bound flag is true, visible otherwise.</summary>
public sealed class CollapsedWhenTrue : IValueConverter
{
    /// <summary>
    /// Only a boxed true collapses; false, null and any other value stay visible.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
