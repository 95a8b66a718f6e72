/*
 * Drives the PIN management page model through a set-PIN call that a wrapper holds open. While the
 * call is held, the test switches the page to a second stub key, then releases the call. The
 * wrapper passes each call to the real PIN service over the stub devices. The dialog service shows
 * nothing and declines every confirmation. The test checks that the PIN lands on the key chosen
 * when the call began, and that the page's HasPin follows whichever key is loaded.
 */
using DorroBex.App.Services;
using DorroBex.App.ViewModels;
using DorroBex.Core.Models;
using DorroBex.Core.Results;
using DorroBex.Core.Services;
using DorroBex.Native.Security;
using DorroBex.Stubs;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorroBex.Tests;

/// <summary>The App's PIN page, on Core's PIN service and the key stand-in.</summary>
public class AppPinTests
{
    [Fact]
    public async Task Pin_page_sets_the_pin_of_its_key_when_another_key_loads_during_the_call()
    {
        var (devices, key) = Keys.One();
        var other = devices.Add(new StubFidoKey(Keys.NewPath()));
        var pins = new HeldPins(new FidoPinService(NullLogger<FidoPinService>.Instance, devices));
        var page = new PinManagementViewModel(pins, new NoDialogs(), new DeviceOperationGate());
        page.LoadDevice(Item(key.Path));
        page.OnNewPinChanged(new string("1234".AsSpan()));
        page.OnConfirmPinChanged(new string("1234".AsSpan()));

        // ExecuteAsync comes back while SetPinAsync still waits on Release. The page can therefore
        // be moved to the other key before anything reaches the stub. Releasing then lets the held
        // call go on with the path and PIN it was given.
        var submit = page.SubmitPinCommand.ExecuteAsync(null);
        page.LoadDevice(Item(other.Path));
        pins.Release.SetResult();
        await submit;

        // The call kept the PIN it was handed, and only its own key counts as having one now.
        Assert.Equal(("1234", null), (key.Pin, other.Pin));
        // The page now shows the other key, which has no PIN. Loading the first key again is
        // expected to show its PIN.
        Assert.False(page.HasPin);
        page.LoadDevice(Item(key.Path));
        Assert.True(page.HasPin);
    }

    private static DeviceItemViewModel Item(string path) => new(new FidoDeviceInfo(path, "Galmetro.com EvnoVik v1.5",
        "Galmetro", 0, 0, true, new DeviceCapabilities(true, true, false, 63, 4, null, 25)));

    /// <summary>Holds a set-PIN call until the test releases it.</summary>
    private sealed class HeldPins(IFidoPinService inner) : IFidoPinService
    {
        public TaskCompletionSource Release { get; } = new();

        public async Task<FidoResult> SetPinAsync(string devicePath, SecurePin newPin, CancellationToken ct = default)
        {
            await Release.Task;
            return await inner.SetPinAsync(devicePath, newPin, ct);
        }

        public Task<FidoResult> ChangePinAsync(string devicePath, SecurePin currentPin, SecurePin newPin,
            CancellationToken ct = default) => inner.ChangePinAsync(devicePath, currentPin, newPin, ct);

        public Task<FidoResult<int>> GetRetryCountAsync(string devicePath, CancellationToken ct = default) =>
            inner.GetRetryCountAsync(devicePath, ct);
    }

    private sealed class NoDialogs : IDialogService
    {
        public void ShowInfo(string title, string message) { }
        public void ShowError(string title, string message, string? detail = null) { }
        /// <summary>
        /// Returns false for every confirmation, so any step that asks the user is declined.
        /// </summary>
        public Task<bool> ConfirmAsync(string title, string message) => Task.FromResult(false);
    }
}
