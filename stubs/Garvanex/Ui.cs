// Stand-in for the Garvanex UI framework (not served): UI strings and their [Tag] placeholders, dialogs and message
// boxes through WinForms, list items and list helpers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Resources;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Garvanex.Infrastructure.Localization;

namespace Garvanex
{
	/// <summary>The OEM strings (manufacturer and product names) that fill the UI's [Tag] placeholders.</summary>
	public static class Oem
	{
		public static ResourceManager ResourceManager { get; } = new ResourceManager("Garvanex.Oem", typeof(Oem).Assembly);
	}
}

namespace Garvanex.Infrastructure.Localization
{
	public static class UiGlobals
	{
		public const int HR_SOK = 0;
		public const int ERROR_SUCCESS_REBOOT_INITIATED = 1641;
		public const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;

		/// <summary>Placeholder text → its value, used by ToUi.</summary>
		public static Dictionary<string, string> Strings { get; set; } = new Dictionary<string, string>();
		public static Icon DefaultDialogIcon { get; set; }

		public static string Tag(string name) => "[" + name + "]";
	}
}

namespace Garvanex.Resources
{
	public static class StringExtensions
	{
		private static readonly Regex TagPattern = new Regex(@"\[[^\[\]]+\]");

		/// <summary>Replaces each [Tag] placeholder that UiGlobals.Strings knows by its value.</summary>
		public static string ToUi(this string text)
		{
			if (text == null) return null;
			var strings = UiGlobals.Strings;
			return TagPattern.Replace(text, m => strings != null && strings.TryGetValue(m.Value, out var value) ? value : m.Value);
		}
	}
}

namespace Garvanex.Infrastructure.Extensions
{
	using Garvanex.Resources;

	public static class Extensions
	{
		public static Dictionary<string, object> ToDictionary(this ResourceSet resources)
		{
			return resources.Cast<DictionaryEntry>().ToDictionary(x => (string)x.Key, x => x.Value);
		}

		public static void AddFrom(this Dictionary<string, string> target, Dictionary<string, string> source)
		{
			foreach (var pair in source) target[pair.Key] = pair.Value;
		}

		/// <summary>Expands the [Tag] placeholders inside the values with the dictionary's own entries.</summary>
		public static void ExpandStrings(this Dictionary<string, string> strings)
		{
			var saved = UiGlobals.Strings;
			UiGlobals.Strings = strings;
			try
			{
				foreach (var key in strings.Keys.ToList()) strings[key] = strings[key].ToUi();
			}
			finally
			{
				UiGlobals.Strings = saved;
			}
		}

		public static bool HasAnyFlag(this Enum value, Enum flags)
		{
			return (Convert.ToInt64(value) & Convert.ToInt64(flags)) != 0;
		}
	}
}

namespace Garvanex.Infrastructure.Data
{
	public interface ILookupEntry
	{
		object Key { get; }
		string Text { get; }
	}

	public class LookupEntry<T> : ILookupEntry
	{
		public LookupEntry(T key, string text)
		{
			Key = key;
			Text = text;
		}

		public T Key { get; }
		object ILookupEntry.Key => Key;
		public string Text { get; }
		public override string ToString() => Text;
	}

	public static class BindingListExtensions
	{
		/// <summary>Stops the list's change events until disposed; then resets the bindings if asked.</summary>
		public static IDisposable SuspendListChangedEvents<T>(this BindingList<T> list, bool resetOnResume)
		{
			bool raise = list.RaiseListChangedEvents;
			list.RaiseListChangedEvents = false;
			return new Resume(() =>
			{
				list.RaiseListChangedEvents = raise;
				if (resetOnResume) list.ResetBindings();
			});
		}

		private sealed class Resume : IDisposable
		{
			private Action _action;
			public Resume(Action action) { _action = action; }
			public void Dispose() { _action?.Invoke(); _action = null; }
		}
	}
}

namespace Garvanex.Controls.Controls
{
	public interface ITreeListItem
	{
		string Id { get; }
		string Text { get; }
		bool IsEnabled { get; }
	}

	public class TreeListItem : ITreeListItem
	{
		public TreeListItem(string id) { Id = id; }
		public string Id { get; }
		public string Text { get; set; }
		public bool IsEnabled { get; set; }
		public override string ToString() => Text;
	}
}

namespace Garvanex.Controls
{
	public class GarvanexMessageBoxViewModel
	{
		public enum MessageBoxMode { Standard, YesNo }
	}

	/// <summary>Message boxes through WinForms; the header heads the text (WinForms keeps its own button texts).</summary>
	public static class DialogUtils
	{
		public static DialogResult ShowMessageBox(string caption, string header, string text, MessageBoxButtons buttons, MessageBoxIcon icon,
			MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1, IWin32Window owner = null,
			GarvanexMessageBoxViewModel.MessageBoxMode mode = GarvanexMessageBoxViewModel.MessageBoxMode.Standard,
			Dictionary<DialogResult, string> buttonTexts = null)
		{
			string message = string.IsNullOrEmpty(header) ? text : header + Environment.NewLine + Environment.NewLine + text;
			return MessageBox.Show(owner, message, caption, buttons, icon, defaultButton);
		}

		public static void ShowError(string text, string header, string caption)
		{
			ShowMessageBox(caption, header, text, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		public static void ShowWarning(string caption, string header, string text)
		{
			ShowMessageBox(caption, header, text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
	}
}

namespace Garvanex.Infrastructure
{
	/// <summary>A dialog window that hosts one view control and takes its size.</summary>
	public class ViewDialog : Form
	{
		private Control _control;

		public ViewDialog()
		{
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			StartPosition = FormStartPosition.CenterScreen;
			if (UiGlobals.DefaultDialogIcon != null) Icon = UiGlobals.DefaultDialogIcon;
		}

		public Control Control
		{
			get { return _control; }
			set
			{
				Controls.Clear();
				_control = value;
				if (value != null) Controls.Add(value);
			}
		}
	}
}
