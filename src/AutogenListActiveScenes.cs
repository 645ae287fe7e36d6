/// <summary>
/// This is an auto-generated file and any changes will be overwritten.
/// </summary>

/// <summary>
/// Provides access to scenes that are included in the build.
/// </summary>
public class AutogenListActiveScenes
{
	/// <summary>
	/// The number of scenes to include in streaming install included content.
	/// </summary>
	public const int StreamingInstallLaunchRange = 10;

	/// <summary>
	/// Scene asset paths, one per build scene.
	/// </summary>
	public static string[] scenePaths = new string[]
	{
		"Assets/Scenes/introduction.unity",
		"Assets/Scenes/menu.unity",
		"Assets/Scenes/loading.unity",
		"Assets/Scenes/c_1-1.unity",
		"Assets/Scenes/1-1.unity",
		"Assets/Scenes/1-2.unity",
		"Assets/Scenes/c_1-3.unity",
		"Assets/Scenes/1-3.unity",
		"Assets/Scenes/1-4.unity",
		"Assets/Scenes/c_2-1.unity",
		"Assets/Scenes/2-1.unity",
		"Assets/Scenes/2-2.unity",
		"Assets/Scenes/2-3.unity",
		"Assets/Scenes/c_2-4.unity",
		"Assets/Scenes/2-4.unity",
		"Assets/Scenes/c_3-1.unity",
		"Assets/Scenes/3-1.unity",
		"Assets/Scenes/c_3-2.unity",
		"Assets/Scenes/3-2.unity",
		"Assets/Scenes/3-3.unity",
		"Assets/Scenes/3-4.unity",
		"Assets/Scenes/c_4-1.unity",
		"Assets/Scenes/4-1.unity",
		"Assets/Scenes/4-2.unity",
		"Assets/Scenes/4-3.unity",
		"Assets/Scenes/c_4-4.unity",
		"Assets/Scenes/4-4.unity",
		"Assets/Scenes/c_5-1.unity",
		"Assets/Scenes/5-1.unity",
		"Assets/Scenes/5-2.unity",
		"Assets/Scenes/5-3.unity",
		"Assets/Scenes/5-4.unity",
		"Assets/Scenes/c_6-1.unity",
		"Assets/Scenes/6-1.unity",
		"Assets/Scenes/6-2.unity",
		"Assets/Scenes/6-3.unity",
		"Assets/Scenes/6-4.unity",
		"Assets/Scenes/c_7-1.unity",
		"Assets/Scenes/7-1.unity",
		"Assets/Scenes/7-2.unity",
		"Assets/Scenes/7-3.unity",
		"Assets/Scenes/7-4.unity",
		"Assets/Scenes/c_8-1.unity",
		"Assets/Scenes/8-1.unity",
		"Assets/Scenes/8-2.unity",
		"Assets/Scenes/8-3.unity",
		"Assets/Scenes/c_8-4.unity",
		"Assets/Scenes/8-4.unity"
	};

	/// <summary>
	/// Lists the same scenes in the same order and count as scenePaths. Each entry is the file name
	/// of the matching path without its folder and extension, so an index valid in one array is
	/// valid in the other. For example, entry 4 is "1-1" here and "Assets/Scenes/1-1.unity" there.
	/// Any change to either list must be mirrored in the other to keep the indices lined up.
	/// </summary>
	public static string[] sceneNames = new string[]
	{
		"introduction",
		"menu",
		"loading",
		"c_1-1",
		"1-1",
		"1-2",
		"c_1-3",
		"1-3",
		"1-4",
		"c_2-1",
		"2-1",
		"2-2",
		"2-3",
		"c_2-4",
		"2-4",
		"c_3-1",
		"3-1",
		"c_3-2",
		"3-2",
		"3-3",
		"3-4",
		"c_4-1",
		"4-1",
		"4-2",
		"4-3",
		"c_4-4",
		"4-4",
		"c_5-1",
		"5-1",
		"5-2",
		"5-3",
		"5-4",
		"c_6-1",
		"6-1",
		"6-2",
		"6-3",
		"6-4",
		"c_7-1",
		"7-1",
		"7-2",
		"7-3",
		"7-4",
		"c_8-1",
		"8-1",
		"8-2",
		"8-3",
		"c_8-4",
		"8-4"
	};
}
