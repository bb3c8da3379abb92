namespace TelreLin.Gameplay.Items;

/// <summary>Instruction to <see cref="AnimationController"/> which animation type to use at a frame.</summary>
public enum WeaponClass : byte
{
    /// <summary>
    /// Values follow declaration order and must fit a byte; append new classes after
    /// NewAnimationSet7 to keep stored values.
    /// </summary>
    Default,
    ThrustFast,
    ThrustMedium,
    ThrustSlow,
    CrushFast,
    CrushMedium,
    CrushSlow,
    SlashFast,
    SlashMedium,
    SlashSlow,
    ThrowFast,
    ThrowMedium,
    ThrowSlow,
    Unarmed,
    Handgun,
    Rifle,
    Machinegun,
    Heavy,
    Staff,
    NewAnimationSet0, // rolling
    NewAnimationSet1, // kick
    NewAnimationSet2, // dropkick
    NewAnimationSet3, // melee slice
    NewAnimationSet4, // melee punch
    NewAnimationSet5,
    NewAnimationSet6,
    NewAnimationSet7,

    /// <summary>Any gun the player can pick up and keep firing: flamers, rocket launchers and the like.</summary>
    RangedWeaponry,

    /// <summary>The <see cref="Handgun"/> class by the name the gun rules use.</summary>
    Pistol = Handgun,

    /// <summary>The <see cref="Rifle"/> class, the long gun that fires spreads of shot.</summary>
    Shotgun = Rifle,
}
