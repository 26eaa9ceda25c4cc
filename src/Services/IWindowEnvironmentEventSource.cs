/*
 * Raises Changed with a WindowEnvironmentChangeKind and is IDisposable, so its owner must dispose
 * it.
 */
using System;

namespace PhotoAny.Services;

internal interface IWindowEnvironmentEventSource : IDisposable
{
    event Action<WindowEnvironmentChangeKind> Changed;
}
