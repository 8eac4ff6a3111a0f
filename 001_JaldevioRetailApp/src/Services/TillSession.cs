/*
 * Keeps the cashier signed in at this till; Role is parsed from that record on each read, never
 * stored.
 */
using Jaldevio.Retail.Core.Staff;

namespace Jaldevio.Retail.App.Services;

/// <summary>Who is signed in at this till.</summary>
public sealed class TillSession
{
    public CashierRecord? Person { get; private set; }
    public TillRole Role => TillRoles.Parse(Person?.Role);
    public void SignIn(CashierRecord person) => Person = person;
    public void SignOut() => Person = null;
}
