namespace Shared
{
	/// <summary>
	/// Layer names of the game's scenes.
	/// </summary>
	public static class Constants
	{
		public const string Default = "Default";
		public const string Ground = "Ground";
		public const string Wheels = "Wheels";
		public const string ExternalEnvironment = "ExternalEnvironment";
		public const string Hazards = "Hazards";
	}
}
