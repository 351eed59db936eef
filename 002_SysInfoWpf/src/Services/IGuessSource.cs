namespace SysInfoWpf.Services;

/// <summary>A data context whose guessed values can explain themselves (GuessBadge, GuessPill, GuessFlyout).</summary>
public interface IGuessSource
{
    /// <summary>True when the value is a local approximation rather than a looked-up guess.</summary>
    bool IsEstimateOnly { get; }

    /// <summary>The detail card for the guess, or null when there is none.</summary>
    GuessDetail BuildGuessDetail();
}
