using System;

namespace SysInfoWpf.Services.Office;

/// <summary>
/// Đo lượng tải của một lần tải Office từ hai nguồn riêng (không bao giờ cộng gộp): số liệu ODT
/// báo về (<see cref="Report"/>) hoặc bộ đếm byte mạng (<see cref="Sample"/>); có số liệu ODT thì
/// ưu tiên. Con số vượt quá ước tính nhiều lần bị coi là vô lý và không hiển thị.
/// </summary>
public sealed class OfficeDownloadMeter
{
    /// <summary>
    /// With a 4 GB estimate, more than 10 GB is hidden as implausible.
    /// </summary>
    public const double ImplausibleFactor = 2.5;  // vượt hệ số × ước tính thì coi là vô lý

    private long _base, _last;
    private double _lastAt;
    private double? _bps;
    private bool _started;
    private long _srcBase = -1, _srcDone;
    private double? _srcBps;
    private bool _done;

    public void Start(long counter, double atSeconds)
    {
        // Negative counters are clamped to zero. Start also clears any ODT-reported figures.
        _base = _last = Math.Max(0, counter);
        _lastAt = atSeconds;
        _bps = null;
        _started = true;
        _done = false;
        _srcBase = -1;
        _srcDone = 0;
        _srcBps = null;
    }
    public void Sample(long counter, double atSeconds)
    {
        if (_done || !_started) return;
        counter = Math.Max(0, counter);
        // When the counter goes backwards, the base shifts down by the drop so counted bytes are
        // kept. With base 100, last 500 and a new counter of 50, the base becomes -350 and Bytes
        // stays 400.
        if (counter < _last) { _base -= (_last - counter); _last = counter; _lastAt = atSeconds; return; }
        var v = OfficeDeployLogic.Speed(_last, counter, atSeconds - _lastAt);
        // A too-short interval keeps the old sample, so the next one measures over a longer span.
        if (v is null) return;
        // This blends 60 % old with 40 % new. A prior 10 MB/s and a new 5 MB/s give 8 MB/s.
        _bps = _bps is null ? v : _bps * 0.6 + v * 0.4;
        _last = counter; _lastAt = atSeconds;
    }
    public void Report(long bytesDone, double? bytesPerSecond)
    {
        if (_done || bytesDone < 0) return;
        // The first report fixes the baseline. Once any report has arrived, the network counter is
        // no longer used for bytes or speed.
        if (_srcBase < 0) _srcBase = bytesDone;
        _srcDone = Math.Max(_srcDone, bytesDone);  // delivery may report old checkpoints late
        // A zero or negative reported speed becomes unknown.
        _srcBps = bytesPerSecond is > 0 ? bytesPerSecond : null;
    }
    public void Finish() => _done = true;
    public bool Finished => _done;
    public long Bytes => _srcBase < 0
        ? (_started ? Math.Max(0, _last - _base) : 0)
        : Math.Max(0, _srcDone - _srcBase);
    /// <summary>Số cần hiển thị + tốc độ tương ứng (null/null khi vô nghĩa, bị từ chối hoặc đã dừng).</summary>
    public (long? bytes, double? bps) Shown(long estimateBytes)
    {
        var b = Bytes;
        // A plausibility limit applies only when an estimate is given.
        if (estimateBytes > 0 && b > estimateBytes * ImplausibleFactor) return (null, null);
        // After Finish, bytes are still shown but speed is always null.
        var bps = _done ? null : (_srcBase >= 0 ? _srcBps : _bps);
        if (bps is <= 0) bps = null;
        // Zero bytes is shown as null.
        return (b <= 0 ? null : b, bps);
    }
}
