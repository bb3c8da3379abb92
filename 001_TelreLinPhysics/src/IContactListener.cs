namespace TelreLin.Physics;

/// <summary>
/// Decides whether the solver is to react to contacts.
/// </summary>
public interface IContactListener
{
	/// <summary>
	/// Decides how the solver treats a contact.
	/// </summary>
	/// <param name="body">The body the contact is reported for.</param>
	/// <param name="contact">The contact to ponder.</param>
	/// <returns>How the pair behaves.</returns>
	ContactResponse OnContact(PhysicsBody body, in Contact contact);
}
