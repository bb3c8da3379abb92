using System.Collections.Generic;

namespace TelreLin.Gameplay.AI;

/// <summary>
/// Configures an <see cref="Agent"/>'s order through the C# API.
/// </summary>
public sealed record GiveOrderSpec(
    Order Order,
    ReactTo ReactTo = ReactTo.None,
    Order Reaction = Order.None,
    int PriorityTarget = 0,
    int PriorityAbility = -1,
    int Trigger = 0,
    IReadOnlyList<AiEvent>? Events = null,
    int TargetArea = 0,
    float WanderSpeed = 1.0f,
    string? Animation = null,
    string? IdleAnimation = null);
