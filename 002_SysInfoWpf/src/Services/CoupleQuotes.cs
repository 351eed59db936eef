namespace SysInfoWpf.Services;

/// <summary>
/// Short notes for a couple shown under the compatibility score (Xem hợp tuổi). The pool follows
/// the 0–10 score bands the page colours by (6 and up, 4–5, below 4; no score yet reads as the
/// middle band); the index walks through a pool, so "another one" gives the next note.
/// </summary>
internal static class CoupleQuotes
{
    static readonly (string Vi, string En)[] High =
    {
        ("Hợp nhau là món quà, giữ được nhau là do hai bạn.", "Being a good match is a gift; staying together is up to you both."),
        ("Cùng nhìn về một hướng thì đường xa cũng thành gần.", "Looking the same way makes a long road feel short."),
        ("Thuận vợ thuận chồng, tát biển Đông cũng cạn.", "When husband and wife agree, they can empty the sea."),
    };

    static readonly (string Vi, string En)[] Mid =
    {
        ("Không có đôi nào hợp sẵn hoàn toàn; hợp nhau là do vun đắp mỗi ngày.", "No couple fits perfectly from the start; the fit is built day by day."),
        ("Lắng nghe nhiều hơn một chút, nhường nhau thêm một chút.", "Listen a little more, give way a little more."),
        ("Điểm số chỉ là tham khảo, sự chân thành mới là chính.", "The score is only a guide; sincerity is what counts."),
    };

    static readonly (string Vi, string En)[] Low =
    {
        ("Tuổi không hợp thì lòng hợp: hiểu nhau là đủ vượt qua.", "If the years don't match, let the hearts do: understanding is enough."),
        ("Khác biệt là để bổ sung cho nhau, không phải để xa nhau.", "Differences are there to complete each other, not to part you."),
        ("Nhiều đôi 'không hợp tuổi' vẫn hạnh phúc trọn đời nhờ biết nhường nhịn.", "Many 'mismatched' couples are happy for life because they give way to each other."),
    };

    static readonly (string Vi, string En)[] Closers =
    {
        ("Chúc hai bạn luôn bên nhau.", "Wishing you both a life together."),
        ("Chúc hai bạn trăm năm hạnh phúc.", "Wishing you a hundred happy years."),
        ("Chúc gia đình nhỏ luôn ấm êm.", "Wishing your little family warmth and peace."),
    };

    static (string Vi, string En) At((string Vi, string En)[] pool, int idx)
        => pool[((idx % pool.Length) + pool.Length) % pool.Length];

    /// <summary>The note for a 0–10 score (−1: no score yet) at index idx.</summary>
    public static (string Vi, string En) Pick(int score, int idx)
        => At(score >= 6 ? High : score >= 4 || score < 0 ? Mid : Low, idx);

    /// <summary>The closing line at index idx (independent of the score).</summary>
    public static (string Vi, string En) Closer(int idx) => At(Closers, idx);
}
