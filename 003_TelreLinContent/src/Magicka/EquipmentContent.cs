/*
 * Immutable record that ties a numbered slot and a bone name, with a rotation, to an external item
 * reference.
 */
using Microsoft.Xna.Framework;
using TelreLin.Content.Xna;

namespace TelreLin.Content.Magicka;

public sealed record EquipmentContent(int Slot, string Bone, Vector3 Rotation, ExternalReference Item);
