/*
 * Option sets for run mode, auto-accept level and consent answer.
 */
namespace CaltaTia.Host;

internal enum RunMode
{
    Session,
    Watch,
}

internal enum AutoAcceptPolicy
{
    Off,
    View,
    Control,
}

internal enum ConsentChoice
{
    Full,
    ViewOnly,
    Reject,
}
