namespace NoQuarter.Server;

/// <summary>
/// Bounds how fast retired match runners may be thrown away and replaced.
/// </summary>
public sealed class RestartBudget {
    public const int Burst = 2;
    public const double CooldownSeconds = 3.0;

    /// <summary>
    /// Starts full, so Burst replacements may be built back to back.
    /// </summary>
    private double credits = Burst;
    /// <summary>
    /// Negative infinity makes the first Refill top up to Burst.
    /// </summary>
    private double countedAt = double.NegativeInfinity;

    public void Spend(double now) {
        Refill(now);
        // Never goes below zero, so overspending adds no extra debt.
        credits = Math.Max(0, credits - 1);
    }

    /// <summary>
    /// Seconds until a replacement may be built. Zero means one may be built
    /// now.
    /// </summary>
    public double WaitSeconds(double now) {
        Refill(now);
        // The tolerance absorbs rounding in the refill. For example, 0.4 credits gives (1 - 0.4) *
        // 3 = 1.8 s.
        return credits >= 0.999999999 ? 0 : (1 - credits) * CooldownSeconds;
    }

    private void Refill(double now) {
        // A clock that goes backwards adds nothing, but countedAt still moves to now.
        if (now > countedAt) {
            credits = Math.Min(Burst, credits + (now - countedAt) / CooldownSeconds);
        }
        countedAt = now;
    }
}
