using System.Text;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// What warming the content's effects found: the effects that loaded, those skipped because
/// <see cref="ShaderSource.KnownBroken"/> lists them, and those that failed, each with its reason.
/// The launcher's <c>--check-effects</c> prints <see cref="Summary"/> and exits with
/// <see cref="ExitCode"/>.
/// </summary>
/// <param name="Loaded">The effects that loaded and applied, by name.</param>
/// <param name="KnownBroken">The effects deliberately not loaded, each with its fault.</param>
/// <param name="Failed">The effects that failed to load, each with its error.</param>
public sealed record EffectWarmupReport(
    IReadOnlyList<string> Loaded,
    IReadOnlyList<string> KnownBroken,
    IReadOnlyList<string> Failed)
{
    /// <summary>
    /// 0 when nothing failed, 1 otherwise. A known-broken effect is skipped on purpose, so it does
    /// not fail the check.
    /// </summary>
    public int ExitCode => Failed.Count == 0 ? 0 : 1;

    /// <summary>
    /// One line of counts, then a line for each skipped and each failed effect, so the report says
    /// why the exit code is what it is.
    /// </summary>
    public string Summary
    {
        get
        {
            var text = new StringBuilder();
            text.Append($"effects: {Loaded.Count} loaded, {KnownBroken.Count} known broken, {Failed.Count} failed");
            foreach (var skipped in KnownBroken)
            {
                text.Append("\n  skipped ").Append(skipped);
            }

            foreach (var failure in Failed)
            {
                text.Append("\n  failed ").Append(failure);
            }

            return text.ToString();
        }
    }
}
