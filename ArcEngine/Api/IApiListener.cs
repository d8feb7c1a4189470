/*
 * A disposable listener contract: call Start, then check Running to see whether it is active.
 */
using System;

namespace ArcEngine.Api;

internal interface IApiListener : IDisposable
{
    bool Running { get; }

    void Start();
}
