/*
 * Holds one process-wide flag; volatile makes each write visible across threads without locking.
 */
namespace SelsaRa.App.Utils;

public static class ExtendedLogging
{
    public static volatile bool Enabled;
}
