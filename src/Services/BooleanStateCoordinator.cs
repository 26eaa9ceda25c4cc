/*
 * Holds one bool behind a lock, so reads, conditional sets and toggles from several threads each
 * happen atomically.
 */
namespace PhotoAny.Services;

internal sealed class BooleanStateCoordinator
{
    private readonly object _sync = new();
    private bool _value;

    public BooleanStateCoordinator(bool initialValue)
    {
        _value = initialValue;
    }

    public bool Value
    {
        get
        {
            lock (_sync)
            {
                return _value;
            }
        }
    }

    /// <summary>
    /// Returns true only when the stored value actually changes.
    /// </summary>
    public bool Set(bool value)
    {
        lock (_sync)
        {
            if (_value == value)
            {
                return false;
            }

            _value = value;
            return true;
        }
    }

    /// <summary>
    /// Always succeeds. It outputs the new value, read under the same lock.
    /// </summary>
    public bool Toggle(out bool value)
    {
        lock (_sync)
        {
            _value = !_value;
            value = _value;
            return true;
        }
    }
}
