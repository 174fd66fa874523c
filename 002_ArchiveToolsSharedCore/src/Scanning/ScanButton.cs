/*
 * Lets a caller run an action whenever the WIA device manager reports any of a fixed set of
 * events. Listen creates the instance, gets the manager and registers one shared callback object
 * for each event GUID, keeping every handle that comes back. A registration that fails is logged
 * and skipped. A COMException during setup disposes the partly built instance and makes Listen
 * return null. Dispose releases the kept handles first, then the manager.
 */
namespace ArchiveTools.Shared.Scanning;

using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Runtime.InteropServices.Marshalling;

/// <summary>Listens for the scanner's button pressed, through the events WIA keeps per device.</summary>
[SupportedOSPlatform("windows")]
public sealed partial class ScanButton : IDisposable
{
    /// <summary>The WIA events listened for.</summary>
    private static readonly Guid[] Events =
    [
        new("A6C5A715-8C6E-11D2-977A-0000F87A926F"),
        new("B441F425-8C6E-11D2-977A-0000F87A926F"),
        new("C00EB793-8C6E-11D2-977A-0000F87A926F"),
        new("9D095B89-37D6-4877-AFED-62A297DC6DBE"),
        new("C686DCEE-54F2-419E-9A27-2FC7F2E98F9A"),
        new("9B2B662C-6185-438C-B68B-E39EE25E71CB"),
        new("FC4767C1-C8B3-48A2-9CFA-2E90CB3D3590"),
        new("154E27BE-B617-4653-ACC5-0FD7BD4C65CE"),
        new("A65B704A-7F3C-4447-A75D-8A26DFCA1FDF"),
    ];

    /// <summary>
    /// A single callback instance is given to every registration, so a press from any of the events
    /// reaches the same action.
    /// </summary>
    private readonly Pressed _callback;
    private readonly List<nint> _registrations = [];
    private IWiaDevMgr2? _manager;

    private ScanButton(Action pressed) => _callback = new Pressed(pressed);

    /// <summary>Listens on every device, or returns null when WIA cannot be listened to.</summary>
    public static ScanButton? Listen(Action pressed)
    {
        var button = new ScanButton(pressed);
        try
        {
            button._manager = Wia.Manager();
            foreach (var guid in Events)
            {
                var code = button._manager.RegisterEventCallbackInterface(1, null, in guid, button._callback, out var handle);
                // A registration counts only when the HRESULT is non-negative and a non-zero
                // handle came back. Listen can therefore return an instance that has no
                // registrations at all.
                if (code >= 0 && handle != 0)
                    button._registrations.Add(handle);
                else
                    Serilog.Log.Debug("WIA event {Event} not registered: 0x{Code:X8}", guid, code);
            }
            Serilog.Log.Information("Listening for the scanner's button ({Count} events)", button._registrations.Count);
            return button;
        }
        catch (COMException error)
        {
            Serilog.Log.Information("The scanner's button cannot be listened for: {Reason}", error.Message);
            // Dispose works on a partly set-up instance: it releases only the handles already
            // kept, and releases the manager only if it was obtained.
            button.Dispose();
            return null;
        }
    }

    public void Dispose()
    {
        foreach (var handle in _registrations)
            Marshal.Release(handle);
        _registrations.Clear();
        if (_manager is not null)
        {
            Wia.Release(_manager);
            // Clearing the field and the list makes a second Dispose do nothing.
            _manager = null;
        }
    }

    /// <summary>Receives WIA's event callbacks and passes each on as a press.</summary>
    [GeneratedComClass]
    private sealed partial class Pressed(Action pressed) : IWiaEventCallback
    {
        private readonly Action _pressed = pressed;

        /// <summary>
        /// The event ID and every detail are ignored, so any registered event counts as one press.
        /// </summary>
        public int ImageEventCallback(in Guid eventId, string description, string deviceId, string deviceDescription, uint deviceType, string fullItemName, ref uint eventType, uint reserved)
        {
            _pressed();
            return 0; // S_OK
        }
    }

}
