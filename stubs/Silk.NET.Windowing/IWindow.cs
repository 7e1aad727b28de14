// Stand-in for Silk.NET.Windowing's IWindow: the render event that the host window raises once a frame.
namespace Silk.NET.Windowing;

public interface IWindow
{
    event System.Action<double> Render;
}
