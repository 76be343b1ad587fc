namespace IotControlDradato2025.UiModels;

/// <summary>
/// A single action, shown by ActionTemplateSelector.ActionTemplate
/// </summary>
public class UiAction
{
}

/// <summary>
/// A group of actions, shown by ActionTemplateSelector.ActionGroupTemplate
/// </summary>
public class UiActionGroup
{
}
