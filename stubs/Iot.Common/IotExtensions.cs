// Stand-in for the maker's device-connection library (Iot.Common): its registration and the
// collection the program keeps its devices in.
using System.Collections.ObjectModel;
using Iot.Common.Interface;
using Iot.Common.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Iot.Common;

public static class IotExtensions
{
    public static IServiceCollection RegisterIot(this IServiceCollection services)
    {
        services.AddSingleton<IIotConnectionManager, IotConnectionManager>();
        // A new server each time the program switches it on.
        services.AddTransient<ITcpServer, TcpServer>();
        return services;
    }
}

/// <summary>
/// An observable collection whose changes may come from several threads.
/// </summary>
public class SafeCollection<T> : ObservableCollection<T>
{
    private readonly object sync = new();

    protected override void InsertItem(int index, T item) { lock (sync) base.InsertItem(index, item); }
    protected override void RemoveItem(int index) { lock (sync) base.RemoveItem(index); }
    protected override void SetItem(int index, T item) { lock (sync) base.SetItem(index, item); }
    protected override void ClearItems() { lock (sync) base.ClearItems(); }
    protected override void MoveItem(int oldIndex, int newIndex) { lock (sync) base.MoveItem(oldIndex, newIndex); }
}
