/*
 * Declares one read-only string property, BusyReason, for implementing types to expose.
 */
namespace Welmetia;

public interface IBusyWindow
{
    string BusyReason { get; }
}
