using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static SysInfoWpf.Services.LunarFolk;

namespace SysInfoWpf.Services;

// Tab "Văn khấn" — offline prayers, bilingual (Vietnamese / English).
public sealed partial class LunarToolsWindow
{
    /// <summary>
    /// Builds the prayer tab. The prayer list, the three fill-in boxes and the rendered text are
    /// wired so that any change re-renders the whole prayer.
    /// </summary>
    private UIElement BuildPrayers()
    {
        var pick = Choices(250, Prayers.Select(p => En ? p.En : p.Vi).ToArray());
        pick.ToolTip = L("Chọn bài văn khấn", "Choose a prayer");
        // Clamps the remembered pick so a stored index past the end of Prayers still lands on the
        // last prayer.
        pick.SelectedIndex = Math.Min(_prayerPick, Prayers.Length - 1);
        var name = new TextBox();
        var addr = new TextBox();
        var fam = new TextBox();
        var text = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            FontSize = 15,
            MinHeight = 260,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderThickness = new Thickness(0),
            // themed via TextBrush below
            Background = System.Windows.Media.Brushes.Transparent,
        };
        // A resource reference, not a fixed brush, so the text colour follows theme switches.
        text.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        var info = new StackPanel();

        // PrayersView (LunarToolsWindow.Views.cs) re-renders the prayer on every change and stores
        // the pick back so a rebuilt tab and the search jump reopen the same prayer.
        var view = new PrayersView { en = En, owner = this, pick = pick, text = text, name = name, addr = addr, fam = fam, info = info };
#if false // repeat of PrayersView.Refresh in LunarToolsWindow.Views.cs
        // Re-renders from scratch on every keystroke. The When-to-pray line appears only when the
        // prayer has an On value, so a Note without On is never shown.
        void Fill()
        {
            var p = Prayers[pick.SelectedIndex];
            text.Text = GetPrayerText(p, name.Text, addr.Text, fam.Text);
            info.Children.Clear();
            if (!string.IsNullOrEmpty(p.On))
                info.Children.Add(Tb(L("Ngày nên khấn: ", "When to pray: ") + p.On + ". " + p.Note));
        }
        // Stored back so a rebuilt tab and the search jump reopen the same prayer.
        pick.SelectionChanged += (_, _) => { _prayerPick = pick.SelectedIndex; Fill(); };
        name.TextChanged += (_, _) => Fill();
        addr.TextChanged += (_, _) => Fill();
        fam.TextChanged += (_, _) => Fill();
#endif
        pick.SelectionChanged += view.OnSelection;
        name.TextChanged += view.OnText;
        addr.TextChanged += view.OnText;
        fam.TextChanged += view.OnText;
        view.Refresh();

        var left = new StackPanel();
        left.Children.Add(Fields(
            Field(L("Bài khấn", "Prayer"), pick),
            Field(L("Tên người khấn", "Your name"), name),
            Field(L("Địa chỉ", "Address"), addr),
            Field(L("Họ (tổ tiên)", "Family name"), fam)));
        left.Children.Add(info);
        left.Children.Add(Tb(L("Ô nào bỏ trống thì giữ chỗ {…} để bạn tự đọc khi khấn. Ngày âm lịch điền sẵn theo hôm nay.",
            "Blank fields stay as {…} for you to say aloud. Today's lunar date is filled in."), 12, false, "TextMutedBrush",
            new Thickness(0, 8, 0, 0)));

        var body = new StackPanel();
        body.Children.Add(TwoPane(
            Card(left, L("Chọn bài và điền thông tin", "Pick a prayer and fill in")),
            Card(text, L("Bài văn khấn", "Prayer text")), 2, 3));
        return Page(L("Văn khấn", "Prayers"),
            L("Văn khấn cổ truyền rút gọn: mùng 1 – Rằm, Thần Tài, ông Công ông Táo, Giao thừa, ngày giỗ, nhập trạch.",
              "Short traditional Vietnamese prayers: 1st & 15th, God of Wealth, Kitchen Gods, New Year's Eve, death anniversary, moving house."),
            body);
    }
}
