/*
 * Provides F1 help for WPF elements from a help file that sits in the directory of a path read
 * from the registry. Elements name the file and topic through the Filename and TopicId attached
 * properties. The static constructor registers a Help command binding for every FrameworkElement,
 * and its handlers search up the visual tree for the nearest element that sets each property.
 * ShowHelp serves callers that keep the file name and topic in resources keyed by a command type
 * instead. Topics holds numeric topic ids.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.Help
{
	public static class HelpProvider
	{
		public static readonly DependencyProperty FilenameProperty =
			DependencyProperty.RegisterAttached(
				"Filename",
				typeof(string),
				typeof(HelpProvider));

		public static readonly DependencyProperty TopicIdProperty =
			DependencyProperty.RegisterAttached(
				"TopicId",
				typeof(int?),
				typeof(HelpProvider),
				new PropertyMetadata(null));

		static HelpProvider()
		{
			// This binding exists only once the class is initialized, which C# triggers on first
			// access to any of its static members, such as an attached property accessor.
			CommandManager.RegisterClassCommandBinding(typeof(FrameworkElement),
				new CommandBinding(ApplicationCommands.Help, Executed, CanExecute));
		}

		public static string GetFilename(DependencyObject d)
		{
			return (string)d.GetValue(FilenameProperty);
		}

		public static int? GetTopicId(DependencyObject d)
		{
			return (int?)d.GetValue(TopicIdProperty);
		}

		public static void SetFilename(DependencyObject d, string value)
		{
			d.SetValue(FilenameProperty, value);
		}

		public static void SetTopicId(DependencyObject d, int? value)
		{
			d.SetValue(TopicIdProperty, value);
		}

		private static void CanExecute(object sender, CanExecuteRoutedEventArgs args)
		{
			// Help stays disabled unless some element from the sender upward names a file that
			// exists at its resolved path; for a sender that is not a FrameworkElement, CanExecute
			// keeps its default false.
			if (sender is FrameworkElement element)
			{
				var filename = FindFilename(element);
				args.CanExecute = !string.IsNullOrEmpty(filename) && File.Exists(GetFullPath(filename));
			}
		}

		private static void Executed(object sender, ExecutedRoutedEventArgs args)
		{
			// The search starts from OriginalSource, the element that raised the command, so a
			// nested element's own settings win over its ancestors'.
			var element = args.OriginalSource as DependencyObject;
			var topicId = FindTopicId(element);
			var filename = FindFilename(element);
			// A WinForms Form with its control created serves as the parent control the
			// System.Windows.Forms.Help call takes.
			var form = new Form();
			form.CreateControl();
			// A topic id is passed as invariant-culture text, so 250 becomes "250"; without an id
			// the file opens at its default page.
			if (topicId != null)
				System.Windows.Forms.Help.ShowHelp(form, GetFullPath(filename), HelpNavigator.TopicId, topicId.Value.ToString(CultureInfo.InvariantCulture));
			else
				System.Windows.Forms.Help.ShowHelp(form, GetFullPath(filename));
			// Marking the event handled stops it from routing on to further bindings.
			args.Handled = true;
		}

		/// <summary>
		/// Returns the first non-empty Filename found from the element up through its visual
		/// parents, or null once the walk passes the root.
		/// </summary>
		private static string FindFilename(DependencyObject element)
		{
			if (element != null)
			{
				var filename = GetFilename(element);
				if (!string.IsNullOrEmpty(filename))
					return filename;

				return FindFilename(VisualTreeHelper.GetParent(element));
			}
			return null;
		}

		/// <summary>
		/// Same upward walk for TopicId; any non-null value, 0 included, ends the search.
		/// </summary>
		private static int? FindTopicId(DependencyObject element)
		{
			if (element != null)
			{
				var topicId = GetTopicId(element);
				return topicId.HasValue ? topicId : FindTopicId(VisualTreeHelper.GetParent(element));
			}
			return null;
		}

		/// <summary>
		/// Opens the help file at the topic a ribbon command's resources name, the help its button
		/// gives on F1.
		/// </summary>
		internal static void ShowHelp(Type cmdType)
		{
			// Both values are resource strings tied to the command type; the topic text goes to
			// HelpNavigator.TopicId as stored, with no parsing.
			var filename = Tools.GetResourceString(cmdType, typeof(Properties.Resources), "_Help_file_name");
			var topicId = Tools.GetResourceString(cmdType, typeof(Properties.Resources), "_Help_topic_Id");
			var form = new Form();
			form.CreateControl();
			System.Windows.Forms.Help.ShowHelp(form, GetFullPath(filename), HelpNavigator.TopicId, topicId);
		}

		private static string GetFullPath(string fileName)
		{
			// Only the directory part of the registry path is used, so the help file is looked up
			// beside whatever file that path names.
			return Path.Combine(Path.GetDirectoryName(RegistryTools.GetServerPathFromRegistry()), fileName);
		}
	}

	/// <summary>
	/// Topic numbers of the kind TopicId holds; they are static fields, not constants, so code can
	/// reassign them at run time.
	/// </summary>
	public static class Topics
	{
		public static int Hlp_PlaginRevit = 246;
		public static int Hlp_PlaginRevit_CopyNorms = 250;
		public static int Hlp_PlaginRevit_ExportNorms = 260;
		public static int Hlp_PlaginRevit_Filter = 251;
		public static int Hlp_PlaginRevit_PanelNorms = 257;
		public static int Hlp_PlaginRevit_PanelWarning = 259;
		public static int Hlp_PlaginRevit_SetNorms = 249;
		public static int Hlp_PlaginRevit_Settings = 252;
		public static int Hlp_PlaginRevit_Autoset = 270;
		public static int Hlp_PlaginRevit_DeleteNorms = 271;
	}
}
