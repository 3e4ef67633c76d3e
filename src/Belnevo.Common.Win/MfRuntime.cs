/*
 * Media Foundation H.264 interop done with raw P/Invoke and COM vtable calls, plus CPU pixel
 * conversion between 32-bit bitmaps and NV12 and an Annex B key-frame test. EnsureStarted must run
 * on a thread before it uses the Media Foundation exports, and the process-wide _started flag
 * records that MFStartup has succeeded. The Mft*, Attr*, Buf*, Sample*, Ev* and Codec* helpers
 * each index a COM object's vtable through Vtbl and call the slot as an unmanaged stdcall function
 * pointer. BgraToNv12 and Nv12ToBgra lock a Bitmap and split large frames into row bands that
 * Parallel.For converts independently.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Belnevo.Common.Win;

// Pure-P/Invoke Media Foundation MFT interop (H.264 hardware encode/decode).
// No wrapper NuGet packages-the native structs/enums used here
// (MFT_OUTPUT_STREAM_INFO, IMFMediaBuffer, IMFTransform,
// IMFMediaEventGenerator, ICodecAPI) are stable and versioned with the OS,
// so vendoring their layouts here is low-risk and keeps the build dependency-free.
//
// References:
//  - https://learn.microsoft.com/en-us/windows/win32/medfound/h-264-video-encoder
//  - https://learn.microsoft.com/en-us/windows/win32/api/mftransform/nf-mftransform-imftransform-processoutput
//  - https://learn.microsoft.com/en-us/windows/win32/medfound/codec-api-properties

public static class MfRuntime
{
    /// <summary>
    /// Version value handed to MFStartup in EnsureStarted.
    /// </summary>
    private const uint MF_VERSION = 0x00020070;
    /// <summary>
    /// 0 until MFStartup has succeeded once, then 1; it is read with Volatile.Read and set with
    /// Interlocked.Exchange, so no lock guards it.
    /// </summary>
    private static int _started;

    /// <summary>
    /// Flag bits for CoCreateInstance and MFTEnumEx; the MFT_ENUM_FLAG values can be combined with
    /// bitwise OR.
    /// </summary>
    internal const uint CLSCTX_INPROC_SERVER = 0x1;
    internal const uint MFT_ENUM_FLAG_SYNCMFT = 0x00000001;
    internal const uint MFT_ENUM_FLAG_HARDWARE = 0x00000004;
    internal const uint MFT_ENUM_FLAG_SORTANDFILTER = 0x00000040;

    /// <summary>
    /// Bits tested against MFT_OUTPUT_STREAM_INFO.dwFlags; when the transform provides samples, the
    /// pSample slot passed to ProcessOutput can stay zero.
    /// </summary>
    internal const uint MFT_OUTPUT_STREAM_PROVIDES_SAMPLES = 0x00000100;
    internal const uint MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES = 0x00000200;

    /// <summary>
    /// Message codes passed as the message argument of MftMessage.
    /// </summary>
    internal const uint MFT_MESSAGE_COMMAND_FLUSH = 0x00000000;
    internal const uint MFT_MESSAGE_NOTIFY_BEGIN_STREAMING = 0x10000000;
    internal const uint MFT_MESSAGE_NOTIFY_END_STREAMING = 0x10000001;
    internal const uint MFT_MESSAGE_NOTIFY_END_OF_STREAM = 0x10000002;
    internal const uint MFT_MESSAGE_NOTIFY_START_OF_STREAM = 0x10000003;

    /// <summary>
    /// Event type values compared with what EvGetType returns; MF_EVENT_FLAG_NO_WAIT makes EvGenGet
    /// return MF_E_NO_EVENTS_AVAILABLE instead of blocking when the queue is empty.
    /// </summary>
    internal const uint MEError = 1;
    internal const uint METransformNeedInput = 601;
    internal const uint METransformHaveOutput = 602;
    internal const uint MF_EVENT_FLAG_NO_WAIT = 0x00000001;

    /// <summary>
    /// The HRESULTs are written as uint literals and cast unchecked to int; they come out negative,
    /// so the hr &lt; 0 failure tests also catch them.
    /// </summary>
    internal const int MF_E_NOTACCEPTING = unchecked((int)0xC00D36B5);
    internal const int MF_E_NO_EVENTS_AVAILABLE = unchecked((int)0xC00D3E80);
    internal const int MF_E_TRANSFORM_STREAM_CHANGE = unchecked((int)0xC00D6D61);
    internal const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);

    /// <summary>
    /// Plain uint values stored through AttrSetU32 or CodecSetU32.
    /// </summary>
    internal const uint MFVideoInterlace_Progressive = 2;
    internal const uint eAVEncH264VProfile_Base = 66;
    internal const uint eAVEncH264VProfile_Main = 77;
    internal const uint eAVEncCommonRateControlMode_CBR = 0;

    /// <summary>
    /// Sequential layout must match the native struct field for field; the nint fields hold COM
    /// pointers and give the pointer-sized alignment and padding of a 64-bit process.
    /// </summary>
    internal struct MFT_OUTPUT_DATA_BUFFER
    {
        public uint dwStreamID;
        public nint pSample;
        public uint dwStatus;
        public nint pEvents;
    }

    /// <summary>
    /// cbSize is the smallest output buffer the transform accepts, and cbAlignment is the alignment
    /// it wants.
    /// </summary>
    internal struct MFT_OUTPUT_STREAM_INFO
    {
        public uint dwFlags;
        public uint cbSize;
        public uint cbAlignment;
    }

    /// <summary>
    /// Passed by pointer to MFTEnumEx to filter the enumeration by input and output media type.
    /// </summary>
    internal struct MFT_REGISTER_TYPE_INFO
    {
        public Guid guidMajorType;
        public Guid guidSubtype;
    }

    /// <summary>
    /// Fixed at 24 bytes with the value at offset 8, after vt and its three reserved words, which
    /// is the 64-bit native VARIANT layout.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    internal struct VARIANT
    {
        [FieldOffset(0)] public ushort vt;
        /// <summary>
        /// boolVal and uintVal share offset 8; vt decides which one the callee reads.
        /// </summary>
        [FieldOffset(8)] public short boolVal;
        [FieldOffset(8)] public uint uintVal;
    }

    /// <summary>
    /// Interface and class identifiers used with QueryInterface, CoCreateInstance and
    /// ActivateObject.
    /// </summary>
    internal static readonly Guid IID_IMFTransform = new("bf94c121-5b05-4e6f-8000-ba598961414d");
    internal static readonly Guid IID_IMFMediaEventGenerator = new("2CD0BD52-BCD5-4B89-B62C-EADC0C031E7D");
    internal static readonly Guid IID_ICodecAPI = new("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");
    internal static readonly Guid CLSID_CMSH264EncoderMFT = new("6ca50344-051a-4ded-9779-a43305165e35");
    internal static readonly Guid CLSID_CMSH264DecoderMFT = new("62ce7e72-4c71-4d20-b15d-452831a87d9d");
    internal static readonly Guid MFT_CATEGORY_VIDEO_ENCODER = new("f79eac7d-e545-4387-bdee-d647d7bde42a");

    /// <summary>
    /// Media type keys and format GUIDs; they are passed by address to the Attr* helpers.
    /// </summary>
    internal static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00aa00389b71");
    internal static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00aa00389b71");
    internal static readonly Guid MFVideoFormat_NV12 = new("3231564E-0000-0010-8000-00aa00389b71");
    internal static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    internal static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    internal static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    internal static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    internal static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    internal static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    internal static readonly Guid MF_MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    internal static readonly Guid MF_MT_MPEG2_PROFILE = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    internal static readonly Guid MF_MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");

    /// <summary>
    /// Transform and sample attribute keys, set or read through the Attr* helpers.
    /// </summary>
    internal static readonly Guid MF_LOW_LATENCY = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    internal static readonly Guid MF_TRANSFORM_ASYNC = new("f81a699a-649a-497d-8c73-29f8fed6ad7a");
    internal static readonly Guid MF_TRANSFORM_ASYNC_UNLOCK = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");
    internal static readonly Guid MFSampleExtension_CleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");

    /// <summary>
    /// Same GUID as MF_LOW_LATENCY, so both names key one setting.
    /// </summary>
    internal static readonly Guid CODECAPI_AVLowLatencyMode = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    internal static readonly Guid CODECAPI_AVEncCommonMeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    internal static readonly Guid CODECAPI_AVEncVideoForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");
    internal static readonly Guid CODECAPI_AVEncCommonRateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    internal static readonly Guid CODECAPI_AVEncMPVGOPSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");

    /// <summary>
    /// EnsureStarted ignores the returned HRESULT.
    /// </summary>
    [DllImport("ole32.dll")]
    internal static extern int CoInitializeEx(nint pvReserved, uint dwCoInit);

    /// <summary>
    /// The GUIDs go by pointer, so callers pass addresses of locals or fixed fields.
    /// </summary>
    [DllImport("ole32.dll")]
    internal static extern unsafe int CoCreateInstance(
        Guid* rclsid, nint pUnkOuter, uint dwClsContext, Guid* riid, nint* ppv);

    /// <summary>
    /// Private, so EnsureStarted is the only way in.
    /// </summary>
    [DllImport("mfplat.dll")]
    private static extern int MFStartup(uint version, uint dwFlags);

    [DllImport("mfplat.dll")]
    internal static extern unsafe int MFCreateMediaType(nint* ppMFType);

    [DllImport("mfplat.dll")]
    internal static extern unsafe int MFCreateSample(nint* ppIMFSample);

    [DllImport("mfplat.dll")]
    internal static extern unsafe int MFCreateMemoryBuffer(uint cbMaxLength, nint* ppBuffer);

    /// <summary>
    /// On success the array of IMFActivate pointers and each object in it belong to the caller, who
    /// releases them and frees the array with CoTaskMemFree.
    /// </summary>
    [DllImport("mfplat.dll")]
    internal static extern unsafe int MFTEnumEx(
        Guid guidCategory,
        uint Flags,
        MFT_REGISTER_TYPE_INFO* pInputType,
        MFT_REGISTER_TYPE_INFO* pOutputType,
        nint** pppMFTActivate,
        uint* pnumMFTActivate);

    /// <summary>
    /// Idempotent. Initializes COM on the calling thread (multithreaded apartment) on every
    /// call, then starts Media Foundation once per process. Returns false if MFStartup fails.
    /// </summary>
    public static bool EnsureStarted()
    {
        // dwCoInit 0 asks for the multithreaded apartment; it runs before the flag check so each
        // calling thread is initialized, and its failure, such as a thread already in another
        // apartment, does not block startup.
        CoInitializeEx(0, 0);
        // Fast path once any thread has started Media Foundation.
        if (Volatile.Read(ref _started) == 1) return true;
        try
        {
            // Flags 0 asks for a full startup.
            int hr = MFStartup(MF_VERSION, 0);
            // _started stays 0 on failure, so a later call tries again.
            if (hr < 0) return false;
            Interlocked.Exchange(ref _started, 1);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Packs two uints into one UINT64, high word first, the form used for frame size and frame
    /// rate. Example: PackSize(1920, 1080) = 0x780 &lt;&lt; 32 | 0x438 = 0x0000078000000438.
    /// </summary>
    internal static ulong PackSize(uint hi, uint lo) => ((ulong)hi << 32) | lo;

    /// <summary>
    /// A COM object's first pointer-sized word points to its vtable; indexing the result by slot
    /// gives that method's function pointer.
    /// </summary>
    internal static unsafe nint* Vtbl(nint obj) => *(nint**)obj;

    // COM calls through the vtable. Slot numbers follow the Windows SDK headers: IUnknown 0-2,
    // IMFAttributes 3-32 (IMFMediaType, IMFSample, IMFMediaEvent and IMFActivate extend it from 33).

    /// <summary>IUnknown::Release (slot 2) when p is not zero, then p = 0.</summary>
    internal static unsafe void ReleaseCom(ref nint p)
    {
        // Zero means nothing is held, so the call is skipped.
        if (p == 0) return;
        ((delegate* unmanaged[Stdcall]<nint, uint>)Vtbl(p)[2])(p);
        // Zeroing the reference makes a second ReleaseCom on the same variable do nothing instead
        // of releasing twice.
        p = 0;
    }

    /// <summary>IUnknown::QueryInterface (slot 0).</summary>
    internal static unsafe int QueryInterface(nint obj, Guid* iid, nint* ppv) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)Vtbl(obj)[0])(obj, iid, ppv);

    /// <summary>IMFAttributes::GetUINT32 (slot 7).</summary>
    internal static unsafe int AttrGetU32(nint attrs, Guid* key, uint* value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, uint*, int>)Vtbl(attrs)[7])(attrs, key, value);

    /// <summary>IMFAttributes::GetUINT64 (slot 8).</summary>
    internal static unsafe int AttrGetU64(nint attrs, Guid* key, ulong* value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, ulong*, int>)Vtbl(attrs)[8])(attrs, key, value);

    /// <summary>IMFAttributes::GetGUID (slot 10).</summary>
    internal static unsafe int AttrGetGuid(nint attrs, Guid* key, Guid* value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)Vtbl(attrs)[10])(attrs, key, value);

    /// <summary>IMFAttributes::SetUINT32 (slot 21).</summary>
    internal static unsafe int AttrSetU32(nint attrs, Guid* key, uint value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, uint, int>)Vtbl(attrs)[21])(attrs, key, value);

    /// <summary>IMFAttributes::SetUINT64 (slot 22).</summary>
    internal static unsafe int AttrSetU64(nint attrs, Guid* key, ulong value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, ulong, int>)Vtbl(attrs)[22])(attrs, key, value);

    /// <summary>IMFAttributes::SetGUID (slot 24).</summary>
    internal static unsafe int AttrSetGuid(nint attrs, Guid* key, Guid* value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)Vtbl(attrs)[24])(attrs, key, value);

    /// <summary>IMFActivate::ActivateObject (slot 33).</summary>
    internal static unsafe int ActivateObject(nint activate, Guid* iid, nint* ppv) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)Vtbl(activate)[33])(activate, iid, ppv);

    /// <summary>IMFTransform::GetOutputStreamInfo (slot 7).</summary>
    internal static unsafe int MftGetOutInfo(nint mft, uint stream, MFT_OUTPUT_STREAM_INFO* info) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, MFT_OUTPUT_STREAM_INFO*, int>)Vtbl(mft)[7])(mft, stream, info);

    /// <summary>IMFTransform::GetAttributes (slot 8).</summary>
    internal static unsafe int MftGetAttrs(nint mft, nint* attrs) =>
        ((delegate* unmanaged[Stdcall]<nint, nint*, int>)Vtbl(mft)[8])(mft, attrs);

    /// <summary>IMFTransform::GetOutputAvailableType (slot 14).</summary>
    internal static unsafe int MftGetOutAvailType(nint mft, uint stream, uint index, nint* type) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, uint, nint*, int>)Vtbl(mft)[14])(mft, stream, index, type);

    /// <summary>IMFTransform::SetInputType (slot 15).</summary>
    internal static unsafe int MftSetInType(nint mft, uint stream, nint type, uint flags) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, nint, uint, int>)Vtbl(mft)[15])(mft, stream, type, flags);

    /// <summary>IMFTransform::SetOutputType (slot 16).</summary>
    internal static unsafe int MftSetOutType(nint mft, uint stream, nint type, uint flags) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, nint, uint, int>)Vtbl(mft)[16])(mft, stream, type, flags);

    /// <summary>IMFTransform::ProcessMessage (slot 23).</summary>
    internal static unsafe int MftMessage(nint mft, uint message, nuint param) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, nuint, int>)Vtbl(mft)[23])(mft, message, param);

    /// <summary>IMFTransform::ProcessInput (slot 24).</summary>
    internal static unsafe int MftProcessIn(nint mft, uint stream, nint sample, uint flags) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, nint, uint, int>)Vtbl(mft)[24])(mft, stream, sample, flags);

    /// <summary>IMFTransform::ProcessOutput (slot 25).</summary>
    internal static unsafe int MftProcessOut(nint mft, uint flags, uint count, MFT_OUTPUT_DATA_BUFFER* buffers, uint* status) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, uint, MFT_OUTPUT_DATA_BUFFER*, uint*, int>)Vtbl(mft)[25])(mft, flags, count, buffers, status);

    /// <summary>IMFMediaBuffer::Lock (slot 3).</summary>
    internal static unsafe int BufLock(nint buf, byte** data, uint* maxLen, uint* curLen) =>
        ((delegate* unmanaged[Stdcall]<nint, byte**, uint*, uint*, int>)Vtbl(buf)[3])(buf, data, maxLen, curLen);

    /// <summary>IMFMediaBuffer::Unlock (slot 4).</summary>
    internal static unsafe int BufUnlock(nint buf) =>
        ((delegate* unmanaged[Stdcall]<nint, int>)Vtbl(buf)[4])(buf);

    /// <summary>IMFMediaBuffer::SetCurrentLength (slot 6).</summary>
    internal static unsafe int BufSetLen(nint buf, uint len) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, int>)Vtbl(buf)[6])(buf, len);

    /// <summary>IMFSample::SetSampleTime (slot 36), in 100 ns units.</summary>
    internal static unsafe int SampleSetTime(nint sample, long time) =>
        ((delegate* unmanaged[Stdcall]<nint, long, int>)Vtbl(sample)[36])(sample, time);

    /// <summary>IMFSample::SetSampleDuration (slot 38), in 100 ns units.</summary>
    internal static unsafe int SampleSetDur(nint sample, long duration) =>
        ((delegate* unmanaged[Stdcall]<nint, long, int>)Vtbl(sample)[38])(sample, duration);

    /// <summary>IMFSample::ConvertToContiguousBuffer (slot 41).</summary>
    internal static unsafe int SampleToContigBuf(nint sample, nint* buf) =>
        ((delegate* unmanaged[Stdcall]<nint, nint*, int>)Vtbl(sample)[41])(sample, buf);

    /// <summary>IMFSample::AddBuffer (slot 42).</summary>
    internal static unsafe int SampleAddBuf(nint sample, nint buf) =>
        ((delegate* unmanaged[Stdcall]<nint, nint, int>)Vtbl(sample)[42])(sample, buf);

    /// <summary>IMFMediaEventGenerator::GetEvent (slot 3).</summary>
    internal static unsafe int EvGenGet(nint gen, uint flags, nint* ev) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Vtbl(gen)[3])(gen, flags, ev);

    /// <summary>IMFMediaEvent::GetType (slot 33).</summary>
    internal static unsafe int EvGetType(nint ev, uint* type) =>
        ((delegate* unmanaged[Stdcall]<nint, uint*, int>)Vtbl(ev)[33])(ev, type);

    /// <summary>ICodecAPI::SetValue (slot 9) with a VT_BOOL; true is -1.</summary>
    internal static unsafe int CodecSetBool(nint codec, Guid* api, bool value)
    {
        // VARIANT_BOOL uses -1 for true and 0 for false.
        var v = new VARIANT { vt = 11 /*VT_BOOL*/, boolVal = (short)(value ? -1 : 0) };
        // The VARIANT is a stack local passed by address, so it lives only for this call.
        return ((delegate* unmanaged[Stdcall]<nint, Guid*, VARIANT*, int>)Vtbl(codec)[9])(codec, api, &v);
    }

    /// <summary>ICodecAPI::SetValue (slot 9) with a VT_UI4.</summary>
    internal static unsafe int CodecSetU32(nint codec, Guid* api, uint value)
    {
        // The value goes in uintVal at offset 8, with vt marking it unsigned 32-bit.
        var v = new VARIANT { vt = 19 /*VT_UI4*/, uintVal = value };
        return ((delegate* unmanaged[Stdcall]<nint, Guid*, VARIANT*, int>)Vtbl(codec)[9])(codec, api, &v);
    }

    /// <summary>
    /// Writes a tightly packed NV12 image: w*h luma bytes, then halfH rows of w interleaved U,V
    /// bytes. Example: 1920x1080 needs 2073600 + 1036800 = 3110400 bytes. Format32bppRgb makes each
    /// source pixel B, G, R, X.
    /// </summary>
    internal static unsafe void BgraToNv12(Bitmap src, byte* dstNv12, int w, int h)
    {
        var data = src.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
        try
        {
            byte* pSrc = (byte*)data.Scan0;
            byte* pDst = dstNv12;
            int srcStride = data.Stride;
            // Rounds up so an odd last row still gets a chroma row: h = 1081 gives 541 row pairs.
            int halfH = (h + 1) >> 1;

            // Frames under 76800 pixels (320x240) are converted on the calling thread.
            if ((long)w * h >= 320L * 240)
            {
                // Each band covers 32 row pairs (64 pixel rows), and bands write disjoint Y and UV
                // rows. Example: h = 1080 gives halfH 540 and 17 bands, the last spanning pairs
                // 512 to 540.
                int bands = (halfH + 31) / 32;
                Parallel.For(0, bands, band =>
                {
                    int start = band * 32;
                    int end = Math.Min(halfH, start + 32);
                    BgraToNv12Band(pSrc, srcStride, pDst, w, h, start, end);
                });
            }
            else
            {
                BgraToNv12Band(pSrc, srcStride, pDst, w, h, 0, halfH);
            }
        }
        finally
        {
            // Runs even if a band throws, which Parallel.For surfaces as an AggregateException.
            src.UnlockBits(data);
        }
    }

    // BGRA→NV12 with 2x2 chroma subsampling and BT.601 fixed-point coefficients (>>8).
    private static unsafe void BgraToNv12Band(byte* pSrc, int srcStride, byte* dstNv12, int w, int h, int pairStart, int pairEnd)
    {
        byte* dstY = dstNv12;
        // The UV plane starts right after the w*h luma bytes.
        byte* dstUV = dstNv12 + w * h;

        for (int p = pairStart; p < pairEnd; p++)
        {
            // Pair p covers pixel rows 2p and 2p+1.
            int row = p << 1;
            // Widening to long keeps row * srcStride from overflowing int on very large bitmaps.
            byte* row0 = pSrc + (long)row * srcStride;
            byte* dy0 = dstY + row * w;
            // Each UV row is w bytes, so pair p starts at p*w.
            byte* du = dstUV + p * w;
            // With odd h the last pair has no second row: row1 aliases row0 so the chroma average
            // reuses the top row, and dy1 is null because no luma row is written.
            bool hasRow2 = row + 1 < h;
            byte* row1 = hasRow2 ? row0 + srcStride : row0;
            byte* dy1 = hasRow2 ? dy0 + w : null;

            for (int x = 0; x < w; x += 2)
            {
                // Four bytes per source pixel.
                int i0 = x << 2;
                int b00 = row0[i0 + 0], g00 = row0[i0 + 1], r00 = row0[i0 + 2];
                // BT.601 limited-range luma. Example: white (255,255,255) gives (220*255 + 128) >>
                // 8 = 219, plus 16 = 235; black gives 16.
                dy0[x] = (byte)Math.Clamp(((66 * r00 + 129 * g00 + 25 * b00 + 128) >> 8) + 16, 0, 255);
                // At an odd width the last column has no right neighbour, so its own colour is
                // repeated in the 2x2 average.
                int b01 = b00, g01 = g00, r01 = r00;
                if (x + 1 < w)
                {
                    b01 = row0[i0 + 4]; g01 = row0[i0 + 5]; r01 = row0[i0 + 6];
                    dy0[x + 1] = (byte)Math.Clamp(((66 * r01 + 129 * g01 + 25 * b01 + 128) >> 8) + 16, 0, 255);
                }

                // The second row is read at the same column, or the top row again when row1
                // aliases row0.
                int b10 = row1[i0 + 0], g10 = row1[i0 + 1], r10 = row1[i0 + 2];
                int b11 = b10, g11 = g10, r11 = r10;
                if (hasRow2)
                {
                    dy1![x] = (byte)Math.Clamp(((66 * r10 + 129 * g10 + 25 * b10 + 128) >> 8) + 16, 0, 255);
                }
                if (x + 1 < w)
                {
                    b11 = row1[i0 + 4]; g11 = row1[i0 + 5]; r11 = row1[i0 + 6];
                    if (hasRow2)
                    {
                        dy1![x + 1] = (byte)Math.Clamp(((66 * r11 + 129 * g11 + 25 * b11 + 128) >> 8) + 16, 0, 255);
                    }
                }

                // Rounded mean of the 2x2 block: adding 2 before >> 2 rounds to nearest.
                int rAvg = (r00 + r01 + r10 + r11 + 2) >> 2;
                int gAvg = (g00 + g01 + g10 + g11 + 2) >> 2;
                int bAvg = (b00 + b01 + b10 + b11 + 2) >> 2;
                // Example: any gray gives u = v = 128; pure blue gives u = (112*255 + 128) >> 8 =
                // 112, plus 128 = 240.
                int u = ((-38 * rAvg - 74 * gAvg + 112 * bAvg + 128) >> 8) + 128;
                int v = ((112 * rAvg - 94 * gAvg - 18 * bAvg + 128) >> 8) + 128;
                // NV12 keeps U at the even byte of each pair and V at the odd byte after it.
                du[x] = (byte)Math.Clamp(u, 0, 255);
                // Keeps the V write within the w-byte row.
                if (x + 1 < w)
                {
                    du[x + 1] = (byte)Math.Clamp(v, 0, 255);
                }
            }
        }
    }

    // NV12→BGRA with BT.601 fixed-point coefficients (>>8).
    internal static unsafe void Nv12ToBgra(byte* srcNv12, int srcStride, int srcSliceHeight, Bitmap dst, int w, int h)
    {
        // srcStride is the row pitch of both source planes, and srcSliceHeight is how many luma
        // rows sit before the UV plane.
        var data = dst.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
        try
        {
            byte* pSrc = srcNv12;
            byte* pDst = (byte*)data.Scan0;
            int dstStride = data.Stride;
            // A zero or too-small slice height falls back to h. Example: h = 1080 with slice
            // height 1088 puts the UV plane at srcStride*1088.
            int sliceH = Math.Max(h, srcSliceHeight);

            if ((long)w * h >= 320L * 240)
            {
                // Bands of 64 output rows write disjoint destination rows and only read the shared
                // source. Example: h = 1080 gives 17 bands, the last spanning rows 1024 to 1080.
                int bands = (h + 63) / 64;
                Parallel.For(0, bands, band =>
                {
                    int start = band * 64;
                    int end = Math.Min(h, start + 64);
                    Nv12ToBgraBand(pSrc, srcStride, sliceH, pDst, dstStride, w, start, end);
                });
            }
            else
            {
                Nv12ToBgraBand(pSrc, srcStride, sliceH, pDst, dstStride, w, 0, h);
            }
        }
        finally
        {
            dst.UnlockBits(data);
        }
    }

    private static unsafe void Nv12ToBgraBand(byte* srcNv12, int srcStride, int sliceH, byte* pDst, int dstStride, int w, int yStart, int yEnd)
    {
        byte* pSrc = srcNv12;
        // The UV plane follows sliceH rows of luma.
        byte* uvPlane = srcNv12 + srcStride * sliceH;

        for (int y = yStart; y < yEnd; y++)
        {
            byte* yRow = pSrc + y * srcStride;
            // Two output rows share one chroma row.
            byte* uvRow = uvPlane + (y >> 1) * srcStride;
            // The long cast keeps the destination row offset from overflowing int.
            byte* dst = pDst + (long)y * dstStride;

            for (int x = 0; x < w; x++)
            {
                // Luma below 16 is treated as black.
                int yv = yRow[x] - 16;
                if (yv < 0) yv = 0;
                // Clearing the low bit makes both pixels of a pair read the same U,V bytes: x = 5
                // reads offsets 4 and 5.
                int ui = x & ~1;
                int cb = uvRow[ui + 0] - 128;
                int cr = uvRow[ui + 1] - 128;

                // 298/256 stretches luma 16 to 235 onto 0 to 255. Example: Y = 235 with neutral
                // chroma gives (298*219 + 128) >> 8 = 255.
                int c298 = 298 * yv;
                int r = (c298 + 409 * cr + 128) >> 8;
                int g = (c298 - 100 * cb - 208 * cr + 128) >> 8;
                int b = (c298 + 516 * cb + 128) >> 8;

                int o = x * 4;
                dst[o + 0] = (byte)Math.Clamp(b, 0, 255);
                dst[o + 1] = (byte)Math.Clamp(g, 0, 255);
                dst[o + 2] = (byte)Math.Clamp(r, 0, 255);
                // Alpha is set opaque even though the lock format has no alpha channel.
                dst[o + 3] = 0xFF;
            }
        }
    }

    /// <summary>
    /// Scans an Annex B byte stream for 00 00 01 or 00 00 00 01 start codes and reads the NAL type
    /// from the low five bits of the header byte after each one. Type 5 (IDR slice) or 7 (sequence
    /// parameter set) returns true. Example: 00 00 00 01 67 gives 0x67 &amp; 0x1F = 7, so true,
    /// while a 0x41 header gives type 1. Spans shorter than 4 bytes return false.
    /// </summary>
    internal static bool IsAnnexBKeyFrame(ReadOnlySpan<byte> nal)
    {
        for (int i = 0; i <= nal.Length - 4; i++)
        {
            // A start code always begins with two zero bytes.
            if (nal[i] != 0 || nal[i + 1] != 0) continue;
            int nalStart = -1;
            if (nal[i + 2] == 1 && i + 3 < nal.Length)
                nalStart = i + 3;
            else if (nal[i + 2] == 0 && i + 3 < nal.Length && nal[i + 3] == 1 && i + 4 < nal.Length)
                nalStart = i + 4;
            // Zero runs that are not a start code, such as 00 00 00 00, are skipped.
            if (nalStart < 0) continue;
            int nalType = nal[nalStart] & 0x1F;
            // The first IDR or SPS found decides the result, and later NAL units are not examined.
            if (nalType == 5 || nalType == 7) return true;
        }
        return false;
    }
}
