using Microsoft.Xna.Framework;

namespace TelreLin.Game.Viewer;

/// <summary>What one frame is drawn with, derived from this frame's free or game camera and the level's bounds.</summary>
readonly record struct ViewerView(Matrix View, Matrix Projection, Vector3 Position, Vector3 Forward, Vector3 EyeOfTheBeholder);
