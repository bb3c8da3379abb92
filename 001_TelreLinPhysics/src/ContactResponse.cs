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
	Ignore
}
