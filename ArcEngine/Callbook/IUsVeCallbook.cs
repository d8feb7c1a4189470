using System.Collections.Concurrent;
using ArcInterfaces;

namespace ArcEngine.Callbook;

/// <summary>
/// Abstract
/// </summary>
public interface IUsVeCallbook
{
    /// <summary>
    /// Performs a lookup, fetch from the bundle if necessary
    /// </summary>
    /// <param name="call"></param>
    /// <returns></returns>
    CallbookData? Search(string call);

    /// <summary>
    /// Gets the state as a string
    /// </summary>
    /// <param name="call"></param>
    /// <returns></returns>
    string? StateSearch(string call);


    /// <summary>
    /// For admin UI Show Ham
    /// </summary>
    /// <param name="call"></param>
    /// <returns></returns>
    string? ShowHam(string call);

    /// <summary>
    /// Exposed as nullable text rather than a DateTime.
    /// </summary>
    string? CallbookDts { get; }

    /// <summary>
    /// A 64-bit value exposed read-only to callers.
    /// </summary>
    long Revision { get; }
}
