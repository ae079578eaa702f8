/*
 * Pairs an automatic jump-list destination with a timestamp, keeping both fixed once the object is
 * created.
 */
namespace Plugins.CustomTitle;

using JumpList.Automatic;
using System;

public class AutomaticDestinationWithTimestamp
{
    public AutomaticDestinationWithTimestamp(
        AutomaticDestination automaticDestination,
        DateTime timestamp)
    {
        AutomaticDestination = automaticDestination;
        Timestamp = timestamp;
    }

    public AutomaticDestination AutomaticDestination { get; }

    public DateTime Timestamp { get; }
}
