namespace TelreLin.Gameplay.Spells;

/// <summary>What happened to the queue this frame — so the scene can tell the
/// player instead of the player guessing from the pips. Pure as the queue is.</summary>
public abstract record QueueChange;

public sealed record QueueAdded(Elements Element) : QueueChange;

public sealed record QueueCancelled(int Source, int Target) : QueueChange;

/// <summary>
/// Same Source and Target pair as a cancellation, plus the element they produced.
/// </summary>
public sealed record QueueMerged(Elements Result, int Source, int Target) : QueueChange;
