namespace TelreLin.Content.Levels;

/// <summary>
/// A message's kind: the sole kind is Say.
/// </summary>
public enum MessageType {
	/// <summary>
	/// Say is zero, so a default MessageType is always Say.
	/// </summary>
	Say,
}
