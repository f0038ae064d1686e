/*
 * Turns PCM audio into fixed-size frames and sends each one as an Opus voice packet over the
 * Mumble connection, using one background worker thread. BeginTalk opens a talk, QueuePcm slices
 * incoming bytes into frames under a shared lock, and EndTalk pads any leftover bytes and adds a
 * stop marker. The worker empties the bounded queue, encodes each frame and builds the packet
 * header by hand. Frames dropped when the queue is full advance the sequence number, so gaps stay
 * in step with time, and a terminator packet resets the sequence for the next talk.
 */
using MumbleSharp.Audio;
using MumbleSharp.Audio.Codecs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RendavioVoiceEngine;

internal sealed class VoiceTransmitPump : IDisposable
{
    /// <summary>
    /// Size of one frame buffer: QueuePcm emits a frame only when exactly this many bytes have
    /// gathered.
    /// </summary>
    private static readonly int FrameBytes = 1920;
    private const int FrameMilliseconds = 20;
    private const int MumbleSequenceUnitMilliseconds = 10;
    /// <summary>
    /// Each 20 ms frame advances the Mumble sequence by 2 units.
    /// </summary>
    private const int SequenceUnitsPerFrame = FrameMilliseconds / MumbleSequenceUnitMilliseconds;
    /// <summary>
    /// Ten 20 ms frames is the 200 ms window named in the drop log; stop markers are not counted
    /// against it.
    /// </summary>
    private const int MaximumQueuedFrames = 10;
    private const byte MumbleOpusType = (byte)SpeechCodecs.Opus;
    private const uint OpusTerminatorFlag = 0x2000;
    private const long RecentTransmitMilliseconds = 2000;
    private const long DropLogThrottleMilliseconds = 5000;
    private const int TransmitWorkerPollMilliseconds = 100;

    private readonly RendavioMumbleProtocol _protocol;
    private readonly Thread _worker;
    /// <summary>
    /// Guards the queue, the partial buffer, _talking, _disposed and _pendingDroppedFrames, which
    /// audio callbacks and the worker share.
    /// </summary>
    private readonly object _gate = new();
    private readonly Queue<TransmitItem> _queue = new();
    private readonly AutoResetEvent _signal = new(false);
    private readonly byte[] _partial = new byte[FrameBytes];
    // Mumble's reserved Opus terminator uses a short Opus payload plus
    // OpusTerminatorFlag. Sending raw zero bytes can arrive as an ordinary
    // strength-0 frame, leaving the server unable to distinguish a trailing
    // sentence from speech that is still ending.
    private readonly byte[] _terminatorSilence = new byte[FrameBytes];
    private int _partialCount;
    private bool _talking;
    private bool _disposed;
    /// <summary>
    /// Read and written only by the worker thread through WorkerLoop and SendFrame, so it has no
    /// lock.
    /// </summary>
    private uint _sequence;
    private long _lastSentTick;
    private long _lastDropLogTick;
    private int _loggedSendForCurrentTalk;
    private long _droppedFrameCount;
    /// <summary>
    /// Frames dropped since the last audio frame the worker took. It is added to the sequence
    /// before the next send so the receiver sees the gap.
    /// </summary>
    private int _pendingDroppedFrames;
    private string _lastError = string.Empty;

    public VoiceTransmitPump(RendavioMumbleProtocol protocol)
    {
        _protocol = protocol;
        _worker = new Thread(WorkerLoop)
        {
            IsBackground = true,
            Priority = ThreadPriority.AboveNormal,
            Name = "RendavioVoiceTransmit"
        };
        _worker.Start();
    }

    /// <summary>
    /// True only if a packet was sent within the last 2000 ms; a tick of 0 means nothing has been
    /// sent yet.
    /// </summary>
    public bool TransmitRecent
    {
        get
        {
            long tick = Volatile.Read(ref _lastSentTick);
            return tick > 0 && Environment.TickCount64 - tick <= RecentTransmitMilliseconds;
        }
    }

    public string LastError => Volatile.Read(ref _lastError) ?? string.Empty;
    public long DroppedFrameCount => Interlocked.Read(ref _droppedFrameCount);

    public int QueuedFrameCount
    {
        get
        {
            lock (_gate)
                return CountAudioFrames_NoLock();
        }
    }

    public void BeginTalk()
    {
        lock (_gate)
        {
            // A second BeginTalk during a talk is ignored, so partial bytes already buffered are
            // kept.
            if (_disposed || _talking)
                return;
            _talking = true;
            _partialCount = 0;
            _pendingDroppedFrames = 0;
            Volatile.Write(ref _loggedSendForCurrentTalk, 0);
            Volatile.Write(ref _lastError, string.Empty);
        }
    }

    public void QueuePcm(byte[] pcm)
    {
        if (pcm.Length == 0)
            return;

        // Audio callbacks must stay non-blocking. Copy and frame immediately,
        // then hand the fixed 20 ms frames to one persistent high-priority
        // worker.
        lock (_gate)
        {
            if (_disposed || !_talking)
                return;

            int offset = 0;
            // For example, with 1000 bytes buffered and 2000 arriving, the first pass takes 920
            // bytes and completes a frame. The second pass starts a new partial frame with the
            // remaining 1080 bytes.
            while (offset < pcm.Length)
            {
                int take = Math.Min(FrameBytes - _partialCount, pcm.Length - offset);
                Buffer.BlockCopy(pcm, offset, _partial, _partialCount, take);
                _partialCount += take;
                offset += take;
                if (_partialCount == FrameBytes)
                {
                    // The frame is copied out because _partial is reused for the next frame.
                    byte[] frame = new byte[FrameBytes];
                    Buffer.BlockCopy(_partial, 0, frame, 0, FrameBytes);
                    EnqueueFrame_NoLock(frame);
                    _partialCount = 0;
                }
            }
        }
        // The signal is set outside the lock so the worker can wake and take the lock at once.
        _signal.Set();
    }

    public void EndTalk()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            if (!_talking)
                return;
            _talking = false;

            if (_partialCount > 0)
            {
                // Zero-pads the short tail so the encoder always gets a full frame.
                Array.Clear(_partial, _partialCount, FrameBytes - _partialCount);
                byte[] frame = new byte[FrameBytes];
                Buffer.BlockCopy(_partial, 0, frame, 0, FrameBytes);
                EnqueueFrame_NoLock(frame);
                _partialCount = 0;
            }

            // The terminator is control, not audio. It must never cause a real
            // tail frame to be discarded before the encoder thread sends it.
            while (CountAudioFrames_NoLock() > MaximumQueuedFrames)
            {
                DropOldestAudioFrame_NoLock();
                Interlocked.Increment(ref _droppedFrameCount);
                _pendingDroppedFrames++;
            }
            // The stop marker always comes after the tail frame, so the terminator follows the
            // last audio.
            _queue.Enqueue(TransmitItem.Stop);
        }
        _signal.Set();
    }

    private void EnqueueFrame_NoLock(byte[] frame)
    {
        // Once the queue holds 10 audio frames, the oldest is discarded before the new one goes
        // in, so latency stays bounded. The log message is limited to one every 5 seconds.
        if (CountAudioFrames_NoLock() >= MaximumQueuedFrames)
        {
            DropOldestAudioFrame_NoLock();
            Interlocked.Increment(ref _droppedFrameCount);
            _pendingDroppedFrames++;
            long now = Environment.TickCount64;
            long lastLog = Volatile.Read(ref _lastDropLogTick);
            if (lastLog == 0 || now - lastLog >= DropLogThrottleMilliseconds)
            {
                Volatile.Write(ref _lastDropLogTick, now);
                EngineLog.Write("Voice transmit transport fell behind beyond the 200 ms safety window; oldest queued 20 ms frame dropped.");
            }
        }
        _queue.Enqueue(new TransmitItem(frame, false));
    }

    private int CountAudioFrames_NoLock() =>
        _queue.Count(item => !item.IsStop);

    /// <summary>
    /// Rebuilds the queue without its first audio item and keeps the order of everything else,
    /// including stop markers. An empty queue is left unchanged.
    /// </summary>
    private void DropOldestAudioFrame_NoLock()
    {
        if (_queue.Count == 0)
            return;
        TransmitItem[] items = _queue.ToArray();
        _queue.Clear();
        bool dropped = false;
        foreach (TransmitItem item in items)
        {
            if (!dropped && !item.IsStop)
            {
                dropped = true;
                continue;
            }
            _queue.Enqueue(item);
        }
    }

    private void WorkerLoop()
    {
        while (true)
        {
            // Waits up to 100 ms for a signal, then empties the queue fully before waiting again.
            _signal.WaitOne(TransmitWorkerPollMilliseconds);
            while (true)
            {
                TransmitItem item;
                int pendingDrops = 0;
                lock (_gate)
                {
                    if (_queue.Count == 0)
                    {
                        // The worker exits only after the queue is empty and Dispose has run.
                        if (_disposed)
                            return;
                        break;
                    }
                    item = _queue.Dequeue();
                    // Pending drops are taken only together with an audio frame, so the gap is
                    // applied just before the frame that follows it.
                    if (!item.IsStop && _pendingDroppedFrames > 0)
                    {
                        pendingDrops = _pendingDroppedFrames;
                        _pendingDroppedFrames = 0;
                    }
                }

                if (item.IsStop)
                {
                    try
                    {
                        SendFrame(_terminatorSilence, terminator: true);
                    }
                    catch (Exception ex)
                    {
                        Volatile.Write(ref _lastError, ex.Message);
                        EngineLog.Write($"Voice terminator send failed: {ex.GetType().Name} 0x{ex.HResult:X8} {ex.Message}");
                    }
                    finally
                    {
                        // Done in finally so the next talk starts at sequence 0 and carries no old
                        // drop count, even if the terminator send throws.
                        _sequence = 0;
                        lock (_gate)
                            _pendingDroppedFrames = 0;
                    }
                    continue;
                }

                // Skips items that have no PCM or empty PCM.
                if (item.Pcm is not { Length: > 0 })
                    continue;

                try
                {
                    // Mumble sequence numbers on this DLL-supported build are
                    // 10 ms units, not the separate UDP heartbeat sequence.
                    if (pendingDrops > 0)
                        _sequence += (uint)(pendingDrops * SequenceUnitsPerFrame);
                    SendFrame(item.Pcm, terminator: false);
                }
                catch (Exception ex)
                {
                    Volatile.Write(ref _lastError, ex.Message);
                    EngineLog.Write($"Voice transmit pump failed: {ex.GetType().Name} 0x{ex.HResult:X8} {ex.Message}");
                }
            }
        }
    }

    private void SendFrame(byte[] pcm, bool terminator)
    {
        MumbleSharp.Model.User? local = _protocol.LocalUser;
        // Without a local user, a ready codec and a joined channel, the frame is dropped quietly
        // and the sequence does not advance.
        if (local == null || !_protocol.CodecReady || !_protocol.TargetChannelJoined)
            return;

        IVoiceCodec? codec = _protocol.GetCodec(local.Id, SpeechCodecs.Opus);
        if (codec == null)
            throw new InvalidOperationException("Local Opus encoder is unavailable.");

        byte[]? encoded = codec.Encode(new ArraySegment<byte>(pcm));
        if (encoded is null || encoded.Length == 0)
            return;
        // The length field keeps 0x2000 for the terminator flag, so an encoded size must fit below
        // it.
        if (encoded.Length > 0x1FFF)
            throw new InvalidOperationException($"Opus frame is too large for a Mumble voice packet ({encoded.Length} bytes).");

        byte[] seq = WriteMumbleVarInt(_sequence);
        byte[] length = WriteMumbleVarInt((uint)(encoded.Length | (terminator ? OpusTerminatorFlag : 0)));
        byte[] payload = new byte[1 + seq.Length + length.Length + encoded.Length];
        // The codec type sits in the top three bits of the header byte.
        payload[0] = (byte)(MumbleOpusType << 5);
        Buffer.BlockCopy(seq, 0, payload, 1, seq.Length);
        Buffer.BlockCopy(length, 0, payload, 1 + seq.Length, length.Length);
        Buffer.BlockCopy(encoded, 0, payload, 1 + seq.Length + length.Length, encoded.Length);
        _protocol.Connection.SendVoice(new ArraySegment<byte>(payload));

        // The sequence advances only after SendVoice returns without throwing.
        _sequence += SequenceUnitsPerFrame;
        Volatile.Write(ref _lastSentTick, Environment.TickCount64);
        Volatile.Write(ref _lastError, string.Empty);
        // Interlocked.Exchange makes sure only one success log is written per talk; BeginTalk
        // resets the flag.
        if (!terminator && Interlocked.Exchange(ref _loggedSendForCurrentTalk, 1) == 0)
            EngineLog.Write("Voice 20 ms PCM frame encoded with Opus and sent to the Mumble voice tunnel.");
    }

    /// <summary>
    /// The number of leading 1 bits in the first byte gives the length. For example, 200 is at
    /// least 0x80 and below 0x4000, so it becomes the two bytes 0x80 and 0xC8.
    /// </summary>
    private static byte[] WriteMumbleVarInt(uint value)
    {
        // Mirrors MumbleSharp.Packets.Reader.ReadVarInt32. Speex/Opus sequence
        // and frame-length values are small, but keep the full Mumble VarInt.
        if (value < 0x80)
        {
            return new[] { (byte)value };
        }
        if (value < 0x4000)
        {
            return new[] { (byte)((value >> 8) | 0x80), (byte)value };
        }
        if (value < 0x200000)
        {
            return new[] { (byte)((value >> 16) | 0xC0), (byte)(value >> 8), (byte)value };
        }
        if (value < 0x10000000)
        {
            return new[] { (byte)((value >> 24) | 0xE0), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }
        // Values of 0x10000000 and above get a 0xF0 marker byte followed by four bytes, most
        // significant first.
        return new[] { (byte)0xF0, (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _talking = false;
            _partialCount = 0;
            _pendingDroppedFrames = 0;
            // Queued frames are discarded, not sent, and no terminator is queued.
            _queue.Clear();
            _disposed = true;
        }
        _signal.Set();
        // The worker sees an empty queue with _disposed set and returns. The join waits at most
        // one second.
        try { _worker.Join(1000); } catch { }
        _signal.Dispose();
    }

    private readonly record struct TransmitItem(byte[]? Pcm, bool IsStop)
    {
        /// <summary>
        /// The stop marker carries no PCM; the worker sends the terminator packet in its place.
        /// </summary>
        public static readonly TransmitItem Stop = new(null, true);
    }
}
