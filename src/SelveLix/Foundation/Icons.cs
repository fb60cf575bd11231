/*
 * Holds glyph code points for two icon font families, Regular and Filled, and the FontFamily
 * objects that draw them. A control sets its FontFamily to Regular or FilledFont and its text to a
 * constant from the matching class: top-level constants go with Regular, and constants in Filled
 * go with FilledFont. Many names map to different code points in the two sets, so a value only
 * means something with its own family.
 */
using Avalonia.Media;

namespace SelveLix.Foundation;

/// <summary>
/// <para>
/// These are not emoji. An emoji carries no width: a terminal measures it with its wcwidth()
/// (Core, DisplayWidth), so each emoji draws two cells where the row expects one. The icons
/// belong in the Fluent font.
/// </para>
/// </summary>
public static class Icons
{
	/// <summary>
	/// The URI resolves inside the assembly named SelveLix, and the part after # selects the
	/// family. Renaming either the assembly or the family breaks every icon.
	/// </summary>
	public const string RegularFontUri = "avares://SelveLix/Assets/Fonts#FluentSystemIcons-Regular";
	/// <summary>
	/// Uses the same assembly and folder as the regular URI, and only the family after # differs,
	/// so the renaming rule above applies here too.
	/// </summary>
	public const string FilledFontUri = "avares://SelveLix/Assets/Fonts#FluentSystemIcons-Filled";

	public const string SelectObject = "\uF698";
	public const string Desktop = "\uF35A";
	public const string Window = "\uEE5E";
	public const string ArrowDown = "\uF149";

	public const string TextFont = "\uF7E5";
	public const string Video = "\uF84D";

	/// <summary>
	/// These strings are const, so they are copied into every assembly that uses them at compile
	/// time, and changing a value needs a rebuild of those callers, not only of this one.
	/// </summary>
	public const string Copy = "\uF32C";
	public const string Save = "\uF680";
	public const string SaveAs = "\uEA49";
	public const string Share = "\uF6B0";
	public const string Edit = "\uF3DE";
	public const string Pin = "\uF602";
	public const string Dismiss = "\uF36A";

	public const string Play = "\uF606";
	public const string Pause = "\uF5A2";
	public const string Stop = "\uF72B";
	public const string Record = "\uF662";
	public const string Settings = "\uF6AA";

	public const string Info = "\uF4A4";
	public const string Warning = "\uF86A";
	public const string ErrorCircle = "\uF3F2";
	public const string Checkmark = "\uF295";
	public const string CheckmarkCircle = "\uF299";
	public const string Link = "\uF4E5";
	public const string QrCode = "\uF635";

	public const string Camera = "\uF255";
	public const string Mic = "\uE7FA";
	public const string MicOff = "\uF541";
	public const string Speaker = "\uEB43";
	public const string SpeakerOff = "\uF706";
	public const string Cursor = "\uE444";
	public const string CursorClick = "\uE446";
	public const string Keyboard = "\uF4B9";
	public const string SlideTransition = "\uEB2B";
	public const string Timer = "\uF827";

	public const string Delete = "\uF34D";
	public const string ArrowUndo = "\uF19A";
	public const string ArrowRedo = "\uF16F";
	public const string Crop = "\uF331";

	public const string Rectangle = "\uEA0A";
	public const string Circle = "\uF2BC";
	/// <summary>
	/// Values above U+FFFF are stored as a surrogate pair, so Line.Length is 2 while Circle.Length
	/// is 1. Code that takes text[0], or counts one char per glyph, splits such a value.
	/// </summary>
	public const string Line = "\U000F02B8";
	public const string ArrowUpRight = "\uF1A3";
	public const string Text = "\uED64";
	public const string Blur = "\uF8FB";
	public const string Pixelate = "\uF463";
	public const string NumberCircle = "\uE886";
	public const string Highlight = "\uF47D";
	public const string Pen = "\uE8D8";
	public const string Spotlight = "\uF4D7";
	public const string Color = "\uF2F6";

	public const string Image = "\uF489";
	public const string ImageEdit = "\uF494";
	public const string Folder = "\uF419";
	public const string FolderOpen = "\uF42F";
	public const string Open = "\uF583";
	public const string Search = "\uF690";
	public const string ZoomIn = "\uF8C5";
	public const string ZoomOut = "\uF8C7";
	public const string ChevronDown = "\uF2A4";
	public const string ChevronRight = "\uF2B1";
	public const string ChevronLeft = "\uF2AB";
	public const string Add = "\uF10A";
	public const string Subtract = "\uEBD1";
	public const string More = "\uE825";

	public const string Globe = "\uF45B";
	public const string Shield = "\uF6BF";
	public const string LockClosed = "\uE790";
	public const string Eye = "\uE5F3";
	public const string EyeOff = "\uE5F6";
	public const string Gif = "\uF454";
	public const string Scissors = "\uF33B";
	public const string ArrowReset = "\uF1A0";
	public const string ArrowSync = "\uF191";
	public const string Mail = "\uF507";
	public const string Document = "\uF379";
	public const string Screenshot = "\uF68E";
	public const string Apps = "\uF134";
	public const string Opacity = "\uF2BE";
	public const string Resize = "\uEA13";
	public const string ArrowMaximize = "\uF160";
	public const string Drag = "\uF3C1";
	public const string Hand = "\uE6DC";
	public const string Paintbrush = "\uF593";
	/// <summary>
	/// Another supplementary-plane value: two chars, one glyph.
	/// </summary>
	public const string Shadow = "\U000F0A89";
	public const string Background = "\uE726";
	public const string Ratio = "\uF70B";
	public const string Bell = "\uF115";
	public const string History = "\uF47F";
	public const string Star = "\uF710";
	public const string Heart = "\uF47A";
	public const string Code = "\uF2F0";
	public const string Person = "\uF5BE";
	public const string Power = "\uF60F";
	public const string Lightbulb = "\uF4DB";
	public const string Archive = "\uF13A";
	public const string Clock = "\uF2DE";
	/// <summary>
	/// Like Line, this value needs the eight-digit escape.
	/// </summary>
	public const string HardDrive = "\U000F0306";
	public const string Cloud = "\uF2E5";
	public const string Gauge = "\uF4C8";
	public const string Wrench = "\uF8C1";
	public const string Toolbox = "\uF82F";
	public const string ArrowUpload = "\uF1A5";
	public const string ArrowDownload = "\uF151";
	public const string RecordStop = "\uF75B";
	public const string Key = "\uF4B7";
	public const string DismissCircle = "\uF36E";
	public const string SubtractCircle = "\uF7B1";
	public const string FolderSync = "\uE665";
	public const string ArrowSwap = "\uF18E";
	public const string DocumentText = "\uE558";
	/// <summary>
	/// Also a supplementary-plane value, stored as two chars.
	/// </summary>
	public const string Calendar = "\U000F0285";
	public const string PlugConnected = "\uE99A";
	public const string ArrowRight = "\uF182";
	public const string ArrowClockwise = "\uF13E";
	public const string QuestionCircle = "\uF63E";
	public const string List = "\uF4EE";
	public const string DocumentAdd = "\uE4DC";
	public const string FolderAdd = "\uF41D";
	public const string DocumentError = "\uF38C";
	public const string ClipboardTaskList = "\uE362";
	/// <summary>
	/// A new icon added here has no filled form until Filled gets a constant of the same name.
	/// </summary>
	public const string TextBulletList = "\uECDA";

	/// <summary>
	/// Each FontFamily is built once, when the class is first used, and shared by every caller; the
	/// getter returns the same instance each time.
	/// </summary>
	public static FontFamily Regular { get; } = new(RegularFontUri);
	/// <summary>
	/// The name Filled is already taken by the nested class, and a type can't hold a property and a
	/// nested type with the same name.
	/// </summary>
	public static FontFamily FilledFont { get; } = new(FilledFontUri);

	/// <summary>
	/// Mirrors the top-level names, so switching style means switching both the class and the font.
	/// It covers only part of them: there is no Filled.SlideTransition, and most top-level names
	/// after Lightbulb have no counterpart, so code asking for those fails to compile rather than
	/// falling back.
	/// </summary>
	public static class Filled
	{
		/// <summary>
		/// Some names keep the regular value, such as Desktop, Window and Copy, while others
		/// change, such as SelectObject and Save. A filled value therefore can't be derived from
		/// the regular one and has to come from the filled font itself.
		/// </summary>
		public const string SelectObject = "\uF6A1";
		public const string Desktop = "\uF35A";
		public const string Window = "\uEE5E";
		public const string ArrowDown = "\uF149";

		public const string TextFont = "\uF7FD";
		public const string Video = "\uF865";

		public const string Copy = "\uF32C";
		public const string Save = "\uF68A";
		public const string SaveAs = "\uEA51";
		public const string Share = "\uF6B9";
		public const string Edit = "\uF3DD";
		public const string Pin = "\uF60C";
		public const string Dismiss = "\uF36A";

		public const string Play = "\uF610";
		public const string Pause = "\uF5AC";
		public const string Stop = "\uF743";
		public const string Record = "\uF66C";
		public const string Settings = "\uF6B3";

		public const string Info = "\uF4AB";
		public const string Warning = "\uF882";
		public const string ErrorCircle = "\uF3F1";
		public const string Checkmark = "\uF295";
		public const string CheckmarkCircle = "\uF299";
		public const string Link = "\uF4EF";
		public const string QrCode = "\uF63F";

		public const string Camera = "\uF255";
		public const string Mic = "\uE808";
		public const string MicOff = "\uF54B";
		public const string Speaker = "\uEB4C";
		public const string SpeakerOff = "\uF70F";
		public const string Cursor = "\uE450";
		public const string CursorClick = "\uE452";
		public const string Keyboard = "\uF4C3";
		public const string Timer = "\uF840";

		public const string Delete = "\uF34D";
		public const string ArrowUndo = "\uF19A";
		public const string ArrowRedo = "\uF16F";
		public const string Crop = "\uF331";

		public const string Rectangle = "\uEA12";
		public const string Circle = "\uF2BC";
		/// <summary>
		/// Filled's Line and Shadow are supplementary code points too, two chars each.
		/// </summary>
		public const string Line = "\U000F02CB";
		public const string ArrowUpRight = "\uF1A3";
		public const string Text = "\uED64";
		public const string Blur = "\uE164";
		public const string Pixelate = "\uF467";
		public const string NumberCircle = "\uE894";
		public const string Highlight = "\uF481";
		public const string Pen = "\uE8EA";
		public const string Spotlight = "\uF4E1";
		public const string Color = "\uF2F6";

		public const string Image = "\uF490";
		public const string ImageEdit = "\uF49B";
		public const string Folder = "\uF41D";
		public const string FolderOpen = "\uF433";
		public const string Open = "\uF58D";
		public const string Search = "\uF69A";
		public const string ZoomIn = "\uF8DD";
		public const string ZoomOut = "\uF8DF";
		public const string ChevronDown = "\uF2A4";
		public const string ChevronRight = "\uF2B1";
		public const string ChevronLeft = "\uF2AB";
		public const string Add = "\uF10A";
		public const string Subtract = "\uEBCB";
		public const string More = "\uE833";

		public const string Globe = "\uF45F";
		public const string Shield = "\uF6C8";
		public const string LockClosed = "\uE79E";
		public const string Eye = "\uE600";
		public const string EyeOff = "\uE603";
		public const string Gif = "\uF458";
		public const string Scissors = "\uF33B";
		public const string ArrowReset = "\uF1A0";
		public const string ArrowSync = "\uF191";
		public const string Mail = "\uF511";
		public const string Document = "\uF379";
		public const string Screenshot = "\uF698";
		public const string Apps = "\uF134";
		public const string Opacity = "\uF2BE";
		public const string Resize = "\uEA1B";
		public const string ArrowMaximize = "\uF160";
		public const string Drag = "\uF3C1";
		public const string Hand = "\uE6E9";
		public const string Paintbrush = "\uF59D";
		public const string Shadow = "\U000F0B05";
		public const string Background = "\uE733";
		public const string Ratio = "\uF714";
		public const string Bell = "\uF115";
		public const string History = "\uF486";
		public const string Star = "\uF719";
		public const string Heart = "\uF47E";
		public const string Code = "\uF2F0";
		public const string Person = "\uF5C8";
		public const string Power = "\uF619";
		public const string Lightbulb = "\uF4E5";

		/// <summary>
		/// These three sit apart from the Lightbulb block and are the only filled counterparts of
		/// the top-level names that come after Lightbulb.
		/// </summary>
		public const string DismissCircle = "\uF36E";
		public const string RecordStop = "\uF773";
		public const string SubtractCircle = "\uF7C9";
	}
}
