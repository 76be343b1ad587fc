/*
 * Picks a WPF data template by item type: action groups get the group template, single actions the
 * action template, and anything else falls back to the default selection.
 */
using System.Windows;
using System.Windows.Controls;

namespace IotControlDradato2025.UiModels
{
	public class ActionTemplateSelector : DataTemplateSelector
	{
		public DataTemplate ActionGroupTemplate { get; set; }
		public DataTemplate ActionTemplate { get; set; }

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			if (item is UiActionGroup) return ActionGroupTemplate;
			else if (item is UiAction) return ActionTemplate;
			else return base.SelectTemplate(item, container);
		}
	}
}
