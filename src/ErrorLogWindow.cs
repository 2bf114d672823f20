/*
 * Builds a window in code that lists error log entries read from the user's temp folder and shows
 * the selected entry's detail text beneath the list. Reading starts once the window loads and runs
 * on a thread pool thread. The heading then reports whether any entries were found and whether
 * some could not be read. When nothing comes back, the list and detail box are collapsed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrimeVo.Services;

namespace BrimeVo;

internal sealed class ErrorLogWindow : Window
{
    public ErrorLogWindow()
    {
        Title = "U-CREW — Hata kayıtları";
        Width = 790;
        Height = 520;
        MinWidth = 620;
        MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(11, 18, 32));
        Foreground = Brushes.White;

        var grid = new Grid { Margin = new Thickness(20) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The fixed 145-pixel row keeps the list short, so the star-sized third row gives the
        // detail box the remaining height.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(145) });
        grid.RowDefinitions.Add(new RowDefinition());
        var heading = new TextBlock { Text = "Kayıtlar yükleniyor…", Margin = new Thickness(0, 0, 0, 12), TextWrapping = TextWrapping.Wrap };
        var list = new ListBox { DisplayMemberPath = nameof(ErrorLogEntry.Label), Background = Background, Foreground = Brushes.White };
        var detail = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Background, Foreground = Brushes.White, Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(10) };
        // A cleared selection, or an item that is not an ErrorLogEntry, falls back to an empty
        // detail text.
        list.SelectionChanged += (_, _) => detail.Text = (list.SelectedItem as ErrorLogEntry)?.Detail ?? "";
        Grid.SetRow(list, 1); Grid.SetRow(detail, 2); grid.Children.Add(heading); grid.Children.Add(list); grid.Children.Add(detail);
        Content = grid;

        Loaded += async (_, _) =>
        {
            // Task.Run keeps file reading off the UI thread, and the code after the await resumes
            // on the dispatcher, so it can update the controls.
            var (entries, limited) = await System.Threading.Tasks.Task.Run(() => ErrorLogReader.Read(System.IO.Path.GetTempPath()));
            // An empty result with limited set means reading failed, which differs from there
            // simply being no logs.
            heading.Text = entries.Count == 0 ? (limited ? "Hata kayıtları okunamadı." : "Hata kaydı yok.") : "Hata kayıtları · Dosyaların son güncellenme tarihleri" + (limited ? "\nBazı kayıtlar okunamadı." : "");
            list.ItemsSource = entries;
            if (entries.Count > 0) list.SelectedIndex = 0;
            else { list.Visibility = Visibility.Collapsed; detail.Visibility = Visibility.Collapsed; }
        };
    }
}
