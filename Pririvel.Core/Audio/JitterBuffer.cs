namespace Pririvel.Core.Audio;

/// <summary>
/// Jitter buffer: копит фреймы до initialBufferMs, отдаёт их по порядку seq,
/// отбрасывает опоздавшие и повторные, а сверх targetBufferMs — самые старые.
/// Push вызывается из потока приёма, Pop — из потока воспроизведения.
/// </summary>
public class JitterBuffer
{
    private readonly object _lock = new();
    private readonly SortedDictionary<uint, byte[]> _frames = new();
    private readonly int _initialFrames;
    private readonly int _targetFrames;
    private bool _started;
    private uint? _nextSeq;

    public JitterBuffer(int initialBufferMs, int targetBufferMs, int frameSizeMs)
    {
        _initialFrames = Math.Max(1, initialBufferMs / frameSizeMs);
        _targetFrames = Math.Max(_initialFrames, targetBufferMs / frameSizeMs);
    }

    public int Count
    {
        get { lock (_lock) return _frames.Count; }
    }

    public void Push(uint seq, byte[] payload)
    {
        lock (_lock)
        {
            // Опоздавший (уже отдан или пропущен) или повторный фрейм
            if (seq < _nextSeq || !_frames.TryAdd(seq, payload)) return;

            while (_frames.Count > _targetFrames)
            {
                var oldest = _frames.Keys.First();
                _frames.Remove(oldest);
                _nextSeq = oldest + 1;
            }
            if (_frames.Count >= _initialFrames) _started = true;
        }
    }

    /// <summary>Следующий фрейм по порядку seq, или null.</summary>
    public byte[]? Pop()
    {
        lock (_lock)
        {
            if (!_started || _frames.Count == 0) return null;
            var (seq, payload) = _frames.First();
            _frames.Remove(seq);
            _nextSeq = seq + 1;
            return payload;
        }
    }

    public void Reset()
    {
        lock (_lock)
        {
            _frames.Clear();
            _started = false;
            _nextSeq = null;
        }
    }
}
