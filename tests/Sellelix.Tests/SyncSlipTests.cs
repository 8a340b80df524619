using Sellelix.Core;
using Xunit;

namespace Sellelix.Tests;

/// <summary>Slip D2: the sync pass files this device under the state's id, and Stamp must find it there.</summary>
public sealed class SyncSlipTests
{
    [Fact]
    public void Stamp_NamesAndStampsThisDeviceUnderTheStateId()
    {
        var st = new SyncService.State();
        var local = new SyncService.Doc();
        local.Devices[st.DeviceId] = new SyncService.DeviceDoc { Tabs = [new SyncService.DeviceTab { Url = "https://example.com/" }] };
        SyncService.Stamp(local, st, new SyncService.Categories(false, false, false, false, false, true), new SyncService.Doc(), "PC", 42);
        Assert.Equal(("PC", 42L), (local.Devices[st.DeviceId].Name, local.Devices[st.DeviceId].Updated));
    }
}
