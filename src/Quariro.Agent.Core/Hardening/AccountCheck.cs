namespace Quariro.Agent.Core.Hardening;

/// <summary>
/// Ordered from full protection to none: Weak accounts are still held, Refused ones cannot be.
/// </summary>
public enum AccountVerdict
{
    /// <summary>Standard user.</summary>
    Ok,
    /// <summary>Allowed by the owner, but Windows lets an administrator undo every policy this sets.</summary>
    Weak,
    /// <summary>An account that cannot be held at all.</summary>
    Refused,
}

/// <summary>
/// Decides whether the customer account can be protected, given whether it is an administrator. The
/// <see cref="PolicyApplier"/> refuses administrators anyway; this is the check that can be done earlier, while there is
/// still a person at a screen to tell.
/// </summary>
public static class AccountCheck
{
    /// <summary>
    /// A non-administrator is Ok whatever allowAdmin says; an administrator is Weak only when
    /// allowAdmin is true, otherwise Refused.
    /// </summary>
    public static AccountVerdict Evaluate(bool isAdministrator, bool allowAdmin)
        => !isAdministrator ? AccountVerdict.Ok : allowAdmin ? AccountVerdict.Weak : AccountVerdict.Refused;
}
