// Stand-in for the maker's device-connection library (Iot.Common): the state of a device's link.
namespace Iot.Common.Models.Arguments;

public class IotConnectionArg : EventArgs
{
    public IotConnectionArg(bool connected)
    {
        Connected = connected;
    }

    public bool Connected { get; }
}
