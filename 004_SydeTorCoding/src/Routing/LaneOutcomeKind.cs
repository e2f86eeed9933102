/*
 * Kinds of outcome a coding lane can end with.
 */
namespace SydeTor.Coding.Routing;

public enum LaneOutcomeKind
{
    Delivered = 0,
    Refused = 1,
    PartialRefusal = 2,
    RouteUnavailable = 3,
    Exhausted = 4,
    Stuck = 5,
    Failed = 6
}
