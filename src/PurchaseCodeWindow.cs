/*
 * Modal dialog that shows a purchase code for one game and gates the continue button on copying
 * that code to the clipboard. Continue closes the dialog with DialogResult true, and the cancel
 * button closes it with false. The order in which children are added to the stack panel sets the
 * on-screen layout.
 */
namespace BrimeVo;
using System.Windows; using System.Windows.Controls; using System.Windows.Media;
/// <summary>
/// Width stays fixed at 610 while the height follows the stacked content.
/// </summary>
public sealed class PurchaseCodeWindow:Window{ public PurchaseCodeWindow(string game,string code){ Title="MIVALIO — Satın alma kodu"; Width=610; SizeToContent=SizeToContent.Height; ResizeMode=ResizeMode.NoResize; WindowStartupLocation=WindowStartupLocation.CenterOwner; Background=new SolidColorBrush(Color.FromRgb(15,23,42)); Foreground=Brushes.White; var p=new StackPanel{Margin=new Thickness(26)}; Content=p;
p.Children.Add(new TextBlock{Text="Shopier’e geçmeden önce",FontSize=24,FontWeight=FontWeights.Bold});
p.Children.Add(new TextBlock{Text=game,Margin=new Thickness(0,12,0,16),TextWrapping=TextWrapping.Wrap});
p.Children.Add(new TextBlock{Text="Bu kodu kopyalayın ve Shopier’de sipariş notuna eksiksiz yapıştırın. Kodu sipariş notuna yazmazsanız otomatik lisans verilemez.",TextWrapping=TextWrapping.Wrap,FontSize=17,Foreground=Brushes.Gold});
// The box is read-only, so the code can still be selected by hand but not edited.
var box=new TextBox{Text=code,IsReadOnly=true,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,18,0,12),Padding=new Thickness(12),FontSize=16};
// Continue starts disabled and is enabled only by a successful copy.
var copy=new Button{Content="KODU KOPYALA",Height=44}; var next=new Button{Content="SHOPIER’E DEVAM ET",IsEnabled=false,Height=44,Margin=new Thickness(0,12,0,0)}; var status=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,0)};
// Clipboard.SetText can throw when the clipboard is busy; the catch resets the copy button and
// disables continue again, so a failed retry after an earlier success locks continue once more.
copy.Click+=(_,_)=>{ try{ Clipboard.SetText(code); copy.Content="✓ KOD KOPYALANDI"; next.IsEnabled=true; status.Text="Shopier’de sipariş notuna yapıştırmayı unutmayın.";} catch { next.IsEnabled=false; copy.Content="KODU KOPYALA"; status.Text="Kod kopyalanamadı. Lütfen tekrar deneyin.";}};
// Setting DialogResult closes the window, which works only when it was opened with ShowDialog.
next.Click+=(_,_)=>DialogResult=true;
p.Children.Add(box); p.Children.Add(copy); p.Children.Add(status);
p.Children.Add(new TextBlock{Text="MIVALIO hesabınızdaki e-posta adresini kullanın. Yalnızca bu oyun için 1 adet satın alın.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,14,0,0)});
p.Children.Add(next);
// IsCancel lets the Escape key trigger this button and close the dialog with a false result.
var cancel=new Button{Content="Vazgeç",IsCancel=true,Height=34,Margin=new Thickness(0,8,0,0)}; p.Children.Add(cancel);}}
