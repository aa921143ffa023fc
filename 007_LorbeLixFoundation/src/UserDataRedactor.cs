/*
 * Decides which log properties carry user data and replaces the user's profile path and user name
 * in them, and in whole log lines, by neutral placeholders.
 */
namespace LorbeLix.Foundation;

internal sealed class UserDataRedactor
{
	private const string _redactedUserName = "<user>";
	private const string _redactedProfilePath = "%USERPROFILE%";
	private static readonly string[] _pathPropertyMarkers = ["Path", "File", "Folder", "Directory"];

	private readonly string _userName = Environment.UserName;
	private readonly string _profilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

	public bool IsUserDataPropertyName(string propertyName)
		=> IsUserNameProperty(propertyName) || _pathPropertyMarkers.Any(m => propertyName.Contains(m, StringComparison.OrdinalIgnoreCase));

	public string Redact(string propertyName, string value)
		=> IsUserNameProperty(propertyName) ? RedactUserName(value) : RedactPath(value);

	public string RedactPath(string path) => ScrubPathsInText(path);

	public string RedactUserName(string userName)
		=> string.IsNullOrEmpty(_userName) ? userName : userName.Replace(_userName, _redactedUserName, StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// The profile path goes first, so that the user name inside it is not redacted twice.
	/// </summary>
	public string ScrubPathsInText(string text)
	{
		if (!string.IsNullOrEmpty(_profilePath))
			text = text.Replace(_profilePath, _redactedProfilePath, StringComparison.OrdinalIgnoreCase);
		return RedactUserName(text);
	}

	private static bool IsUserNameProperty(string propertyName)
		=> propertyName.Contains("User", StringComparison.OrdinalIgnoreCase);
}
