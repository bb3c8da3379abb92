/*
 * Abstract record holding aura settings, so only derived records can be created.
 */
using Microsoft.Xna.Framework;

namespace TelreLin.Content.Magicka;
public abstract record class AuraContent(AuraTarget Target, BuffVisualCategory Visual, Vector3 Color, string Effect, float Ttl, float Radius, string TargetTypes, int TargetFaction);
