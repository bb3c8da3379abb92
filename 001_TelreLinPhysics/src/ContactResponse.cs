namespace TelreLin.Physics;

/// <summary>
/// Reply to a contact.
/// </summary>
public enum ContactResponse
{
	/// <summary>
	/// Let the solver react.
	/// </summary>
	Collide,

	/// <summary>
	/// Let the bodies pass through one another.
	/// </summary>
	PassThrough,

	/// <summary>
	/// Drop the contact entirely.
	/// </summary>
	Ignore,

	/// <summary>The ordinary response: the solver reacts, as <see cref="Collide"/>.</summary>
	Normal = Collide,

	/// <summary>No special treatment: the solver reacts, as <see cref="Collide"/>.</summary>
	None = Collide,

	/// <summary>An ordinary touch: the solver reacts, as <see cref="Collide"/>.</summary>
	Contact = Collide,

	/// <summary>The body is struck and the solver reacts, as <see cref="Collide"/>.</summary>
	Strike = Collide,

	/// <summary>The body bounces off the other side, as <see cref="Collide"/>.</summary>
	BounceOff = Collide,

	/// <summary>Noticed, but nothing stands on or is stopped by the body, as <see cref="PassThrough"/>.</summary>
	Ghost = PassThrough,

	/// <summary>The other side is let go through, as <see cref="PassThrough"/>.</summary>
	LetGo = PassThrough,

	/// <summary>Touched without the impact of a collision, as <see cref="PassThrough"/>.</summary>
	IgnoreNormalImpact = PassThrough,

	/// <summary>The body is gone for this contact: it is dropped, as <see cref="Ignore"/>.</summary>
	Gone = Ignore
}
