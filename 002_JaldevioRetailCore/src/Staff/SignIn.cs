/*
 * Verifies till PINs and counts wrong attempts per person in memory. SignInAsync and ApproveAsync
 * both end in CheckAsync, which first refuses a locked person. It then either sets a first PIN or
 * verifies the stored hash, counting failures and clearing the count on success. ApproveAsync adds
 * a role check before the PIN is looked at. The counts live only in this instance's dictionary,
 * shared by every call on it.
 */
using System.Collections.Concurrent;
using Jaldevio.Retail.Core.Security;

namespace Jaldevio.Retail.Core.Staff;

public sealed record CashierRecord(Guid UserId, string DisplayName, string Role, string? PinHash)
{
    public bool HasPin => !string.IsNullOrEmpty(PinHash);
}

public enum TillRole { Cashier, Supervisor, Manager }

public static class TillRoles
{
    /// <summary>
    /// A null, blank or unknown role falls back to Cashier, which can neither approve overrides nor
    /// manage PINs.
    /// </summary>
    public static TillRole Parse(string? role) => role?.Trim().ToLowerInvariant() switch
    {
        "supervisor" => TillRole.Supervisor,
        "manager" => TillRole.Manager,
        _ => TillRole.Cashier,
    };

    public static string Label(TillRole role) => role.ToString();

    public static bool CanApproveOverrides(TillRole role) => role is TillRole.Supervisor or TillRole.Manager;

    public static bool CanManageStaffPins(TillRole role) => role == TillRole.Manager;
}

public enum SignInStatus { Accepted, WrongPin, TemporarilyLocked, NotAllowed, PinTooShort, Unknown }

public sealed record SignInResult(SignInStatus Status, int TriesLeft = 0, TimeSpan? LockedFor = null, CashierRecord? Person = null);

/// <summary>
/// Checks PINs. Five wrong in a row lock that person out for five minutes. A person with no PIN yet
/// sets it by signing in with it.
/// </summary>
public sealed class SignInService(ICashierStore people, TimeProvider clock)
{
    public const int MaxTries = 5;
    public static readonly TimeSpan LockTime = TimeSpan.FromMinutes(5);

    private readonly ConcurrentDictionary<Guid, (int Wrong, DateTimeOffset Until)> _tries = new();

    public async Task<SignInResult> SignInAsync(Guid userId, string pin) => await CheckAsync(await people.GetAsync(userId), pin);

    private async Task<SignInResult> CheckAsync(CashierRecord? person, string pin)
    {
        if (person is null)
            return new SignInResult(SignInStatus.Unknown);
        var userId = person.UserId;

        var now = clock.GetUtcNow();
        var tries = _tries.GetValueOrDefault(userId);
        // An entry left by an expired lock has an Until in the past, so it no longer blocks.
        if (tries.Until > now)
            return new SignInResult(SignInStatus.TemporarilyLocked, LockedFor: tries.Until - now);

        if (!person.HasPin)
        {
            // A first PIN must be 4 to 8 ASCII digits; PinTooShort also covers input that is too
            // long or not all digits.
            if (pin.Length is < 4 or > 8 || !pin.All(char.IsAsciiDigit))
                return new SignInResult(SignInStatus.PinTooShort);
            person = person with { PinHash = PinHasher.Hash(pin) };
            await people.SetPinHashAsync(userId, person.PinHash);
            return new SignInResult(SignInStatus.Accepted, Person: person);
        }

        if (!PinHasher.Verify(pin, person.PinHash!))
        {
            var wrong = tries.Wrong + 1;
            if (wrong >= MaxTries)
            {
                // The fifth wrong PIN sets the lock and resets the count to 0, so after five
                // minutes the person gets five fresh tries.
                _tries[userId] = (0, now + LockTime);
                return new SignInResult(SignInStatus.TemporarilyLocked, LockedFor: LockTime);
            }
            _tries[userId] = (wrong, default);
            return new SignInResult(SignInStatus.WrongPin, MaxTries - wrong);
        }

        // A right PIN clears the count, so the wrong tries must come in a row to lock.
        _tries.TryRemove(userId, out _);
        if (PinHasher.NeedsRehash(person.PinHash!))
        {
            person = person with { PinHash = PinHasher.Hash(pin) };
            await people.SetPinHashAsync(userId, person.PinHash);
        }
        return new SignInResult(SignInStatus.Accepted, Person: person);
    }

    /// <summary>An override approval: the approver's role must allow it.</summary>
    public async Task<SignInResult> ApproveAsync(Guid userId, string pin)
    {
        var person = await people.GetAsync(userId);
        // The role is checked before the PIN, so a refused approver uses up no tries. An unknown
        // id falls through to CheckAsync and gets Unknown.
        if (person is not null && !TillRoles.CanApproveOverrides(TillRoles.Parse(person.Role)))
            return new SignInResult(SignInStatus.NotAllowed);
        return await CheckAsync(person, pin);
    }
}
