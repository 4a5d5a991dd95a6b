using System;
using System.Windows;
using System.Windows.Controls;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
	/// <summary>
	/// One section's row in PublishWindow: whether it is published, and its place in the document,
	/// which the up and down buttons change. Nothing reaches the document until SaveSettings.
	/// </summary>
	public class PublishWindow_SectionItem : UserControl
	{
		public readonly CheckBox checkBox_IncludeSection = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
		private readonly Button button_up = new Button { Content = "\u25B2", Margin = new Thickness(4, 0, 0, 0) };
		private readonly Button button_down = new Button { Content = "\u25BC", Margin = new Thickness(2, 0, 0, 0) };
		private Section section;
		private int originalLocation;

		/// <summary>
		/// Fired by the up and down buttons with the old and the new place; the owner renumbers
		/// LocationInDoc.
		/// </summary>
		public event EventHandler<EventArgs_ChangedGeneric<int>> LocationMoved;

		public int LocationInDoc;

		public bool SectionMoved
		{
			get { return LocationInDoc != originalLocation; }
		}

		public PublishWindow_SectionItem()
		{
			StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal };
			sp.Children.Add(checkBox_IncludeSection);
			sp.Children.Add(button_up);
			sp.Children.Add(button_down);
			Content = sp;
			button_up.Click += (s, e) => Move(-1);
			button_down.Click += (s, e) => Move(1);
		}

		public void LoadSettings(Section s)
		{
			section = s;
			originalLocation = LocationInDoc = s.ParentDoc.Sections.IndexOf(s);
			checkBox_IncludeSection.Content = s.Name;
			checkBox_IncludeSection.IsChecked = s.IncludeInPublication;
		}

		/// <summary>
		/// Called for every item in display order, so each section is put back at its new place.
		/// </summary>
		public void SaveSettings()
		{
			section.IncludeInPublication = checkBox_IncludeSection.IsChecked == true;
			// Every item is put back, moved or not: earlier moves may have shifted it.
			section.ParentDoc.Sections.Remove(section);
			section.ParentDoc.Sections.Insert(LocationInDoc, section);
		}

		private void Move(int by)
		{
			int to = LocationInDoc + by;
			if (to < 0 || to >= section.ParentDoc.Sections.Count)
				return;
			LocationMoved?.Invoke(this, new EventArgs_ChangedGeneric<int>(LocationInDoc, to));
		}
	}
}
