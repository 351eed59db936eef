using System;
using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services;

/// <summary>Hai con số gọn composeHubRows tạo sẵn, khai đủ cả chữ lẫn state lẫn RemovedAt. Khi còn là Unknown thì hàng ấy gọi Badge bình thường, nghĩa là có thể lấy update từ bộ nhớ đệm mà không tải manifest cục bộ; cho combo rỗng vào IsInstalled là nhầm mọi mục chưa cài thành đã gỡ.</summary>
internal readonly record struct HubCountRow(string CategoryKey, bool Popular, bool Paused, bool Installed, bool Update);

/// <summary>Số trên thanh danh mục và bốn khay lọc, để tính từ cùng một tập row: từng tính riêng rồi chỉ nối nghĩa là số An to và số thẻ mở ra là hai nguồn, danh mục rỗng hiện thẻ "0 THIẾT BỊ" thay cho thẻ lạc lõng, mẹo "Còn trống" nhắc ô tìm đã xóa trong đúng khi bộ lọc sạch. Signature gom vài tick KV hết vẩy: trước đó có bản trước bỏ danh mục rỗng còn bản sau bỏ khi vừa pha tìm vừa loại sạch, cùng một kết quả chỉ rong hai lần trên KV.</summary>
internal sealed record HubNavCounts(int All, int Popular, IReadOnlyList<KeyValuePair<string, int>> Categories)
{
    /// <summary>
    /// Matching is exact and ordinal. A missing category gives 0, and null looks up the "" key.
    /// </summary>
    public int Of(string category) => Categories.FirstOrDefault(c => c.Key == (category ?? "")).Value;
    /// <summary>
    /// The signature is order-sensitive. All 5, Popular 2 and categories a=3 then b=2 give
    /// "5|2|a=3;b=2"; the same counts in another order give a different string.
    /// </summary>
    public string Signature => All + "|" + Popular + "|" + string.Join(";", Categories.Select(c => c.Key + "=" + c.Value));
}

/// <summary>Khay chip đang trả về số mỗi khay để ra -1 khi danh sách chưa có, vì số 0 sẽ hiện thẻ "Thiết bị: 0 · Đã gỡ: 0" cho đến trước cả hai tick kiểm ấy; đọc store cục bộ thì lại hóa tick đầu lộ tình trạng chưa được kiểm, nên dùng store trực tuyến mới bảo vệ được.</summary>
internal readonly record struct HubChipCounts(int All, int NotInstalled, int Installed, int Updates);

/// <summary>Toán thuần của nửa đếm: ngoài file nên kiểm được; đếm kèm cả đường danh sách nên hai nửa không lệch nhau.</summary>
internal static class HubCountLogic
{
    /// <summary>
    /// A row is hidden only when it is paused, not installed and no search is active.
    /// </summary>
    public static bool Listed(bool paused, bool installed, bool searching) => !paused || installed || searching;

    /// <summary>Nửa đường listing cho cần SetTiles; Nav/Chips còn lại nhận bool.</summary>
    public static bool Listed(HubCountRow r, bool searching) => Listed(r.Paused, r.Installed, searching);

    /// <summary>Đếm các hàng được liệt kê, theo từng danh mục giữ thứ tự xuất hiện đầu tiên.</summary>
    public static HubNavCounts Nav(IEnumerable<HubCountRow> rows, bool searching)
    {
        // All, Popular and the category counts all come from the same listed rows.
        var listed = (rows ?? Enumerable.Empty<HubCountRow>()).Where(r => Listed(r, searching)).ToList();
        var cats = new List<KeyValuePair<string, int>>();
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var r in listed)
        {
            string key = r.CategoryKey ?? "";
            // Keys are ordinal, so categories differing only by case count separately; null keys
            // count under "".
            if (index.TryGetValue(key, out int i)) cats[i] = new KeyValuePair<string, int>(key, cats[i].Value + 1);
            else { index[key] = cats.Count; cats.Add(new KeyValuePair<string, int>(key, 1)); }
        }
        return new HubNavCounts(listed.Count, listed.Count(r => r.Popular), cats);
    }

    /// <summary>Số cho bốn khay lọc; chưa biết tình trạng cài đặt thì ba khay sau là -1.</summary>
    public static HubChipCounts Chips(IEnumerable<HubCountRow> shown, bool inventoryKnown)
    {
        // Shown rows are counted as given; no Listed filter applies here.
        var list = (shown ?? Enumerable.Empty<HubCountRow>()).ToList();
        // When the inventory is unknown only All is real, and the other three are -1.
        if (!inventoryKnown) return new HubChipCounts(list.Count, -1, -1, -1);
        int installed = list.Count(r => r.Installed);
        // NotInstalled is All minus Installed. Updates is counted independently of Installed.
        return new HubChipCounts(list.Count, list.Count - installed, installed, list.Count(r => r.Update));
    }

    /// <summary>
    /// Tô đỏ khắp máy chỉ vì danh sách chưa tải: khi còn loading hoặc chưa biết gì về control plane,
    /// Installed = false và Status = NotAvailable thì mọi mục đều hiện dẫu Offline, KV cũng thế.
    /// Giờ "control plane đã sẵn" và tập inventory của nó biết roll hay không là hai chuyện, vì bản
    /// hiện hành chuyển giữa root thì các dẫu mang thay vào "Không có thao tác" vẫn ở nguyên trên
    /// thẻ và mũi tên; bù lại thản lấy tick kiểm đầu làm gốc thì bản mới thấy khoảng Thiết bị hiện
    /// cho tới sau tick thứ hai và so sánh toàn thiết bị coi thẻ lạc lõng là KV Missing; lưới
    /// signature bỗng hả và xổ nguyên danh sách lên gấp vài trăm mục kèm tiêu đề láy mặc kệ không kiếm được gì.
    /// </summary>
    public static bool InventoryKnown(bool available, bool loading, bool installStale) => available && !loading && !installStale;
}
