/*
 * Pure boolean rules that combine site, paid-request, license, cloud and sign-in flags into
 * per-edition feature gates.
 */
namespace Melronex.Browser;
public static class EditionPolicy
{
    public static bool ManagedInputEnabled(bool site, bool paidRequested) => site || paidRequested;
    public static bool LocalAllowed(bool site, bool licensed) => !site || licensed;
    public static bool PaidFeatures(bool site, bool paidRequested, bool cloudAllowed, bool authenticated) =>
        cloudAllowed && (site || (paidRequested && authenticated));
}
