using TelreLin.Gameplay.Spells;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using TelreLin.Gameplay.AI.Fuzzy;

namespace TelreLin.Gameplay.AI;

/// <summary>
/// An abstract record that represents an ability in the game.
/// </summary>
/// <param name="Cooldown">The time in seconds that must pass before the ability can be used again.</param>
/// <param name="Target">The target of the ability, can be self or enemy unit.</param>
/// <param name="Desire">A fuzzy expression that represents the desire of the unit to use this ability.</param>
/// <param name="Animations">A list of strings representing the animations that can be played when using this ability.</param>
public abstract record AbilityTemplate(
	float Cooldown,
	AbilityTarget Target,
    FuzzyExpression Desire,
	IReadOnlyList<string> Animations);

/// <summary>
/// Describes a ranged attack ability.
/// </summary>
/// <param name="Cooldown">The cooldown time in seconds that must pass before the ability can be used again.</param>
/// <param name="Target">The target of the ability, can be self or enemy unit.</param>
/// <param name="Desire">A fuzzy expression that represents the desire of the unit to use this ability.</param>
/// <param name="Animations">A list of strings representing the animations that can be played when using this ability.</param>
/// <param name="MinRange">The minimum distance from the target at which the ability can be used.</param>
/// <param name="MaxRange">The maximum distance from the target at which the ability can be used.</param>
/// <param name="Elevation">The altitude at which the ability has maximum accuracy.</param>
/// <param name="Arc">The arc of the ability in degrees, 0 is straight ahead, -90 is downwards.</param>
/// <param name="Accuracy">The accuracy of the ability, 1.0 for maximum accuracy, 0.5 decreases radius of possible movement results by half.</param>
/// <param name="Weapons">A list of weapon IDs that can be used with this ability.</param>
public sealed record RangedAbility(
	float Cooldown,
	AbilityTarget Target,
    FuzzyExpression Desire,
	IReadOnlyList<string> Animations,
	float MinRange,
	float MaxRange,
	float Elevation,
	float Arc,
	float Accuracy,
	IReadOnlyList<int> Weapons) : AbilityTemplate(Cooldown, Target, Desire, Animations);

/// <summary>
/// Describes an ability to cast a spell.
/// </summary>
/// <param name="Cooldown">The cooldown time in seconds that must pass before the ability can be used again.</param>
/// <param name="Target">The target of the ability, can be self or enemy unit.</param>
/// <param name="Desire">A fuzzy expression that represents the desire of the unit to use this ability.</param>
/// <param name="Animations">A list of strings representing the animations that can be played when using this ability.</param>
/// <param name="MinRange">The minimum distance from the target at which the the chant can be started.</param>
/// <param name="MaxRange">The maximum distance from the target at which the chant can be started.</param>
/// <param name="Arc">The arc of the ability in degrees, 0 is straight ahead, -90 is downwards.</param>
/// <param name="ChantSpeed">The speed at which the chant is performed, 1.0 is normal speed.</param>
/// <param name="Power">The power of the spell.</param>
/// <param name="CastType">The cast type of the spell.</param>
/// <param name="Elements">The elements of the spell.</param>
public sealed record CastSpellAbility(
	float Cooldown,
	AbilityTarget Target,
    FuzzyExpression Desire,
	IReadOnlyList<string> Animations,
	float MinRange,
	float MaxRange,
	float Arc,
	float ChantSpeed,
	float Power,
	CastType CastType,
	IReadOnlyList<Elements> Elements) : AbilityTemplate(Cooldown, Target, Desire, Animations);

/// <summary>
/// Describes an ability to block attacks in a certain direction with a parameter.
/// </summary>
/// <param name="Cooldown">The cooldown time in seconds that must pass before the ability can be used again.</param>
/// <param name="Target">The target of the ability, can be self or enemy unit.</param>
/// <param name="Desire">A fuzzy expression that represents the desire of the unit to use this ability.</param>
/// <param name="Animations">A list of strings representing the animations that can be played when using this ability.</param>
/// <param name="Arc">The arc of the ability in degrees, 0 is straight ahead, 90 is to the right.</param>
/// <param name="Shield">Max number of attacks that can be blocked at once.</param>
public sealed record BlockAbility(
	float Cooldown,
	AbilityTarget Target,
    FuzzyExpression Desire,
	IReadOnlyList<string> Animations,
        float Arc,
	int Shield) : AbilityTemplate(Cooldown, Target, Desire, Animations);

/// <summary>
/// Describes an ability to dash in a certain direction.
/// </summary>
/// <param name="Cooldown">The cooldown time in seconds that must pass before the ability can be used again.</param>
/// <param name="Target">The target of the ability, can be self or enemy unit.</param>
/// <param name="Desire">A fuzzy expression that represents the desire of the unit to use this ability.</param>
/// <param name="Animations">A list of strings representing the animations that can be played when using this ability.</param>
/// <param name="MinRange">The minimum distance from the target at which the dash also reaches the current target, that 
/// doesn't trigger an evasion manoeuvre.</param>
/// <param name="MaxRange">The maximum distance from the target at which the unit should dodge incoming attacks.</param>
/// <param name="Arc">The acceptance arc of the ability in degrees, 0 is straight ahead, 90 is to the right.</param>
/// <param name="Vector">The directional vector of the dash.</param>
public sealed record DashAbility(
	float Cooldown,
	AbilityTarget Target,
    FuzzyExpression Desire,
	IReadOnlyList<string> Animations,
	float MinRange,
	float MaxRange,
	float Arc,
	Vector3 Vector) : AbilityTemplate(Cooldown, Target, Desire, Animations);

/// <summary>
/// Describes an ability to jump in a certain direction.
/// </summary>
/// <param name="Cooldown">The cooldown time in seconds that must pass before the ability can be used again.</param>
/// <param name="Target">The target of the ability, can be self or enemy unit.</param>
/// <param name="Desire">A fuzzy expression that represents the desire of the unit to use this ability.</param>
/// <param name="Animations">A list of strings representing the animations that can be played when using this ability.</param>
/// <param name="MinRange">The minimum distance from the target at which the jump also reaches the current target, that 
/// doesn't trigger an evasion manoeuvre.</param>
/// <param name="MaxRange">The maximum distance from the target at which the unit should dodge incoming attacks.</param>
/// <param name="Angle">The angle in degrees at which the jump will be performed, 0 is straight ahead, 90 is to the right.</param>
/// <param name="Elevation">The vertical height on which the unit should jump, 0 causes the unit to just walk there,
/// positive values make the unit jump higher, negative values make the unit jump lower.</param>
public sealed record JumpAbility(
	float Cooldown,
	AbilityTarget Target,
    FuzzyExpression Desire,
	IReadOnlyList<string> Animations,
	float MinRange,
	float MaxRange,
	float Angle,
	float Elevation) : AbilityTemplate(Cooldown, Target, Desire, Animations);
