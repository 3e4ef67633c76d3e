/*
 * Wraps Media Foundation H.264 transforms for a compress and decompress round trip, plus DPAPI
 * storage for short strings. MfH264Encoder picks a hardware encoder MFT found through MFTEnumEx,
 * else the software one. It sets the output type and then the input type, converts BGRA bitmaps to
 * NV12 samples, and returns encoded access units as byte arrays with a keyframe flag; for
 * asynchronous MFTs it counts NeedInput events as an input budget and buffers HaveOutput results
 * in a small queue. MfH264Decoder feeds Annex-B byte arrays to the software decoder MFT and
 * converts each NV12 output into a caller-supplied bitmap, using the stride and slice height the
 * MFT reports. Both classes hold COM pointers that only Dispose releases, after sending
 * end-of-stream and end-streaming messages. SecretBox encrypts text for the current Windows user
 * with fixed entropy and stores it as Base64.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;

namespace Belnevo.Common.Win;

/// <summary>
/// Hardware-first H.264 encoder via Media Foundation (GPU encode = fast + light),
/// falling back to the software H.264 MFT when hardware isn't available.
/// Outputs Annex-B so keyframe probing on the viewer still works.
/// Fully standalone (links only Media Foundation).
/// </summary>
public sealed class MfH264Encoder : IDisposable
{
    /// <summary>
    /// COM pointers to the transform, its event generator and its ICodecAPI; the encoder owns one
    /// reference to each, and _evGen is 0 for synchronous MFTs while _codec is 0 when the MFT
    /// exposes no ICodecAPI.
    /// </summary>
    private nint _mft, _evGen, _codec;
    private bool _isAsync;
    /// <summary>
    /// True when the MFT allocates output samples itself, so ReadOutput passes no sample of its
    /// own; a stream change refreshes it.
    /// </summary>
    private bool _mftOwnsOutBuf;
    /// <summary>
    /// Size of each caller-allocated output buffer, never below width*height*2 bytes.
    /// </summary>
    private uint _outBufSize;
    /// <summary>
    /// Counts METransformNeedInput events not yet used by a ProcessInput call; only the async path
    /// reads or changes it.
    /// </summary>
    private int _needInputBudget;   // outstanding NeedMoreInput budget (granted via events)
    /// <summary>
    /// Encoded units read during event pumping or a not-accepting retry but not yet returned;
    /// EnqueueOut keeps it at four entries or fewer.
    /// </summary>
    private readonly Queue<(byte[] nal, bool key)> _pendingOut = new();
    /// <summary>
    /// Presentation time for the next input sample, advanced by _frameDuration per fed frame.
    /// </summary>
    private long _pts;
    private readonly long _frameDuration;   // one frame at the configured fps, in 100ns units
    /// <summary>
    /// Last bitrate sent to the codec, which UpdateBitrate compares against to skip small changes.
    /// </summary>
    private int _bitrateBps;
    private bool _disposed;
    public int Width { get; }
    public int Height { get; }
    public bool IsHardware { get; }
    /// <summary>
    /// Nothing in the class clears this once it is set, so Encode keeps returning null from then
    /// on.
    /// </summary>
    public bool IsFaulted { get; private set; }   // GPU device lost / codec reset needed
    public string CodecName => IsHardware ? "H.264 HW" : "H.264 SW";

    /// <summary>
    /// Takes over the references to mft, evGen and codec; the callers stop releasing them once this
    /// returns.
    /// </summary>
    private MfH264Encoder(int w, int h, int fps, int bitrateBps, nint mft, nint evGen, nint codec, bool isHardware, bool isAsync, bool ownsOutBuf, uint outBufSize)
    {
        Width = w; Height = h; _bitrateBps = bitrateBps;
        _mft = mft; _evGen = evGen; _codec = codec; IsHardware = isHardware;
        _isAsync = isAsync; _mftOwnsOutBuf = ownsOutBuf; _outBufSize = outBufSize; _pts = 0;
        // Integer division, so 30 fps gives 333,333, and an fps of zero throws
        // DivideByZeroException.
        _frameDuration = 10_000_000L / fps;
    }

    /// <summary>
    /// Hardware H.264 MFTs first, in the order MFTEnumEx sorts them, then the software MFT.
    /// Null when Media Foundation does not start or no MFT configures.
    /// </summary>
    public static unsafe MfH264Encoder? TryCreate(int width, int height, int fps, int bitrateBps)
    {
        // When the Media Foundation runtime does not start, no encoder is attempted.
        if (!MfRuntime.EnsureStarted()) return null;
        var iid = MfRuntime.IID_IMFTransform;
        var inType = new MfRuntime.MFT_REGISTER_TYPE_INFO { guidMajorType = MfRuntime.MFMediaType_Video, guidSubtype = MfRuntime.MFVideoFormat_NV12 };
        var outType = new MfRuntime.MFT_REGISTER_TYPE_INFO { guidMajorType = MfRuntime.MFMediaType_Video, guidSubtype = MfRuntime.MFVideoFormat_H264 };
        nint* acts = null;
        uint count = 0;
        MfH264Encoder? enc = null;
        // MFTEnumEx fills acts with a CoTaskMem array of count activation objects for hardware
        // encoders that take NV12 and produce H.264.
        if (MfRuntime.MFTEnumEx(MfRuntime.MFT_CATEGORY_VIDEO_ENCODER, MfRuntime.MFT_ENUM_FLAG_HARDWARE | MfRuntime.MFT_ENUM_FLAG_SORTANDFILTER,
                &inType, &outType, &acts, &count) >= 0 && acts != null)
        {
            try
            {
                // Every activation object is released, the one whose MFT was taken too: the
                // encoder holds its own reference to the MFT.
                for (uint i = 0; i < count; i++)
                {
                    nint mft = 0;
                    // After the first success, later activations are skipped and only released.
                    if (enc is null && MfRuntime.ActivateObject(acts[i], &iid, &mft) >= 0 && mft != 0)
                        enc = TryConfigure(mft, width, height, fps, bitrateBps, isHardware: true);
                    // TryConfigure leaves the MFT reference with the caller when it fails, so a
                    // rejected MFT is released here; on success the encoder keeps it.
                    if (enc is null) MfRuntime.ReleaseCom(ref mft);
                    MfRuntime.ReleaseCom(ref acts[i]);
                }
            }
            finally { Marshal.FreeCoTaskMem((nint)acts); }
        }
        if (enc is not null) return enc;

        // Software fallback: the H.264 encoder MFT is created directly from its CLSID.
        var clsid = MfRuntime.CLSID_CMSH264EncoderMFT;
        nint sw = 0;
        if (MfRuntime.CoCreateInstance(&clsid, 0, MfRuntime.CLSCTX_INPROC_SERVER, &iid, &sw) < 0 || sw == 0) return null;
        enc = TryConfigure(sw, width, height, fps, bitrateBps, isHardware: false);
        // This follows the same ownership rule as the hardware loop.
        if (enc is null) MfRuntime.ReleaseCom(ref sw);
        return enc;
    }

    /// <summary>
    /// Configures one MFT and wraps it in an encoder, or returns null as soon as a required step
    /// fails. On null the caller still owns mft. The attribute store and both media types are
    /// always released, and evGen and codec survive only when they are handed to the constructor.
    /// </summary>
    private static unsafe MfH264Encoder? TryConfigure(nint mft, int w, int h, int fps, int bitrateBps, bool isHardware)
    {
        nint attrs = 0, oty = 0, ity = 0, evGen = 0, codec = 0;
        bool async = false;
        try
        {
            // Opt into the async event model (hardware MFTs usually require it).
            if (MfRuntime.MftGetAttrs(mft, &attrs) >= 0 && attrs != 0)
            {
                var al = MfRuntime.MF_TRANSFORM_ASYNC;
                uint isAsync = 0;
                // An async MFT refuses use until MF_TRANSFORM_ASYNC_UNLOCK is set, so a failed
                // unlock rejects this MFT.
                if (MfRuntime.AttrGetU32(attrs, &al, &isAsync) >= 0 && isAsync != 0)
                {
                    async = true;
                    var unlock = MfRuntime.MF_TRANSFORM_ASYNC_UNLOCK;
                    if (MfRuntime.AttrSetU32(attrs, &unlock, 1) < 0) return null;
                }
                var ll = MfRuntime.MF_LOW_LATENCY;
                MfRuntime.AttrSetU32(attrs, &ll, 1);  // best-effort
            }

            // Async MFTs report NeedInput and HaveOutput through IMFMediaEventGenerator, which
            // PumpAsyncEvents polls.
            if (async)
            {
                var ieg = MfRuntime.IID_IMFMediaEventGenerator;
                if (MfRuntime.QueryInterface(mft, &ieg, &evGen) < 0 || evGen == 0) return null;
            }

            // Low-latency / rate-control / GOP via ICodecAPI (silently skipped on SW MFT).
            var icApi = MfRuntime.IID_ICodecAPI;
            if (MfRuntime.QueryInterface(mft, &icApi, &codec) >= 0 && codec != 0)
            {
                var ck = MfRuntime.CODECAPI_AVLowLatencyMode;
                var rcm = MfRuntime.CODECAPI_AVEncCommonRateControlMode;
                var mbr = MfRuntime.CODECAPI_AVEncCommonMeanBitRate;
                var gop = MfRuntime.CODECAPI_AVEncMPVGOPSize;
                // Results of these ICodecAPI calls are ignored, so an encoder that rejects a
                // property is still configured.
                MfRuntime.CodecSetBool(codec, &ck, true);
                MfRuntime.CodecSetU32(codec, &rcm, MfRuntime.eAVEncCommonRateControlMode_CBR);
                MfRuntime.CodecSetU32(codec, &mbr, (uint)bitrateBps);
                // At 30 fps this asks for a GOP of 60 frames.
                MfRuntime.CodecSetU32(codec, &gop, (uint)(fps * 2));          // keyframe every 2s
            }

            // The output type is set before the input type, which is the order Media Foundation
            // encoders require.
            if (MfRuntime.MFCreateMediaType(&oty) < 0 || oty == 0) return null;
            SetVideoType(oty, MfRuntime.MFVideoFormat_H264, w, h, fps, bitrateBps, MfRuntime.eAVEncH264VProfile_Main);
            if (MfRuntime.MftSetOutType(mft, 0, oty, 0) < 0)
            {
                // Retry as Constrained Baseline if Main was rejected.
                SetVideoType(oty, MfRuntime.MFVideoFormat_H264, w, h, fps, bitrateBps, MfRuntime.eAVEncH264VProfile_Base);
                // If Baseline is rejected as well, the MFT is abandoned.
                if (MfRuntime.MftSetOutType(mft, 0, oty, 0) < 0) return null;
            }

            // Input is NV12 at the same size and rate; profile 0 makes SetVideoType write the
            // default stride instead of the bitrate and profile.
            if (MfRuntime.MFCreateMediaType(&ity) < 0 || ity == 0) return null;
            SetVideoType(ity, MfRuntime.MFVideoFormat_NV12, w, h, fps, 0, 0);
            if (MfRuntime.MftSetInType(mft, 0, ity, 0) < 0) return null;

            MfRuntime.MFT_OUTPUT_STREAM_INFO outInfo;
            if (MfRuntime.MftGetOutInfo(mft, 0, &outInfo) < 0) return null;
            // Either flag means the MFT can allocate output samples, so ReadOutput then passes
            // none of its own.
            bool ownsOut = (outInfo.dwFlags & (MfRuntime.MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | MfRuntime.MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES)) != 0;
            // Caller-allocated buffers get at least two bytes per pixel, so 1920x1080 gives the
            // larger of cbSize and 4,147,200.
            uint outBufSize = Math.Max(outInfo.cbSize, (uint)(w * h * 2));

            // BEGIN_STREAMING must succeed, while a failed START_OF_STREAM is ignored.
            if (MfRuntime.MftMessage(mft, MfRuntime.MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, 0) < 0) return null;
            MfRuntime.MftMessage(mft, MfRuntime.MFT_MESSAGE_NOTIFY_START_OF_STREAM, 0);

            var enc = new MfH264Encoder(w, h, fps, bitrateBps, mft, evGen, codec, isHardware, async, ownsOut, outBufSize);
            evGen = 0; codec = 0; // ownership transferred
            return enc;
        }
        finally
        {
            MfRuntime.ReleaseCom(ref codec);
            MfRuntime.ReleaseCom(ref evGen);
            MfRuntime.ReleaseCom(ref ity);
            MfRuntime.ReleaseCom(ref oty);
            MfRuntime.ReleaseCom(ref attrs);
        }
    }

    /// <summary>
    /// Writes the shared video attributes to media type mt. A nonzero h264Profile selects the
    /// encoded output form, which adds the average bitrate and profile; zero selects the NV12 input
    /// form, which adds the default stride.
    /// </summary>
    private static unsafe void SetVideoType(nint mt, Guid subtype, int w, int h, int fps, int bitrateBps, uint h264Profile)
    {
        var k1 = MfRuntime.MF_MT_MAJOR_TYPE; var mv = MfRuntime.MFMediaType_Video; MfRuntime.AttrSetGuid(mt, &k1, &mv);
        var k2 = MfRuntime.MF_MT_SUBTYPE; MfRuntime.AttrSetGuid(mt, &k2, &subtype);
        var k3 = MfRuntime.MF_MT_FRAME_SIZE; MfRuntime.AttrSetU64(mt, &k3, MfRuntime.PackSize((uint)w, (uint)h));
        // The frame rate is stored as the ratio fps/1.
        var k4 = MfRuntime.MF_MT_FRAME_RATE; MfRuntime.AttrSetU64(mt, &k4, MfRuntime.PackSize((uint)fps, 1));
        var k5 = MfRuntime.MF_MT_PIXEL_ASPECT_RATIO; MfRuntime.AttrSetU64(mt, &k5, MfRuntime.PackSize(1, 1));
        var k6 = MfRuntime.MF_MT_INTERLACE_MODE; MfRuntime.AttrSetU32(mt, &k6, MfRuntime.MFVideoInterlace_Progressive);
        if (h264Profile != 0)
        {
            var k7 = MfRuntime.MF_MT_AVG_BITRATE; MfRuntime.AttrSetU32(mt, &k7, (uint)bitrateBps);
            var k8 = MfRuntime.MF_MT_MPEG2_PROFILE; MfRuntime.AttrSetU32(mt, &k8, h264Profile);
        }
        else
        {
            // Packed NV12 stride = width, so our BGRA->NV12 conversion matches the MFT.
            var k9 = MfRuntime.MF_MT_DEFAULT_STRIDE; MfRuntime.AttrSetU32(mt, &k9, (uint)w);
        }
    }

    /// <summary>
    /// Changes the mean bitrate of a running encoder through ICodecAPI; without ICodecAPI or after
    /// Dispose it does nothing.
    /// </summary>
    public unsafe void UpdateBitrate(int bitrateBps)
    {
        if (_disposed || _codec == 0) return;
        // The request is limited to between 400 kb/s and 12 Mb/s, so 15,000,000 becomes
        // 12,000,000.
        bitrateBps = Math.Clamp(bitrateBps, 400_000, 12_000_000);
        // The clamped value is compared with the current rate: starting from 2,000,000, a request
        // of 2,200,000 is ignored while 2,300,000 is applied.
        if (Math.Abs(bitrateBps - _bitrateBps) < 250_000) return;   // ignore tiny changes
        _bitrateBps = bitrateBps;
        var key = MfRuntime.CODECAPI_AVEncCommonMeanBitRate;
        MfRuntime.CodecSetU32(_codec, &key, (uint)bitrateBps);
    }

    /// <summary>
    /// Pop a queued encoded access unit WITHOUT feeding any new input.
    /// </summary>
    public bool TryDequeuePending(out byte[]? nal, out bool isKey)
    {
        // A synchronous encoder only has entries here after ProcessInput returned
        // MF_E_NOTACCEPTING and Encode queued the output it drained.
        if (_pendingOut.Count > 0)
        {
            var p = _pendingOut.Dequeue(); nal = p.nal; isKey = p.key; return true;
        }
        nal = null; isKey = false; return false;
    }

    /// <summary>
    /// Encode a BGRA frame into an Annex-B H.264 access unit.
    /// </summary>
    public unsafe byte[]? Encode(Bitmap srcBmp, bool forceKeyFrame, out bool isKeyFrame)
    {
        // The result is one encoded unit or null. In async mode it can belong to an earlier frame,
        // because output is queued and handed out in arrival order.
        isKeyFrame = false;
        if (_disposed || IsFaulted) return null;
        if (_isAsync)
        {
            // Drain MFT events: NeedInput grants input budget, HaveOutput queues
            // encoded output.
            PumpAsyncEvents(maxWaitMs: 250, stopOnNeedInput: true, stopOnOutput: false);
            if (IsFaulted) return null;
            // If no NeedInput arrived within 250 ms, this frame is not fed and pts does not
            // advance.
            if (_needInputBudget == 0)
            {
                // MFT busy: hand back already queued output instead of feeding.
                return TryDequeuePending(out var reuseNal, out isKeyFrame) ? reuseNal : null;
            }
        }

        // Without ICodecAPI, a forced-keyframe request is skipped without notice.
        if (forceKeyFrame && _codec != 0)
        {
            var key = MfRuntime.CODECAPI_AVEncVideoForceKeyFrame;
            MfRuntime.CodecSetU32(_codec, &key, 1);
        }

        // NV12 is a full-resolution Y plane plus a half-height interleaved UV plane (an odd height
        // rounds up), for example 1920x1080 gives 3,110,400 bytes.
        uint yuvSize = (uint)(Width * Height + Width * ((Height + 1) / 2));
        nint mbuf = 0, sample = 0;
        try
        {
            // A new buffer is made for each frame. BufSetLen after unlocking tells the MFT how
            // many bytes are valid.
            if (MfRuntime.MFCreateMemoryBuffer(yuvSize, &mbuf) < 0 || mbuf == 0) return null;
            byte* data = null;
            if (MfRuntime.BufLock(mbuf, &data, null, null) < 0 || data == null) return null;
            // The buffer is unlocked even if the conversion throws.
            try { MfRuntime.BgraToNv12(srcBmp, data, Width, Height); }
            finally { MfRuntime.BufUnlock(mbuf); }
            MfRuntime.BufSetLen(mbuf, yuvSize);

            if (MfRuntime.MFCreateSample(&sample) < 0 || sample == 0) return null;
            MfRuntime.SampleAddBuf(sample, mbuf);
            MfRuntime.SampleSetTime(sample, _pts);
            MfRuntime.SampleSetDur(sample, _frameDuration);
            // Only frames that get this far advance pts; at 30 fps the third fed frame is stamped
            // 666,666.
            _pts += _frameDuration;

            int ir = MfRuntime.MftProcessIn(_mft, 0, sample, 0);
            // There is only one retry; if the MFT still refuses, the check below treats it as a
            // failure.
            if (ir == MfRuntime.MF_E_NOTACCEPTING)
            {
                // MFT not accepting input: drain output then re-feed.
                var mid = ReadOutput(out bool midKey);
                if (mid != null && mid.Length > 0) EnqueueOut(mid, midKey);
                ir = MfRuntime.MftProcessIn(_mft, 0, sample, 0);
            }
            // Any other ProcessInput failure marks the encoder faulted and drops this frame.
            if (ir < 0) { IsFaulted = true; return null; }
            // Each accepted input uses one granted NeedInput, and the count never goes below zero.
            if (_isAsync) _needInputBudget = Math.Max(0, _needInputBudget - 1);
        }
        finally
        {
            // The MFT holds its own references to any sample it keeps, so both local references
            // are released here.
            MfRuntime.ReleaseCom(ref sample);
            MfRuntime.ReleaseCom(ref mbuf);
        }

        // A single input may produce no output yet. Consume any output already
        // queued; otherwise wait briefly for the next event and return null if
        // nothing arrived, leaving the output for a later call.
        if (_isAsync)
        {
            // Output queued by the earlier pump comes first, which keeps async output in arrival
            // order.
            if (TryDequeuePending(out var qNal, out isKeyFrame)) return qNal;
            // Here a NeedInput event also ends the wait and returns true, even with no output;
            // only a timeout or an error returns false.
            bool got = PumpAsyncEvents(maxWaitMs: 250, stopOnNeedInput: true, stopOnOutput: true);
            if (TryDequeuePending(out var nNal, out isKeyFrame)) return nNal;
            // If 250 ms pass with neither event, the encoder is marked faulted.
            if (!got) IsFaulted = true;
            return null;
        }
        // Synchronous MFTs are read straight after the input; need-more-input or any other failure
        // gives null.
        return ReadOutput(out isKeyFrame);
    }

    /// <summary>
    /// Appends an encoded unit and keeps at most four. When the queue is full, the oldest unit is
    /// dropped, unless it is a keyframe and the new unit is not; in that case the oldest stays at
    /// the front and the new unit is discarded. For example, [K, P, P, P] plus P stays [K, P, P,
    /// P], while [K, P, P, P] plus K becomes [P, P, P, K].
    /// </summary>
    private void EnqueueOut(byte[] nal, bool isKey)
    {
        if (_pendingOut.Count >= 4)
        {
            var old = _pendingOut.Dequeue();
            if (old.key && !isKey)
            {
                var tmp = _pendingOut.ToArray(); _pendingOut.Clear();
                _pendingOut.Enqueue(old); foreach (var t in tmp) _pendingOut.Enqueue(t);
                return;
            }
        }
        _pendingOut.Enqueue((nal, isKey));
    }

    /// <summary>
    /// Polls the event generator without blocking and sleeps 1 ms after each empty poll until
    /// maxWaitMs has passed. NeedInput raises _needInputBudget, and HaveOutput reads and queues one
    /// unit. MEError, a failed poll or a failed type read set IsFaulted. It returns true once a
    /// requested stop condition is met, and false on timeout or fault.
    /// </summary>
    private unsafe bool PumpAsyncEvents(int maxWaitMs, bool stopOnNeedInput, bool stopOnOutput)
    {
        long deadline = Environment.TickCount64 + maxWaitMs;
        while (!IsFaulted)
        {
            if (stopOnOutput && _pendingOut.Count > 0) return true;
            // When both flags are set this early exit is skipped, so leftover budget does not end
            // a wait for output.
            if (stopOnNeedInput && !stopOnOutput && _needInputBudget > 0) return true;
            nint ev = 0;
            // The deadline is checked only after empty polls, so a steady stream of events keeps
            // the loop running.
            int hr = MfRuntime.EvGenGet(_evGen, MfRuntime.MF_EVENT_FLAG_NO_WAIT, &ev);
            if (hr == MfRuntime.MF_E_NO_EVENTS_AVAILABLE)
            {
                if (Environment.TickCount64 >= deadline) return false;
                Thread.Sleep(1);
                continue;
            }
            // A failed GetEvent or a null event counts as a fault.
            if (hr < 0 || ev == 0) { IsFaulted = true; return false; }

            uint evType = 0;
            int tr = MfRuntime.EvGetType(ev, &evType);
            // Only the event type is needed, so the event is released before it is acted on.
            MfRuntime.ReleaseCom(ref ev);
            if (tr < 0) { IsFaulted = true; return false; }

            if (evType == MfRuntime.MEError)
            {
                IsFaulted = true;
                return false;
            }
            else if (evType == MfRuntime.METransformNeedInput)
            {
                _needInputBudget++;
                if (stopOnNeedInput) return true;
            }
            else if (evType == MfRuntime.METransformHaveOutput)
            {
                // An empty or failed read queues nothing.
                var nal = ReadOutput(out bool key);
                if (nal != null && nal.Length > 0) EnqueueOut(nal, key);
                if (stopOnOutput && _pendingOut.Count > 0) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Calls ProcessOutput once, or twice when the first call reports a stream change, after which
    /// the ownership flag and buffer size are read again. It returns a copy of the encoded bytes,
    /// or null when there is no output or a call fails. The keyframe flag comes from
    /// MFSampleExtension_CleanPoint, or else from MfRuntime.IsAnnexBKeyFrame on the copied bytes.
    /// </summary>
    private unsafe byte[]? ReadOutput(out bool isKeyFrame)
    {
        isKeyFrame = false;
        for (int attempt = 0; attempt < 2; attempt++)
        {
            nint ourBuf = 0;
            var out0 = new MfRuntime.MFT_OUTPUT_DATA_BUFFER();
            try
            {
                // When the MFT does not allocate output, the caller supplies one sample holding
                // one empty buffer of _outBufSize bytes.
                if (!_mftOwnsOutBuf)
                {
                    nint mySample = 0;
                    if (MfRuntime.MFCreateSample(&mySample) < 0 || mySample == 0) return null;
                    if (MfRuntime.MFCreateMemoryBuffer(_outBufSize, &ourBuf) < 0 || ourBuf == 0)
                    { MfRuntime.ReleaseCom(ref mySample); return null; }
                    MfRuntime.SampleAddBuf(mySample, ourBuf);
                    out0.pSample = mySample;
                }
                uint status = 0;
                int hr = MfRuntime.MftProcessOut(_mft, 0, 1, &out0, &status);
                // The loop retries once with the new settings; a second stream change in a row
                // returns null.
                if (hr == MfRuntime.MF_E_TRANSFORM_STREAM_CHANGE)
                {
                    MfRuntime.MFT_OUTPUT_STREAM_INFO info;
                    if (MfRuntime.MftGetOutInfo(_mft, 0, &info) >= 0)
                    {
                        _mftOwnsOutBuf = (info.dwFlags & (MfRuntime.MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | MfRuntime.MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES)) != 0;
                        // Ownership and size are worked out by the same rule as in TryConfigure.
                        _outBufSize = Math.Max(info.cbSize, (uint)(Width * Height * 2));
                    }
                    continue;
                }
                // This includes MF_E_TRANSFORM_NEED_MORE_INPUT, so having no pending output gives
                // null.
                if (hr < 0 || out0.pSample == 0) return null;

                var kf = MfRuntime.MFSampleExtension_CleanPoint;
                uint isKey = 0;
                if (MfRuntime.AttrGetU32(out0.pSample, &kf, &isKey) >= 0 && isKey != 0) isKeyFrame = true;

                nint contig = 0;
                try
                {
                    // The sample is reduced to one contiguous buffer, so a single lock covers the
                    // whole unit.
                    if (MfRuntime.SampleToContigBuf(out0.pSample, &contig) < 0 || contig == 0) return null;
                    byte* data = null; uint len = 0;
                    if (MfRuntime.BufLock(contig, &data, null, &len) < 0 || data == null || len == 0) return null;
                    try
                    {
                        var nal = new byte[len];
                        // The bytes are copied out because every buffer is released before this
                        // method returns.
                        Marshal.Copy((nint)data, nal, 0, (int)len);
                        if (!isKeyFrame) isKeyFrame = MfRuntime.IsAnnexBKeyFrame(nal);
                        return nal;
                    }
                    finally { MfRuntime.BufUnlock(contig); }
                }
                finally { MfRuntime.ReleaseCom(ref contig); }
            }
            finally
            {
                MfRuntime.ReleaseCom(ref ourBuf);
                // pSample is released whether the caller or the MFT created it, and pEvents is
                // released when the MFT set it.
                MfRuntime.ReleaseCom(ref out0.pSample);
                MfRuntime.ReleaseCom(ref out0.pEvents);
            }
        }
        return null;
    }

    /// <summary>
    /// A second call does nothing. The first sends end-of-stream and end-streaming, then releases
    /// the codec, the event generator and the transform.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_mft != 0)
        {
            MfRuntime.MftMessage(_mft, MfRuntime.MFT_MESSAGE_NOTIFY_END_OF_STREAM, 0);
            MfRuntime.MftMessage(_mft, MfRuntime.MFT_MESSAGE_NOTIFY_END_STREAMING, 0);
        }
        MfRuntime.ReleaseCom(ref _codec);
        MfRuntime.ReleaseCom(ref _evGen);
        MfRuntime.ReleaseCom(ref _mft);
    }
}

/// <summary>
/// H.264 decoder via the Media Foundation H.264 decoder MFT, converting its NV12
/// output to BGRA. Standalone (Media Foundation only).
/// </summary>
public sealed class MfH264Decoder : IDisposable
{
    /// <summary>
    /// Cache for IsAvailable: _probed becomes 1 after the first probe, and _available holds its
    /// result.
    /// </summary>
    private static int _probed;
    private static bool _available;
    /// <summary>
    /// Tells whether a 320x240 decoder can be created, probing once and caching the answer; an
    /// exception during the probe counts as unavailable. Concurrent first calls may each run a
    /// probe.
    /// </summary>
    public static bool IsAvailable()
    {
        if (Volatile.Read(ref _probed) == 1) return _available;
        bool ok = false;
        try { using var d = TryCreate(320, 240); ok = d != null; } catch { }
        _available = ok;
        // The result is written before the flag, so a reader that sees 1 through Volatile.Read
        // also sees _available.
        Interlocked.Exchange(ref _probed, 1);
        return ok;
    }

    private nint _mft, _codec;
    private bool _mftOwnsOutBuf;
    private uint _outBufSize;
    private int _outStride, _outSliceHeight; // actual NV12 layout from negotiated type
    /// <summary>
    /// Input timestamps, advanced by a fixed 333,333 per Decode call that gets as far as building a
    /// sample.
    /// </summary>
    private long _pts;
    private bool _disposed;
    /// <summary>
    /// These stay at the size the decoder was created with, even when the output layout changes.
    /// </summary>
    public int Width { get; private set; }
    public int Height { get; private set; }

    private MfH264Decoder(int w, int h, nint mft, nint codec, bool ownsOut, uint outBufSz)
    {
        Width = w; Height = h; _outStride = w; _outSliceHeight = h;
        _mft = mft; _codec = codec; _mftOwnsOutBuf = ownsOut; _outBufSize = outBufSz;
    }

    /// <summary>
    /// The size is rounded down to even and raised to at least 64x48: 1365x767 becomes 1364x766,
    /// and 50x40 becomes 64x48.
    /// </summary>
    public static unsafe MfH264Decoder? TryCreate(int width, int height)
    {
        width = Math.Max(64, width & ~1);
        height = Math.Max(48, height & ~1);

        if (!MfRuntime.EnsureStarted()) return null;

        var clsid = MfRuntime.CLSID_CMSH264DecoderMFT;
        var iid = MfRuntime.IID_IMFTransform;
        // All locals are released in finally. mft and codec are zeroed after they are handed to
        // the decoder, so that block does not release the references the decoder now holds.
        nint mft = 0, attrs = 0, codec = 0, inType = 0;
        try
        {
            if (MfRuntime.CoCreateInstance(&clsid, 0, MfRuntime.CLSCTX_INPROC_SERVER, &iid, &mft) < 0 || mft == 0) return null;

            if (MfRuntime.MftGetAttrs(mft, &attrs) >= 0 && attrs != 0)
            {
                var ll = MfRuntime.MF_LOW_LATENCY;
                MfRuntime.AttrSetU32(attrs, &ll, 1);
            }
            var icApi = MfRuntime.IID_ICodecAPI;
            // Low latency is requested both as an MFT attribute and through ICodecAPI, and both
            // results are ignored.
            if (MfRuntime.QueryInterface(mft, &icApi, &codec) >= 0 && codec != 0)
            {
                var ck = MfRuntime.CODECAPI_AVLowLatencyMode;
                MfRuntime.CodecSetBool(codec, &ck, true);
            }

            if (MfRuntime.MFCreateMediaType(&inType) < 0 || inType == 0) return null;
            var mt = MfRuntime.MF_MT_MAJOR_TYPE; var mv = MfRuntime.MFMediaType_Video; MfRuntime.AttrSetGuid(inType, &mt, &mv);
            var st = MfRuntime.MF_MT_SUBTYPE; var h264 = MfRuntime.MFVideoFormat_H264; MfRuntime.AttrSetGuid(inType, &st, &h264);
            var fs = MfRuntime.MF_MT_FRAME_SIZE; MfRuntime.AttrSetU64(inType, &fs, MfRuntime.PackSize((uint)width, (uint)height));
            // The input rate is fixed at 30/1 whatever the stream's real rate is.
            var fr = MfRuntime.MF_MT_FRAME_RATE; MfRuntime.AttrSetU64(inType, &fr, MfRuntime.PackSize(30, 1));
            if (MfRuntime.MftSetInType(mft, 0, inType, 0) < 0) return null;

            // Enumerate output types; pick NV12 (must match our NV12->BGRA path).
            // Read real NV12 layout (stride + slice height).
            if (!SelectNv12Output(mft, width, height, out int outStride, out int outSliceH, out bool ownsOut, out uint outSz)) return null;

            // The start sequence matches the encoder's: BEGIN_STREAMING must succeed, and
            // START_OF_STREAM is best-effort.
            if (MfRuntime.MftMessage(mft, MfRuntime.MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, 0) < 0) return null;
            MfRuntime.MftMessage(mft, MfRuntime.MFT_MESSAGE_NOTIFY_START_OF_STREAM, 0);

            // The initializer replaces the constructor's default layout (stride = width, slice =
            // height) with the negotiated one.
            var dec = new MfH264Decoder(width, height, mft, codec, ownsOut, outSz)
            {
                _outStride = outStride, _outSliceHeight = outSliceH
            };
            mft = 0; codec = 0; // ownership transferred
            return dec;
        }
        finally
        {
            MfRuntime.ReleaseCom(ref inType);
            MfRuntime.ReleaseCom(ref codec);
            MfRuntime.ReleaseCom(ref attrs);
            MfRuntime.ReleaseCom(ref mft);
        }
    }

    /// <summary>
    /// Walk the MFT's available output media types and select the first NV12 one,
    /// reading the real NV12 buffer layout (stride + slice/coded height)
    /// from DEFAULT_STRIDE and MF_MT_FRAME_SIZE. Different H.264 MFTs have differently
    /// padded stride/slice-height, so Setting a specific NV12 type and reading the
    /// ACTUAL layout is the only correct way to compute the planar-UV offset.
    /// </summary>
    private static unsafe bool SelectNv12Output(nint mft, int width, int height, out int stride, out int sliceHeight, out bool ownsOut, out uint outSz)
    {
        // These defaults are what the out parameters hold if no NV12 type is set: stride = width,
        // slice = height, and 1.5 bytes per pixel, so 1920x1080 gives 3,110,400.
        stride = width; sliceHeight = height; ownsOut = false;
        outSz = (uint)(width * height * 3 / 2);
        var kSub = MfRuntime.MF_MT_SUBTYPE;
        var kStride = MfRuntime.MF_MT_DEFAULT_STRIDE;
        var kFsize = MfRuntime.MF_MT_FRAME_SIZE;
        // The index walks GetOutputAvailableType until a call fails, which marks the end of the
        // list.
        for (uint i = 0; ; i++)
        {
            nint t = 0;
            if (MfRuntime.MftGetOutAvailType(mft, 0, i, &t) < 0 || t == 0) break;
            try
            {
                Guid st;
                // Only the first NV12 type the MFT accepts is used; a rejected one sends the
                // search on to the next index.
                if (MfRuntime.AttrGetGuid(t, &kSub, &st) >= 0 && st == MfRuntime.MFVideoFormat_NV12)
                {
                    // set this specific NV12 type (by index i), then read its real layout
                    if (MfRuntime.MftSetOutType(mft, 0, t, 0) >= 0)
                    {
                        uint str = 0;
                        // A stride below width is ignored and width is kept; a negative stride,
                        // read as uint and then cast, fails the same test.
                        if (MfRuntime.AttrGetU32(t, &kStride, &str) >= 0 && (int)str >= width) stride = (int)str;
                        ulong fs = 0;
                        if (MfRuntime.AttrGetU64(t, &kFsize, &fs) >= 0 && fs != 0)
                        {
                            // MF_MT_FRAME_SIZE keeps the height in its low 32 bits. A value from
                            // height up to height+64 is taken as the padded slice height, for
                            // example 1088 for a 1080 stream.
                            int hh = (int)(uint)(fs & 0xFFFFFFFF);
                            if (hh >= height && hh <= height + 64) sliceHeight = hh; // coded (aligned) height
                        }
                        // size the output buffer from the REAL NV12 layout
                        uint needed = (uint)(stride * sliceHeight + stride * ((height + 1) / 2));
                        MfRuntime.MFT_OUTPUT_STREAM_INFO outInfo;
                        if (MfRuntime.MftGetOutInfo(mft, 0, &outInfo) >= 0)
                        {
                            ownsOut = (outInfo.dwFlags & (MfRuntime.MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | MfRuntime.MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES)) != 0;
                            // The buffer is the larger of cbSize and the layout size; stride 1920,
                            // slice 1088 and height 1080 give 2,088,960 + 1,036,800 = 3,125,760
                            // bytes.
                            outSz = Math.Max(outInfo.cbSize, needed);
                        }
                        else outSz = needed;
                        return true;
                    }
                }
            }
            finally { MfRuntime.ReleaseCom(ref t); }
        }
        return false;
    }

    /// <summary>
    /// Feeds one Annex-B unit and writes any decoded frame into destBmp, returning true if at least
    /// one frame was converted. Empty input or a disposed decoder returns false without touching
    /// the MFT.
    /// </summary>
    public unsafe bool Decode(byte[] annexB, Bitmap destBmp)
    {
        if (_disposed || annexB.Length == 0) return false;
        bool produced = false;
        nint mbuf = 0, sample = 0;
        try
        {
            if (MfRuntime.MFCreateMemoryBuffer((uint)annexB.Length, &mbuf) < 0 || mbuf == 0) return false;
            byte* data = null;
            if (MfRuntime.BufLock(mbuf, &data, null, null) < 0 || data == null) return false;
            try { Marshal.Copy(annexB, 0, (nint)data, annexB.Length); }
            finally { MfRuntime.BufUnlock(mbuf); }
            MfRuntime.BufSetLen(mbuf, (uint)annexB.Length);

            if (MfRuntime.MFCreateSample(&sample) < 0 || sample == 0) return false;
            MfRuntime.SampleAddBuf(sample, mbuf);
            MfRuntime.SampleSetTime(sample, _pts);
            // This is a fixed 30 fps spacing in 100 ns units, regardless of the stream.
            MfRuntime.SampleSetDur(sample, 333333);
            _pts += 333333;

            int hr = MfRuntime.MftProcessIn(_mft, 0, sample, 0);
            // When the MFT is full, pending frames are drained first and the unit is offered once
            // more; if it is refused again, the method returns what was drained and the unit is
            // not fed.
            if (hr == MfRuntime.MF_E_NOTACCEPTING)
            {
                produced |= DrainOutput(destBmp);
                hr = MfRuntime.MftProcessIn(_mft, 0, sample, 0);
            }
            if (hr < 0) return produced;
        }
        finally
        {
            MfRuntime.ReleaseCom(ref sample);
            MfRuntime.ReleaseCom(ref mbuf);
        }
        // Frames that are ready now are converted; when there are several, each overwrites destBmp
        // in turn and the last one remains.
        produced |= DrainOutput(destBmp);
        return produced;
    }

    /// <summary>
    /// Pulls up to four outputs and stops at the first failure or need-more-input. A stream change
    /// runs SelectNv12Output again and uses up one of the four passes.
    /// </summary>
    private unsafe bool DrainOutput(Bitmap destBmp)
    {
        bool produced = false;
        for (int guard = 0; guard < 4; guard++)
        {
            nint ourBuf = 0;
            var out0 = new MfRuntime.MFT_OUTPUT_DATA_BUFFER();
            try
            {
                if (!_mftOwnsOutBuf)
                {
                    nint mySample = 0;
                    if (MfRuntime.MFCreateSample(&mySample) < 0 || mySample == 0) break;
                    if (MfRuntime.MFCreateMemoryBuffer(_outBufSize, &ourBuf) < 0 || ourBuf == 0)
                    { MfRuntime.ReleaseCom(ref mySample); break; }
                    MfRuntime.SampleAddBuf(mySample, ourBuf);
                    out0.pSample = mySample;
                }
                uint status = 0;
                int hr = MfRuntime.MftProcessOut(_mft, 0, 1, &out0, &status);
                if (hr == MfRuntime.MF_E_TRANSFORM_STREAM_CHANGE)
                {
                    // re-select NV12 and re-read the actual layout (stride / slice height).
                    if (!SelectNv12Output(_mft, Width, Height, out _outStride, out _outSliceHeight, out _mftOwnsOutBuf, out _outBufSize)) break;
                    continue;
                }
                // A decoder with no frame ready reports need-more-input here, which ends the drain
                // normally.
                if (hr == MfRuntime.MF_E_TRANSFORM_NEED_MORE_INPUT || hr < 0 || out0.pSample == 0) break;

                nint contig = 0;
                try
                {
                    if (MfRuntime.SampleToContigBuf(out0.pSample, &contig) < 0 || contig == 0) break;
                    byte* data = null; uint len = 0;
                    if (MfRuntime.BufLock(contig, &data, null, &len) < 0 || data == null) break;
                    try
                    {
                        // use the MFT's actual NV12 layout (stride + slice/coded height), not assumed width*height.
                        int str = Math.Max(Width, _outStride);
                        // Stride and slice height never go below the visible size.
                        int sliceH = Math.Max(Height, _outSliceHeight);
                        // These are the bytes needed with the padded slice height and with the
                        // tight one: stride 1920, slice 1088 and height 1080 give 3,125,760 and
                        // 3,110,400.
                        uint uvOffAligned = (uint)(str * sliceH + str * ((Height + 1) / 2));
                        uint uvOffTight = (uint)(str * Height + str * ((Height + 1) / 2));
                        // The padded layout is tried first. A shorter buffer is read with the UV
                        // plane starting right after Height rows, and a buffer shorter than both
                        // is skipped without producing a frame.
                        if (len >= uvOffAligned) { MfRuntime.Nv12ToBgra(data, str, sliceH, destBmp, Width, Height); produced = true; }
                        else if (len >= uvOffTight) { MfRuntime.Nv12ToBgra(data, str, Height, destBmp, Width, Height); produced = true; }
                        // The loop goes on to try for another frame after this one.
                        continue;
                    }
                    finally { MfRuntime.BufUnlock(contig); }
                }
                finally { MfRuntime.ReleaseCom(ref contig); }
            }
            finally
            {
                MfRuntime.ReleaseCom(ref ourBuf);
                MfRuntime.ReleaseCom(ref out0.pSample);
                MfRuntime.ReleaseCom(ref out0.pEvents);
            }
        }
        return produced;
    }

    /// <summary>
    /// Shutdown matches the encoder's, except that there is no event generator to release.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_mft != 0)
        {
            MfRuntime.MftMessage(_mft, MfRuntime.MFT_MESSAGE_NOTIFY_END_OF_STREAM, 0);
            MfRuntime.MftMessage(_mft, MfRuntime.MFT_MESSAGE_NOTIFY_END_STREAMING, 0);
        }
        MfRuntime.ReleaseCom(ref _codec);
        MfRuntime.ReleaseCom(ref _mft);
    }
}

/// <summary>
/// DPAPI-based at-rest protection for small text secrets the client must survive restart.
/// Windows-only standalone.
/// </summary>
public static class SecretBox
{
    // Fixed entropy so our stored blob is recognizable.
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("Belnevo::viewer-password::v1");

    /// <summary>
    /// Empty text comes back as an empty string without encryption. Otherwise the UTF-8 bytes are
    /// protected for the current Windows user with the fixed entropy and then Base64-encoded. A
    /// null argument throws.
    /// </summary>
    public static string Protect(string plain)
    {
        if (plain.Length == 0) return "";
        var enc = System.Security.Cryptography.ProtectedData.Protect(
            System.Text.Encoding.UTF8.GetBytes(plain), Entropy,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(enc);
    }

    /// <summary>
    /// Reverses Protect with the same entropy and scope. Null or empty input gives null, as does
    /// any exception from Base64 decoding or decryption.
    /// </summary>
    public static string? Unprotect(string stored)
    {
        if (string.IsNullOrEmpty(stored)) return null;
        try
        {
            var dec = System.Security.Cryptography.ProtectedData.Unprotect(
                Convert.FromBase64String(stored), Entropy,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(dec);
        }
        catch { return null; } // corrupt / different user / not Windows
    }
}
