using Microsoft.Xna.Framework;

namespace TelreLin.Content.Magicka;

/// <summary>
/// Level light data.
/// </summary>
public sealed record LevelLightContent(
	string Name,
    Vector3 Position,
	Vector3 Direction,
	LevelLightType Type,
	LightVariationType Variation,
	float Range,
	bool UseAttenuation,
	float CutoffAngle,
	float Sharpness,
	Vector3 DiffuseColor,
	Vector3 AmbientColor,
	float SpecularAmount,
	float VariationSpeed,
	float VariationAmount,
	int ShadowMapSize,
	bool CastShadows)
{
}
