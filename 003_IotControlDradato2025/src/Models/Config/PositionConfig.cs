namespace IotControlDradato2025.Models.Config;

/// <summary>
/// Position on the screen
/// </summary>
public class PositionConfig
{
    /// <summary>
    /// Left position
    /// </summary>
    public int Left { get; set; } = 300;

    /// <summary>
    /// top position
    /// </summary>
    public int Top { get; set; } = 200;

    /// <summary>
    /// width
    /// </summary>
    public int Width { get; set; } = 1024;

    /// <summary>
    /// height
    /// </summary>
    public int Height { get; set; } = 800;

    /// <summary>
    /// Set config
    /// </summary>
    public void Set(int left, int top, int width, int height)
    {
        Left = left;
        Top = top;
        Width = width;
        Height = height;
    }
}
