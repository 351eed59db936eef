/*
 * Builds the display rows for each monitor by joining WMI monitor classes from root\wmi on
 * InstanceName, and adding EDID bytes, DXGI output data and DDC/CI readings. Rows are written
 * through Put, or added directly to the current row list. For each monitor listed by WmiMonitorID,
 * it works out an identity (PnP vendor plus product), a panel name, a diagonal snapped to a
 * nominal inch size, native and current modes, maximum luminance and gamut. Further panel facts
 * come from an exact spec-database match and a fingerprint-keyed cache, which is also asked for a
 * live lookup. Each monitor's fingerprint is collected and handed to HwDbCache.PanelSyncHardware
 * after the loop. The monitor chosen as primary also fills the _qs search fields.
 */
using System.Management;
using System.Text.RegularExpressions;
using SysInfoWpf.Models;

namespace SysInfoWpf.Services;

public sealed partial class Collector
{
    private void Display()
    {
        // Each WMI result is grouped by InstanceName and only the first object is kept, so a
        // repeated instance name cannot make ToDictionary throw.
        Dictionary<string, WmiObj> monParams = Wmi.Query("WmiMonitorBasicDisplayParams", "root\\wmi", null, "Display", "*", false, 30)
            .GroupBy(x => x.S("InstanceName")).ToDictionary(g => g.Key, g => g.First());
        Dictionary<string, WmiObj> brightness = Wmi.Query("WmiMonitorBrightness", "root\\wmi", null, "Display", "*", false, 30)
            .GroupBy(x => x.S("InstanceName")).ToDictionary(g => g.Key, g => g.First());
        // Picks the controller used as a fallback for the current mode. It prefers one that
        // reports both a width and a refresh rate, then one with a width, then the first entry. It
        // is null only when _gpus is empty.
        WmiObj? gpu = _gpus.FirstOrDefault(g => g.L("CurrentHorizontalResolution") > 0 && g.L("CurrentRefreshRate") > 0);
        if (gpu is null)
            gpu = _gpus.FirstOrDefault(g => g.L("CurrentHorizontalResolution") > 0) ?? _gpus.FirstOrDefault();
        List<WmiObj> mons = Wmi.Query("WmiMonitorID", "root\\wmi", null, "Display", "*", false, 30).ToList();
        Dictionary<string, long> conn = Wmi.Query("WmiMonitorConnectionParams", "root\\wmi", null, "Display", "*", true, 30).GroupBy(x => x.S("InstanceName"))
            .ToDictionary(g => g.Key, g => g.First().L("VideoOutputTechnology"));
        // The primary instance is the first monitor that Wmi.WinFind matches against any GPU's
        // GDIDeviceName. Failing that it is the first monitor's instance, or an empty string when
        // there are no monitors. Only the monitor equal to it writes the _qs search fields.
        string primary = mons.Select(m => m.S("InstanceName")).FirstOrDefault(p =>
        {
            foreach (WmiObj g in _gpus)
                if (Wmi.WinFind(p, g.S("GDIDeviceName"))) return true;
            return false;
        }) ?? (mons.Count > 0 ? mons[0].S("InstanceName") : "");

        List<DdcInfo> ddc = DdcCi.ReadAll();
        List<DxgiLuminance.OutInfo> dxgi = DxgiLuminance.Read();
        // DXGI outputs are used only when their count equals the WMI monitor count. The nth output
        // is then paired with the nth monitor purely by position (dxgi[idx - 1]).
        bool dxgiOk = dxgi.Count > 0 && dxgi.Count == mons.Count;
        int idx = 0;
        List<string> panelFps = new List<string>();  // moi man hinh -> ky tu KB (de purge may cu khop phan cung)
        foreach (WmiObj mon in mons)
        {
            // idx is incremented before use, so it is 1-based. It serves as the section number
            // and, minus one, as the DXGI index.
            idx++;
            string inst = mon.S("InstanceName");
            string wmiName = mon.Decode("UserFriendlyName");
            string wmiMfg = mon.Decode("ManufacturerName");
            string wmiProd = mon.Decode("ProductCodeID");
            monParams.TryGetValue(inst, out WmiObj? mp);
            // Parse may return null, so ed is null-checked throughout. edid128 separately guards
            // the direct read of byte 23 further down.
            byte[]? edid = GetEdidBytes(inst);
            Edid? ed = Edid.Parse(edid);
            bool edid128 = edid is not null && edid.Length >= 128;
            EdidDescriptorStrings(edid, out string edFc, out string edFe, out string edSn);

            // Parsed EDID values win over the decoded WMI strings. For example, pnp "ABC" and
            // product "1234" give monId "ABC1234".
            string pnp = ed is not null ? ed.PnP : wmiMfg;
            string prod = ed is not null ? ed.Product : wmiProd;
            string monId = (pnp + prod).Trim();
            string vendor = pnp;
            string pnpName = PnpIdDb.Lookup(pnp);
            // Vendor is resolved in order: the PanelMfg table, then the PnP registry name, then
            // the raw code. A 3-letter code that is missing from a non-empty registry is reported
            // once per monitor.
            if (!string.IsNullOrEmpty(pnp) && PanelMfg.TryGetValue(pnp, out string? panelVendor))
                vendor = panelVendor;
            else if (pnpName is not null)
                vendor = pnpName;
            else if (pnp is not null && pnp.Length == 3 && PnpIdDb.Count > 0) AppTelemetryService.ReportMissing("pnp", pnp);

            // The 0xFE string is split on " / ", so "AB / CD" becomes "AB_CD" in the descriptor.
            // Without 0xFE parts, the 0xFC name is used, then the raw UserFriendlyName if it is
            // not generic, else an empty string.
            List<string> descParts = edFe.Split(new[] { " / " }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            string inchModel = DecodeKeepSeparators(mon.Raw("UserFriendlyName") as ushort[]);
            string panelDescriptor = descParts.Count > 0 ? string.Join("_", descParts) : (edFc.Length > 0 ? edFc : (inchModel.Length > 0 && !IsGenericMonitorName(inchModel) ? inchModel : ""));
            // The machine-level manufacturer, model and vendor strings are joined and searched
            // case-insensitively. The result only changes how BuildMonitorName forms the name.
            bool isDell = Regex.IsMatch(string.Join(" ", Sx(_cs, "Manufacturer"), Sx(_cs, "Model"), Sx(_bb, "Manufacturer"), Sx(_bios, "Manufacturer"), Sx(_csp, "Vendor")), "(?i)dell");

            // BuildMonitorName also returns the panel code, the OEM part and a possibly rewritten
            // descriptor. The rewritten descriptor replaces the one built above.
            string panelModel = BuildMonitorName(panelDescriptor, pnp, vendor, monId, isDell, out string panelCode, out string panelOem, out string descOut);
            panelDescriptor = descOut;
            string monIdentity = monId;
            string descTitle = panelDescriptor;

            // Kich thuoc that tu manh EDID Detailed Timing (byte 21/22) - chinh xac hon WMI MaxImageSize
            int wmm = ed is not null ? ed.Wmm : 0, hmm = ed is not null ? ed.Hmm : 0;
            // WMI reports its image size in centimetres, so it is multiplied by 10 to get
            // millimetres. It is used only when EDID gave no width.
            if (wmm <= 0 && mp is not null && mp.L("MaxHorizontalImageSize") > 0)
            { wmm = (int)mp.L("MaxHorizontalImageSize") * 10; hmm = (int)mp.L("MaxVerticalImageSize") * 10; }
            // Diagonal in inches: 344 x 194 mm gives sqrt(118336 + 37636) ≈ 394.9 mm, and 394.9 /
            // 25.4 ≈ 15.55. SnapInches then rounds this to a nominal size, using the model text as
            // a hint.
            double diag = (wmm > 0 && hmm > 0) ? Math.Sqrt((double)wmm * wmm + (double)hmm * hmm) / 25.4 : 0;
            double sizeInch = SnapInches(diag, string.Join(" ", panelModel, panelCode, descTitle));
            string inches = sizeInch > 0 ? sizeInch.ToString("F1", Inv) + "\"" : "";
            DxgiLuminance.OutInfo? d = dxgiOk ? dxgi[idx - 1] : null;
            // Each part of the current mode comes from the paired DXGI output when positive, else
            // from the chosen GPU, else 0.
            int curW = d is not null && d.CurW > 0 ? d.CurW : (gpu is not null ? (int)gpu.L("CurrentHorizontalResolution") : 0);
            int curH = d is not null && d.CurH > 0 ? d.CurH : (gpu is not null ? (int)gpu.L("CurrentVerticalResolution") : 0);
            int curHz = d is not null && d.CurHz > 0 ? d.CurHz : (gpu is not null ? (int)gpu.L("CurrentRefreshRate") : 0);
            // Last fallback for the current mode. Width and height are replaced together, and
            // refresh is replaced on its own.
            if ((curW <= 0 || curHz <= 0) && DxgiLuminance.TryGetDisplayMode(null, out int mw, out int mh, out int mz))
            { if (curW <= 0) { curW = mw; curH = mh; } if (curHz <= 0) curHz = mz; }
            EdidMode? nat = ed is not null && ed.Modes.Count > 0 ? ed.Modes[0] : null;   // descriptor dau = mode cua panel
            // Native size is the first EDID mode; without one, the current mode stands in.
            int panelW = nat?.W ?? curW, panelH = nat?.H ?? curH;
            string resLabel = ResLabel(panelW, panelH);
            // Gives "15.6\" LCD (label)" when the size is known, "LCD (label)" with only a
            // resolution, or an empty string.
            string panelType = sizeInch > 0 ? sizeInch.ToString("F1", Inv) + "\" LCD" + (resLabel.Length > 0 ? " (" + resLabel + ")" : "") : (resLabel.Length > 0 ? "LCD (" + resLabel + ")" : "");

            // One summary row per monitor goes on the "sum" page. Every other row goes to the
            // numbered section for this monitor.
            Put("sum", "Màn hình", "disp", "Màn hình", inches.Length > 0 ? panelModel + "   [" + inches + "]" : panelModel, true, false);
            string sec = $"Màn hình #{idx}  -  {panelModel}";
            Put("disp", sec, "disp", "Tên màn hình", panelModel, true, true, sn: "EDID 0xFC / 0xFE + WMI");
            Put("disp", sec, "disp", "Mã định danh màn hình", monIdentity, false, true, sn: "EDID byte 8-11 (Vendor + Product ID)");
            Put("disp", sec, "disp", "Mã mô tả nhà sản xuất", descTitle, false, true, sn: edFe.Length > 0 ? "EDID Descriptor 0xFE" : "EDID Descriptor 0xFC");
            Put("disp", sec, "disp", "Loại màn hình", panelType, false, true, sn: "Kích thước + độ phân giải gốc");

            // AddMode keeps the widest mode that EdidMode.IsReal accepts against the native mode.
            // Only a strictly wider mode replaces the kept one, and its height comes with it.
            int maxW = 0, maxH = 0; void AddMode(int w, int h) { if (EdidMode.IsReal(w, h, nat)) { if (w > maxW) { maxW = w; maxH = h; } } }
            if (ed is not null) foreach (EdidMode m in ed.Modes) AddMode(m.W, m.H);
            if (nat is not null) AddMode(nat.W, nat.H);
            AddMode(curW, curH);
            if (maxW > 0) Put("disp", sec, "disp", "Độ phân giải tối đa", $"{maxW} x {maxH}", false, true);
            // Max refresh is the largest rounded refresh over all EDID modes, unfiltered, plus the
            // native mode. The GPU's MaxRefreshRate is used only when EDID gave nothing, and the
            // result is never below the current refresh.
            int hzMax = 0;
            if (ed is not null) foreach (EdidMode m in ed.Modes) hzMax = Math.Max(hzMax, (int)Math.Round(m.Hz));
            if (nat is not null) hzMax = Math.Max(hzMax, (int)Math.Round(nat.Hz));
            if (hzMax <= 0 && gpu is not null) hzMax = (int)gpu.L("MaxRefreshRate");
            hzMax = Math.Max(hzMax, curHz);
            if (hzMax > 0) Put("disp", sec, "disp", "Tần số quét tối đa", hzMax + " Hz", false, true);
            int maxLum = 0; string maxLumSrc = "";
            if (d is not null)
            {
                // MaxFull is used only when Max is not positive.
                double dxMax = d.Max > 0 ? d.Max : d.MaxFull;
                // 270 nits đúng = khố trần SDR của DXGI (OutputDescription1.MaxLuminance cap ở
                // 270 khi output ở SDR, kể cả đang chạy HDR) → bỏ qua, rơi xuống EDID.
                if (dxMax > 0 && Math.Abs(dxMax - 270) > 0.5) { maxLum = (int)Math.Round(dxMax); maxLumSrc = "Windows API (DXGI MaxLuminance)"; }
            }
            // The EDID HDR static metadata luminance is the fallback when DXGI gave nothing
            // usable.
            if (maxLum <= 0 && ed is not null && ed.MaxLum > 0) { maxLum = ed.MaxLum; maxLumSrc = "EDID (khối HDR Static Metadata)"; }
            // Fingerprint fields use ordinal keys. Empty strings stand for an unknown size or
            // resolution.
            var panelFp = new Dictionary<string, string>(StringComparer.Ordinal) {
                ["name"] = panelModel, ["monitor_id"] = monIdentity, ["descriptor"] = descTitle,
                ["monitor_type"] = panelType, ["panel_code"] = panelCode, ["oem_part"] = panelOem,
                ["vendor"] = vendor,
                ["size_inch"] = sizeInch > 0 ? sizeInch.ToString("F1", Inv) : "",
                ["resolution"] = panelW > 0 && panelH > 0 ? panelW + "x" + panelH : ""
            };
            // The same fields give two strings: panelBase from PanelBase with null, and panelKey
            // with the default key field set. panelBase drives the cache and database lookups;
            // panelKey feeds the search subject.
            string panelBase = SearchQueryService.PanelBase(panelFp, null);
            string panelKey = SearchQueryService.PanelBase(panelFp, SearchQueryService.DefaultPanelKeyFields);
            string fieldsJson = SearchQueryService.PanelFieldsJson(panelFp);
            string googlePanelId = SpecSearch.PanelSubject(panelKey, _model, sizeInch);
            // Each search link is coalesced to an empty string, so later rows get an empty link
            // rather than null.
            string googleBrightness = SpecSearch.PanelBrightness(googlePanelId) ?? "";
            string googleContrast = SpecSearch.PanelContrast(googlePanelId) ?? "";
            string googleGamut = SpecSearch.PanelGamut(googlePanelId) ?? "";
            string googleRefresh = SpecSearch.PanelRefresh(googlePanelId) ?? "";
            string googlePanelType = SpecSearch.PanelType(googlePanelId) ?? "";
            // Attaches the refresh search link to the max-refresh row of this section added above.
            // That row exists only when hzMax was positive.
            AttachGoogleIn(sec, "Tần số quét tối đa", googleRefresh, "Tra cứu trên Google để đối chiếu thông số chuẩn");

            string panelDbKw = PanelSpecDb.BuildKeyword(panelModel, monIdentity, descTitle, panelType, vendor, panelCode);
            // hzCap is the highest refresh among modes IsReal accepts, defaulting to the native
            // refresh. The ed! is sound here because nat is non-null only when ed is.
            int hzCap = nat is not null ? (int)Math.Round(ed!.Modes.Where(m => EdidMode.IsReal(m.W, m.H, nat)).Select(m => (double)m.Hz).DefaultIfEmpty(nat.Hz).Max()) : 0;
            PanelMatch? panelDb = null, panelDbMore = null;
            // Only an exact database hit is kept. Any exception is logged silently and leaves
            // panelDb null.
            try {
                string exactKey = PanelSpecDb.KeywordKey(panelBase);
                PanelMatch? exact = exactKey.Length > 0 ? PanelSpecDb.Find(exactKey) : null;
                if (exact is { Exact: true }) panelDb = exact;
            } catch (Exception e) { Diag.Silent("Display.PanelDb", e); }
            // One fingerprint per monitor is collected, whether or not a live lookup follows.
            string panelFp8 = HwDbCache.PanelFingerprint(edid!, panelBase);
            panelFps.Add(panelFp8);   // de SyncHardware giu cache cua may (khop phan cung / panel cu doi)
            bool forcePanel = AppTelemetryService.ForceRefreshPending;
            PanelCacheEntry? live = null;
            // The cache read and live lookup run only for keys of at least 8 characters. live8
            // joins size, resolution, hzCap, model and "ntsc/srgb" coverage with "|", for example
            // "15.6|1920x1080|60|model|72/100".
            if (panelBase.Length >= 8) try
            {
                live = HwDbCache.PanelGetAny(panelFp8, panelBase);
                string gamutText = "";
                if (ed is not null && ed.Rx > 0.1)
                {
                    (double, double)[] ch = { (ed.Rx, ed.Ry), (ed.Gx, ed.Gy), (ed.Bx, ed.By) };
                    gamutText = Gamut.Cover(ch, Gamut.Ntsc).ToString(Inv) + "/" + Gamut.Cover(ch, Gamut.SRgb).ToString(Inv);
                }
                string live8 = string.Join("|", sizeInch > 0 ? sizeInch.ToString("F1", Inv) : "",
                    panelW > 0 && panelH > 0 ? panelW + "x" + panelH : "", hzCap > 0 ? hzCap.ToString(Inv) : "",
                    _model ?? "", gamutText);
                // forcePanel passes on a pending forced refresh, so the lookup is requested again
                // even if cached.
                AppTelemetryService.RequestPanelLookup(panelFp8, panelBase, live8, forcePanel, fieldsJson);
            }
            catch (Exception e) { Diag.Silent("Display.PanelLive", e); }
            // Merges the cached live entry and the exact database match into one set of labels,
            // state and source. AddFact skips empty values and stamps each row with that state and
            // source.
            PanelFacts facts = PanelFacts.Resolve(live, panelDb, panelDbMore, PanelSpecDb.Source);
            void AddFact(string field, string value, string googleUrl)
            {
                if (value.Length == 0) return;
                (_cur ?? _out).Add(new InfoRow { Page = "disp", Section = sec, Icon = "disp", Field = field, Value = facts.Label(value), State = facts.State, Source = facts.SourceText, SourceKey = facts.SourceKey, GoogleUrl = googleUrl, GoogleButtonText = "Tra cứu trên Google để đối chiếu thông số chuẩn" });
            }
            // Brightness rows fall through in order: measured DXGI/EDID value, database nits, a
            // record without nits, a known-missing code, then a generic N/A. Each N/A branch marks
            // its row state "NA".
            if (maxLum > 0)
            {
                Put("disp", sec, "disp", "Độ sáng tối đa", $"{maxLum} nits (cd/m²) (Bấm vào đây để đối soát Google ↗)", false, true, linkUrl: googleBrightness, sn: maxLumSrc);
            }
            else if (facts.Nits > 0)
            {
                // The database gamut is appended only when it holds no " / ".
                string gamut = facts.Gamut;
                (_cur ?? _out).Add(new InfoRow { Page = "disp", Section = sec, Icon = "disp", Field = "Độ sáng tối đa", Value = facts.Label(facts.NitsText) + (gamut.Length > 0 && !gamut.Contains(" / ") ? "  ·  " + gamut : "") + (facts.Variant.Length > 0 ? " - biến thể " + facts.Variant : "") + facts.CheckNote, IsHighlight = true, State = facts.State, Source = facts.SourceText, SourceKey = facts.SourceKey, GoogleUrl = googleBrightness, GoogleButtonText = "Tra cứu trên Google để đối chiếu thông số chuẩn" });
                // The source page row is added only when the URL passes InfoRow.IsSafeWebUrl.
                if (facts.SourceUrl.Length > 0 && InfoRow.IsSafeWebUrl(facts.SourceUrl)) Put("disp", sec, "disp", "Trang nguồn tham khảo (tấm nền)", SourceDomainLabel(facts.SourceUrl), true, false, linkUrl: facts.SourceUrl, sn: facts.SourceText);
            }
            else if (facts.HasRecord)
            {
                Put("disp", sec, "disp", "Độ sáng tối đa", "N/A - Windows (DXGI) / EDID không khai báo; CSDL màn hình có bản ghi nhưng nguồn không ghi độ sáng (Bấm vào đây để tra Google ↗)", false, false, linkUrl: googleBrightness, sn: facts.SourceText);
                SetLastState("NA");
            }
            else if (facts.KnownUnknown)
            {
                Put("disp", sec, "disp", "Độ sáng tối đa", "N/A - chưa có trong CSDL màn hình EVVOVO (đã hỏi máy chủ; máy chủ có thông số là tự tải về" + (facts.RetryText.Length > 0 ? ", hỏi lại đầy đủ sau " + facts.RetryText : "") + ") · bấm Google ↗ để tra theo khóa nhận dạng", false, false, linkUrl: googleBrightness, sn: "CSDL màn hình EVVOVO - chưa có mã này");
                SetLastState("NA");
            }
            else
            {
                Put("disp", sec, "disp", "Độ sáng tối đa", "N/A - Windows (DXGI) và EDID của tấm nền không khai báo độ sáng tối đa" + (panelBase.Length >= 8 ? "; đang tra CSDL màn hình EVVOVO theo khóa nhận dạng (tự hỏi lại đến khi có kết quả, có là tự cập nhật)" : "") + " (Bấm vào đây để tra Google ↗)", false, false, linkUrl: googleBrightness, sn: "Không có nguồn khai báo");
                SetLastState("NA");
            }
            // Without a database panel type, PanelTypeOf(null, null) supplies the default result.
            // The row is highlighted only when its state is empty.
            var panelTypeResult = facts.PanelType.Length > 0
                ? new PanelSpecDb.PanelTypeResult { Text = facts.Label(facts.PanelType), State = facts.State, Source = facts.SourceText, SourceKey = facts.SourceKey }
                : PanelSpecDb.PanelTypeOf(null, null);
            (_cur ?? _out).Add(new InfoRow { Page = "disp", Section = sec, Icon = "disp", Field = "Loại tấm nền", Value = panelTypeResult.Text, State = panelTypeResult.State, IsHighlight = panelTypeResult.State == "", Source = panelTypeResult.Source, SourceKey = panelTypeResult.SourceKey, GoogleUrl = googlePanelType, GoogleButtonText = panelTypeResult.Known ? "Tra cứu trên Google để đối chiếu thông số chuẩn" : "Tra cứu trên Google để đối chiếu thông số chuẩn" });
            AddFact("Độ tương phản", facts.Contrast, googleContrast);
            // A red x of 0.1 or less is treated as missing chromaticity, so the database gamut is
            // shown instead.
            if (ed is not null && ed.Rx > 0.1)
            {
                (double, double)[] ch = { (ed.Rx, ed.Ry), (ed.Gx, ed.Gy), (ed.Bx, ed.By) };
                int srgb = Gamut.Cover(ch, Gamut.SRgb), ntsc = Gamut.Cover(ch, Gamut.Ntsc);
                Put("disp", sec, "disp", "Dải màu", $"{srgb}% sRGB · {ntsc}% NTSC (tính từ tọa độ màu EDID)", false, true, sn: "EDID Chromaticity (byte 25-34) - tính toán");
                // CSDL ghi dai mau lech ro (>15 diem) so voi EDID: ghi chu canh bao vao dong vua them
                if (facts.Gamut.Length > 0 && Gamut.Conflicts(facts.Gamut, srgb, ntsc, 15))
                {
                    var gamutRow = (_cur ?? _out).LastOrDefault();
                    if (gamutRow is not null && gamutRow.Field == "Dải màu")
                        gamutRow.Tip = "CSDL màn hình ghi " + facts.Gamut + " - lệch nhiều so với số tính từ EDID. Một số tấm nền ghi tọa độ màu mặc định trong EDID, nên hãy kiểm tra lại bằng nút Google.";
                }
                AttachGoogleIn(sec, "Dải màu", googleGamut, "Tra cứu trên Google để đối chiếu thông số chuẩn");
            }
            else AddFact("Dải màu", facts.Gamut, googleGamut);
            // Luu thong so panel phat hien duoc de thanh Tim kiem (cung truy van voi nut Google)
            if (inst == primary)
            {
                // Only the primary monitor's values feed the search bar, so a later monitor cannot
                // overwrite them.
                _qs.PanelInches = sizeInch > 0 ? sizeInch : 0;
                if (nat is not null) { _qs.ResW = nat.W; _qs.ResH = nat.H; }
                else if (curW > 0 && curH > 0) { _qs.ResW = curW; _qs.ResH = curH; }
                // Unlike hzCap, this falls back to 0 when no mode passes IsReal, and then to the
                // current refresh.
                int mxHz = ed is not null && nat is not null ? (int)Math.Round(ed.Modes.Where(m => EdidMode.IsReal(m.W, m.H, nat)).Select(m => m.Hz).DefaultIfEmpty(0).Max()) : 0;
                if (mxHz <= 0 && curHz > 0) mxHz = curHz;
                _qs.RefreshHz = mxHz;
                // The leading guess prefix is stripped from the text; state "Est" is recorded
                // separately as PanelTypeGuess.
                if (panelTypeResult.Known)
                { _qs.PanelType = panelTypeResult.Text.StartsWith("Phỏng đoán ", StringComparison.Ordinal) ? panelTypeResult.Text["Phỏng đoán ".Length..] : panelTypeResult.Text; _qs.PanelTypeGuess = panelTypeResult.State == "Est"; }
                _qs.PanelKeyword = panelDbKw; _qs.PanelLookupId = googlePanelId;
            }
            // HDR is reported if the EDID HDR text contains "HDR" or the DXGI color space is 12 or
            // 14. The source names EDID whenever EDID said HDR.
            bool eHdr = ed is not null && !string.IsNullOrEmpty(ed.Hdr) && ed.Hdr.IndexOf("HDR", StringComparison.OrdinalIgnoreCase) >= 0;
            bool osHdr = d is not null && (d.ColorSpace == 12 || d.ColorSpace == 14);
            Put("disp", sec, "disp", "Công nghệ màn", eHdr || osHdr ? "HDR" : "SDR", false, eHdr || osHdr, sn: eHdr ? "EDID: " + ed!.Hdr : osHdr ? "Windows API (DXGI ColorSpace)" : "EDID không khai báo HDR");
            int eBits = 0;
            // Takes the first integer in the EDID depth text, for example "10-bit" gives 10. The
            // larger of EDID and DXGI wins, and EDID is named as the source on a tie.
            if (ed is not null && !string.IsNullOrEmpty(ed.Depth)) { var bm = Regex.Match(ed.Depth, @"\d+"); if (bm.Success) int.TryParse(bm.Value, out eBits); }
            int osBits = d is not null ? (int)d.Bits : 0;
            int bits = Math.Max(eBits, osBits);
            string bitsSrc = bits == 0 ? "" : (eBits >= osBits ? "EDID (Video Input Definition)" : "Windows API (DXGI BitsPerColor)");
            if (bits > 0) Put("disp", sec, "disp", "Độ sâu màu", FmtBitDepth(bits), false, true, sn: bitsSrc);
            else { Put("disp", sec, "disp", "Độ sâu màu", "Không khai báo qua EDID / Windows", false, false, sn: "Chưa công bố"); var rows = _cur ?? _out; if (rows.Count > 0) rows[^1].State = "NA"; }

            // DDC/CI: do sang hien tai (VCP 0x10), model va phien ban MCCS tu chuoi kha nang.
            DdcInfo? dd = DdcCi.Match(ddc, inst);
            // WMI brightness is preferred when it is 0 or more. DDC/CI is scaled to a percentage,
            // for example 40 of a maximum 80 gives 50%.
            if (brightness.TryGetValue(inst, out WmiObj? br) && br.L("CurrentBrightness") >= 0)
                Put("disp", sec, "disp", "Độ sáng hiện tại", br.L("CurrentBrightness") + "%", false, true, sn: "WMI");
            else if (dd is not null && dd.Brightness >= 0)
                Put("disp", sec, "disp", "Độ sáng hiện tại", (int)Math.Round(dd.Brightness * 100.0 / dd.BrightnessMax) + "%", false, true, sn: "Phần cứng: DDC/CI (VCP 0x10)");
            if (dd is not null && dd.Model.Length > 0)
                Put("disp", sec, "disp", "Model trong firmware màn hình", dd.Model, false, false, sn: "Phần cứng: DDC/CI (chuỗi khả năng MCCS)");
            if (dd is not null && dd.MccsVersion.Length > 0)
                Put("disp", sec, "disp", "Phiên bản MCCS (DDC/CI)", dd.MccsVersion, false, false, sn: "Phần cứng: DDC/CI (chuỗi khả năng MCCS)");
            // The source label says EDID only when EDID itself gave a width, since wmm may have
            // come from WMI.
            if (sizeInch > 0) Put("disp", sec, "disp", "Kích thước hiển thị", wmm > 0 ? $"{sizeInch.ToString("F1", Inv)}\" (EDID: {wmm} x {hmm} mm = {diag.ToString("F2", Inv)}\" đo theo đường chéo; số inch danh nghĩa làm tròn theo cỡ chuẩn)" : sizeInch.ToString("F1", Inv) + "\"", false, false, sn: ed is not null && ed.Wmm > 0 ? "EDID Detailed Timing" : "WMI WmiMonitorBasicDisplayParams");
            // PPI and aspect ratio use the native mode, else the GPU's current mode, and never the
            // DXGI mode. For 1920x1080 at 15.6", sqrt(3686400 + 1166400) / 15.6 ≈ 141 ppi.
            int rw = nat is not null ? nat.W : (gpu is not null ? (int)gpu.L("CurrentHorizontalResolution") : 0);
            int rh = nat is not null ? nat.H : (gpu is not null ? (int)gpu.L("CurrentVerticalResolution") : 0);
            if (sizeInch > 0 && rw > 0 && rh > 0)
                Put("disp", sec, "disp", "Mật độ điểm ảnh (PPI)", Math.Round(Math.Sqrt((double)rw * rw + (double)rh * rh) / sizeInch) + " ppi", false, false);
            if (rw > 0 && rh > 0)
            {
                // The ratio is rounded to two places before matching. 1920/1080 gives 1.78
                // ("16:9"), 1920/1200 gives 1.6 ("16:10"), and 2560/1080 gives "2.37 : 1".
                double ar = Math.Round((double)rw / rh, 2);
                string arLabel = ar == 1.78 ? "16:9" : ar == 1.6 ? "16:10" : ar == 1.33 ? "4:3" : ar == 2.33 ? "21:9" : ar == 1.5 ? "3:2" : ar.ToString(Inv) + " : 1";
                Put("disp", sec, "disp", "Tỷ lệ khung hình", arLabel, false, false);
            }
            // EDID byte 23 stores gamma times 100 minus 100, so 120 gives 2.20. 0xFF means the
            // gamma is not given in this byte.
            if (edid128 && edid![23] != 0xFF) Put("disp", sec, "disp", "Hệ số Gamma", ((edid[23] + 100) / 100.0).ToString("F2", Inv), false, false);
            Put("disp", sec, "disp", "Mã tấm nền (Panel Model)", panelCode, false, false, sn: "Bóc tách từ chuỗi EDID");
            if (panelOem.Length > 0) Put("disp", sec, "disp", "Mã linh kiện OEM (Part Number)", panelOem, false, false, sn: "EDID 0xFE");
            // Shows the vendor alone when there is no code, the code alone when they are equal,
            // else "vendor (code)".
            Put("disp", sec, "disp", "Nhà sản xuất", string.IsNullOrEmpty(pnp) ? vendor : (vendor == pnp ? pnp : vendor + " (" + pnp + ")"), false, false, sn: "EDID byte 8-9");
            // The registered name is shown only when it differs from the vendor, ignoring case.
            if (pnpName is not null && !string.Equals(pnpName, vendor, StringComparison.OrdinalIgnoreCase)) Put("disp", sec, "disp", "Tên đăng ký mã hãng (UEFI PNP ID)", pnpName + " (" + pnp + ")", false, false, sn: PnpIdDb.Source);
            if (edFc.Length > 0) Put("disp", sec, "disp", "Tên màn hình (EDID 0xFC)", edFc, false, false, sn: "EDID Descriptor 0xFC");
            if (edFe.Length > 0) Put("disp", sec, "disp", "Chuỗi ký tự hãng (EDID 0xFE)", edFe, false, false, sn: "EDID Descriptor 0xFE");
            if (!string.IsNullOrWhiteSpace(wmiName)) Put("disp", sec, "disp", "Tên thân thiện (WMI UserFriendlyName)", wmiName, false, false, sn: "WMI WmiMonitorID");
            if (!string.IsNullOrWhiteSpace(wmiMfg)) Put("disp", sec, "disp", "Mã hãng (WMI ManufacturerName)", wmiMfg, false, false, sn: "WMI WmiMonitorID");
            if (!string.IsNullOrWhiteSpace(wmiProd)) Put("disp", sec, "disp", "Mã sản phẩm (WMI ProductCodeID)", wmiProd, false, false, sn: "WMI WmiMonitorID");
            if (edSn.Length > 0) Put("disp", sec, "disp", "Số Serial", edSn, false, false);
            // Tọa độ màu TUYỆT ĐỐI (CIE xy thập phân 0-1) + % phủ dải màu sRGB/DCI-P3/Adobe RGB.
            if (ed is not null && ed.Rx > 0.1)
            {
                (double, double)[] ch = { (ed.Rx, ed.Ry), (ed.Gx, ed.Gy), (ed.Bx, ed.By) };
                // Absolute CIE xy coordinates are shown for R, G and B. Coverage is then computed
                // against three reference gamuts from the same EDID primaries.
                Put("disp", sec, "disp", "Tọa độ màu R / G / B (EDID, CIE 1931 xy)", $"R {CieXy(ch[0])}   G {CieXy(ch[1])}   B {CieXy(ch[2])}", false, false, sn: "EDID Chromaticity (byte 25-34)");
                Put("disp", sec, "disp", "Độ phủ màu sRGB", Gamut.Cover(ch, Gamut.SRgb).ToString() + "%   (tính theo tọa độ màu EDID khai báo, không gian xy - chưa phải số đo thực tế)", false, false, sn: "EDID Chromaticity (byte 25-34) - tính toán");
                AttachGoogleIn(sec, "Độ phủ màu sRGB", googleGamut, "Tra cứu trên Google để đối chiếu thông số chuẩn");
                Put("disp", sec, "disp", "Độ phủ màu DCI-P3", Gamut.Cover(ch, Gamut.P3).ToString() + "%   (tính theo tọa độ màu EDID khai báo, không gian xy - chưa phải số đo thực tế)", false, false, sn: "EDID Chromaticity (byte 25-34) - tính toán");
                Put("disp", sec, "disp", "Độ phủ màu Adobe RGB", Gamut.Cover(ch, Gamut.AdobeRgb).ToString() + "%   (tính theo tọa độ màu EDID khai báo, không gian xy - chưa phải số đo thực tế)", false, false, sn: "EDID Chromaticity (byte 25-34) - tính toán");
            }
        }
        // Runs after every monitor is processed, even with an empty list. Failures are logged
        // silently so the rest of collection continues.
        try { HwDbCache.PanelSyncHardware(panelFps); } catch (Exception e) { Diag.Silent("Display.PanelSyncHw", e); }
    }
}
