/*
 * Pairs an area name and a delay with the actions of one wave step.
 */
namespace TelreLin.Content.Levels {
    public sealed record WaveBlock(string Area, float Delay, ActionBlock Actions);
}
