namespace TelreLin.Gameplay.Props;

/// <summary>
/// One kind of piece a broken prop scatters into: which model it is shown with, its mass and its
/// scale.
/// </summary>
/// <param name="Model">  The model of the piece. </param>
/// <param name="Mass">   The piece's mass. </param>
/// <param name="Scale">  How much of its own model it is shown with. </param>
public sealed record PropGib(string Model, float Mass, float Scale);
