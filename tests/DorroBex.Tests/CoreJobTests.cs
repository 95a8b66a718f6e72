/*
 * Runs the Core services for device listing, touch checks, PINs, reset and rescue against
 * StubFidoDevices. Each service is built once with its shipped constructor and, in some tests,
 * with the NotEnforced policy added. Most tests build one key with Keys.One and give it a PIN with
 * Keys.SetPin. The assertions show how each job treats a key that holds no marker under the
 * shipped policy, and what it does when enforcement is off. Some tests also read
 * CydenixKeyRegistry, which the services update for each key path.
 */
using System.Security.Cryptography;
using DorroBex.Core.Cydenix;
using DorroBex.Core.Services;
using DorroBex.Native.Interop;
using DorroBex.Stubs;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorroBex.Tests;

/// <summary>
/// One test a job, through Core's services as App.ConfigureServices builds them (the constructors
/// DI picks use the shipped policy), on the FIDO2 key stand-in.
/// </summary>
public class CoreJobTests
{
    /// <summary>
    /// Passed as the services' extra constructor argument, it lets the tests below reach the key
    /// without the marker check that makes the shipped policy refuse a blank key.
    /// </summary>
    private static readonly CydenixResetPolicy NotEnforced = new(false, [], () => null!);

    [Fact]
    public async Task List_keys_refuses_a_blank_key_and_never_lists_another_product()
    {
        var devices = new StubFidoDevices();
        var key = devices.Add(new StubFidoKey(Keys.NewPath()));
        devices.Add(new StubFidoKey(Keys.NewPath(), "Other Vendor Key"));
        var service = new FidoDeviceService(NullLogger<FidoDeviceService>.Instance, devices, devices);

        // Not checked yet: identities include it, the manifest only on request and marked pending.
        Assert.Equal([key.Path], await service.GetDevicePathsAsync());
        Assert.Empty(await service.GetManifestDevicesAsync());
        Assert.True(Assert.Single(await service.GetManifestDevicesAsync(includeUnchecked: true)).CydenixPending);

        // Listing devices checks the key. The stub key holds no marker, so it is recorded as not a
        // CYDENIX key, and it then drops out of the paths, the identities and even the unchecked
        // manifest.
        Assert.Empty(await service.EnumerateDevicesAsync());
        Assert.Equal(CydenixKeyStatus.NotCydenixKey, CydenixKeyRegistry.Get(key.Path));
        Assert.Empty(await service.GetDeviceIdentitiesAsync());
        Assert.Empty(await service.GetManifestDevicesAsync(includeUnchecked: true));
    }

    [Fact]
    public async Task List_keys_without_enforcement_reads_capabilities_from_the_key()
    {
        var (devices, key) = Keys.One();
        key.MinPinLength = 6;
        Keys.SetPin(devices, key, "123456");
        var service = new FidoDeviceService(NullLogger<FidoDeviceService>.Instance, devices, devices, NotEnforced);

        var info = Assert.Single(await service.EnumerateDevicesAsync());
        // The display name is expected to be "CYDENIX Key" rather than the stub's product name.
        Assert.Equal((key.Path, "CYDENIX Key", false), (info.Path, info.DisplayName, info.CydenixPending));
        // The values 63 and 25 are what the stub's GetCborInfo reports. 25 is
        // MaxResidentCredentials minus the zero credentials stored, because setting a PIN stores
        // none.
        Assert.Equal((6, 63, 25L, true), (info.Capabilities.MinPinLength, info.Capabilities.MaxPinLength,
            info.Capabilities.RemainingCredentials, info.Capabilities.HasPin));
    }

    [Fact]
    public async Task Unlock_by_touch_refuses_a_key_without_a_marker()
    {
        var (devices, key) = Keys.One();
        var service = new FidoPresenceService(NullLogger<FidoPresenceService>.Instance, devices);

        // Under the shipped policy the key, which holds no marker, is refused rather than waited
        // on for a touch.
        var outcome = await service.VerifyTouchAsync(key.Path, 1000);

        Assert.True(outcome.NotCydenixKey);
        Assert.False(outcome.IsSuccess);
    }

    [Fact]
    public async Task Unlock_by_touch_without_enforcement_succeeds_times_out_and_cancels()
    {
        var (devices, key) = Keys.One();
        var service = new FidoPresenceService(NullLogger<FidoPresenceService>.Instance, devices, NotEnforced);

        Assert.True((await service.VerifyTouchAsync(key.Path, 1000)).IsSuccess);
        // From here the stub never counts a touch, so the 200 ms wait runs out.
        key.UserTouches = false;
        Assert.Equal(FidoNativeError.ActionTimeout, (await service.VerifyTouchAsync(key.Path, 200)).Result.Error);
        // A cancel during the wait ends it as a cancelled result; one before the start throws.
        using var cts = new CancellationTokenSource(200);
        Assert.Equal(FidoNativeError.Cancelled, (await service.VerifyTouchAsync(key.Path, 30_000, cts.Token)).Result.Error);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.VerifyTouchAsync(key.Path, 30_000, cts.Token));
    }

    [Fact]
    public async Task Pin_is_set_changed_and_guarded_by_policy_and_retries()
    {
        var (devices, key) = Keys.One();
        var pins = new FidoPinService(NullLogger<FidoPinService>.Instance, devices);

        // Changing fails because no PIN is set yet. "123" is one character short of the stub's
        // default minimum of 4.
        Assert.Equal(FidoNativeError.PinNotSet, (await pins.ChangePinAsync(key.Path, Keys.Pin("1234"), Keys.Pin("5678"))).Error);
        Assert.Equal(FidoNativeError.PinPolicyViolation, (await pins.SetPinAsync(key.Path, Keys.Pin("123"))).Error);
        Assert.True((await pins.SetPinAsync(key.Path, Keys.Pin("1234"))).IsSuccess);

        // A wrong current PIN costs one of the stub's 8 retries, leaving 7. The correct change
        // that follows sets the count back to 8.
        Assert.Equal(FidoNativeError.PinInvalid, (await pins.ChangePinAsync(key.Path, Keys.Pin("0000"), Keys.Pin("5678"))).Error);
        Assert.Equal(7, (await pins.GetRetryCountAsync(key.Path)).Value);
        Assert.True((await pins.ChangePinAsync(key.Path, Keys.Pin("1234"), Keys.Pin("5678"))).IsSuccess);
        Assert.Equal(("5678", 8), (key.Pin, (await pins.GetRetryCountAsync(key.Path)).Value));
    }

    [Fact]
    public async Task Reset_with_the_shipped_policy_is_refused_and_the_key_untouched()
    {
        var (devices, key) = Keys.One();
        Keys.SetPin(devices, key, "1234");
        var reset = new FidoResetService(NullLogger<FidoResetService>.Instance, devices);

        // Under the shipped policy the reset fails with no trusted keys, and the card is not
        // modified, so the PIN set above is still there.
        Assert.Equal(CydenixKeyCheck.ResetUnavailable, await reset.CheckCydenixKeyAsync(key.Path));
        var outcome = await reset.ResetDeviceDoubleTouchAsync(key.Path);

        Assert.Equal((CydenixResetError.NoTrustedKeys, false, false), (outcome.CydenixError, outcome.IsSuccess, outcome.CardModified));
        Assert.Equal("1234", key.Pin);
    }

    [Fact]
    public async Task Reset_without_enforcement_clears_the_key_fails_late_and_ends_cancelled()
    {
        var (devices, key) = Keys.One();
        Keys.SetPin(devices, key, "1234");
        var reset = new FidoResetService(NullLogger<FidoResetService>.Instance, devices, NotEnforced);
        Assert.Equal(CydenixKeyCheck.NotRequired, await reset.CheckCydenixKeyAsync(key.Path));

        var progress = new Recorder();
        // The stub grants both touches at once. The reset clears the PIN, and the progress keys
        // must come in this order.
        Assert.True((await reset.ResetDeviceDoubleTouchAsync(key.Path, progress)).IsSuccess);
        Assert.Null(key.Pin);
        Assert.Equal(["Reset.Progress.TouchFirst", "Reset.Progress.TouchSecond"], progress.Keys);

        // Moving PluggedAtUtc 11 s into the past puts the key outside the stub's 10 s reset
        // window, so the stub answers not allowed.
        key.PluggedAtUtc = DateTime.UtcNow.AddSeconds(-11);
        Assert.Equal(FidoNativeError.NotAllowed, (await reset.ResetDeviceDoubleTouchAsync(key.Path)).Result.Error);

        // Plug sets PluggedAtUtc to now, which opens the window again. With touches off, the
        // token's 200 ms cancel ends the wait, and the reset reports Cancelled.
        key.Plug();
        key.UserTouches = false;
        using var cts = new CancellationTokenSource(200);
        Assert.Equal(FidoNativeError.Cancelled, (await reset.ResetDeviceDoubleTouchAsync(key.Path, null, cts.Token)).Result.Error);
    }

    [Fact]
    public async Task Rescue_lists_allowed_products_and_refuses_without_trusted_keys()
    {
        var devices = new StubFidoDevices();
        var key = devices.Add(new StubFidoKey(Keys.NewPath()));
        devices.Add(new StubFidoKey(Keys.NewPath(), "Other Vendor Key"));
        Keys.SetPin(devices, key, "1234");
        // Only the key with the default product name is offered. With no trusted keys, BeginAsync
        // must fail and leave the PIN in place.
        var rescue = new FidoRescueService(NullLogger<FidoRescueService>.Instance, devices, devices);

        var candidate = Assert.Single(await rescue.GetCandidatesAsync());
        Assert.Equal(key.Path, candidate.Path);
        Assert.Equal(CydenixRescueError.NoTrustedKeys, (await rescue.BeginAsync(candidate)).Error);
        Assert.Equal("1234", key.Pin);
    }

    [Fact]
    public async Task Rescue_checks_the_code_before_any_key_is_opened()
    {
        var devices = new StubFidoDevices();
        var rescue = new FidoRescueService(NullLogger<FidoRescueService>.Instance, devices, devices);

        // Both codes are judged with no key at /dev/none. A malformed code is invalid, and a
        // well-formed request code is refused as the wrong kind of code.
        Assert.Equal(CydenixRescueError.InvalidCode, (await rescue.CompleteAsync("/dev/none", "12345-ABCDE")).Error);
        var request = CydenixRescueCode.Request(0x15, [1, 2, 3]);
        Assert.Equal(CydenixRescueError.CodeIsRequest, (await rescue.CompleteAsync("/dev/none", request)).Error);
    }

    [Fact]
    public async Task Rescue_resets_a_blank_key_to_a_request_code_and_refuses_a_code_no_trusted_key_signed()
    {
        // Only the public half is kept, so no one can sign a valid rescue code for this trusted
        // key.
        byte[] trusted;
        using (var privateHalfThrownAway = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            trusted = CydenixCard.PublicKeyUncompressed(privateHalfThrownAway);
        var (devices, key) = Keys.One();
        Keys.SetPin(devices, key, "1234");
        var rescue = new FidoRescueService(NullLogger<FidoRescueService>.Instance, devices, devices, [trusted]);
        var candidate = Assert.Single(await rescue.GetCandidatesAsync());

        var progress = new Recorder();
        // Begin resets the key, which clears the PIN, and writes one credential A. The request
        // code's payload is 0x15 followed by the digest of A's ID.
        var begun = await rescue.BeginAsync(candidate, progress);
        Assert.Equal((CydenixRescueState.AwaitingCode, null, true), (begun.State, begun.Error, begun.CardModified));
        Assert.Null(key.Pin);
        Assert.Equal(["Rescue.Progress.Reset", "Cydenix.Progress.WriteKey"], progress.Keys);
        var a = Assert.Single(key.Credentials).CredentialId;
        Assert.Equal(RescueCodeParse.Ok, CydenixRescueCode.TryParse(begun.RequestCode!, CydenixCodeKind.Request, out var payload));
        Assert.Equal([0x15, .. CydenixMarker.SignedDigest(a)], payload);

        // A key holding A and no marker is awaiting its code: Begin leaves it as it is.
        var again = await rescue.BeginAsync(candidate);
        Assert.Equal((CydenixRescueState.AwaitingCode, begun.RequestCode, false), (again.State, again.RequestCode, again.CardModified));

        // A code signed by a key outside the trusted list must be refused as WrongCode, and the
        // key must not change: A stays, and the registry still marks the key as not a CYDENIX key.
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var forged = CydenixRescueCode.Format(CydenixCodeKind.Rescue,
            stranger.SignHash(CydenixMarker.SignedDigest(a), DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        var completed = await rescue.CompleteAsync(key.Path, forged);
        Assert.Equal((CydenixRescueError.WrongCode, false, "WrongCode"), (completed.Error, completed.CardModified, completed.Detail));
        Assert.Equal(a, Assert.Single(key.Credentials).CredentialId);
        Assert.Equal(CydenixKeyStatus.NotCydenixKey, CydenixKeyRegistry.Get(key.Path));
    }
}
