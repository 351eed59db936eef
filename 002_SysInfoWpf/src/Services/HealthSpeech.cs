namespace SysInfoWpf.Services;

/// <summary>
/// Reads reminder cards aloud through the Windows speech API (SAPI.SpVoice, late-bound COM), in
/// a Vietnamese voice when the text is Vietnamese and one is installed. Fails quietly elsewhere.
/// </summary>
public static class HealthSpeech
{
    /// <summary>Speaks text on a background thread after delayMs (so a card's sound can play first).</summary>
    public static void Speak(string text, bool en, int delayMs = 0)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var t = new Thread(() =>
        {
            try
            {
                if (delayMs > 0) Thread.Sleep(delayMs);
                dynamic? voice = NewVoice();
                if (voice == null) return;
                var v = FindVoice(voice, en);
                if (v != null) voice.Voice = v;
                voice.Speak(text, 0);
            }
            catch (Exception ex) { Diag.Silent("HealthSpeech.Speak", ex); }
        }) { IsBackground = true };
        // SAPI is an apartment-threaded COM object.
        if (OperatingSystem.IsWindows()) t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    /// <summary>True when a voice for the language (Vietnamese, or English) is installed.</summary>
    public static bool HasVoice(bool en)
    {
        try { dynamic? voice = NewVoice(); return voice != null && FindVoice(voice, en) != null; }
        catch (Exception ex) { Diag.Silent("HealthSpeech.HasVoice", ex); return false; }
    }

    static dynamic? NewVoice()
    {
        if (!OperatingSystem.IsWindows()) return null;
        var type = Type.GetTypeFromProgID("SAPI.SpVoice");
        return type == null ? null : Activator.CreateInstance(type);
    }

    // SAPI voice tokens carry the language as an LCID in hex: 42A is Vietnamese, 409/809 English.
    static dynamic? FindVoice(dynamic voice, bool en)
    {
        dynamic tokens = voice.GetVoices();
        int n = tokens.Count;
        for (int i = 0; i < n; i++)
        {
            dynamic tok = tokens.Item(i);
            string lang = "";
            try { lang = (string)tok.GetAttribute("Language"); } catch { }
            bool vi = lang.Split(';').Any(x => x.Trim().Equals("42a", StringComparison.OrdinalIgnoreCase));
            bool eng = lang.Split(';').Any(x => x.Trim().EndsWith("09", StringComparison.OrdinalIgnoreCase));
            if (en ? eng : vi) return tok;
        }
        return null;
    }
}
