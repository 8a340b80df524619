/*
 * Encodes raw top-down BGRA frames into H.264 through a Media Foundation encoder transform. The
 * constructor starts Media Foundation, activates the first matching encoder, sets the output type
 * and then the input type, allocates a reusable output sample if the encoder will not supply one,
 * and starts streaming. Each EncodeBgraFrame call converts the frame into the shared NV12 buffer,
 * feeds it in as a new sample, then drains every finished access unit. Key frames that arrive
 * without an SPS get the sequence header from the output type put in front. Dispose releases the
 * COM objects.
 */
using System.Runtime.InteropServices;
using NAudio.MediaFoundation;

namespace Sellelix.Core;

/// <summary>
/// H.264 encoder over the Windows Media Foundation encoder MFT. Takes top-down BGRA frames,
/// converts them to NV12 and returns Annex-B access units; key frames carry SPS/PPS in front.
/// Throws from the constructor when the system has no H.264 encoder.
/// </summary>
public sealed class MfH264Encoder : IDisposable
{
    /// <summary>
    /// The first two are media subtypes for the encoder's output and input; the rest are attribute
    /// keys set on the media types or read from them.
    /// </summary>
    private static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");
    private static readonly Guid NV12 = new("3231564e-0000-0010-8000-00aa00389b71");
    private static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    private static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    private static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    private static readonly Guid Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    private static readonly Guid MaxKeyFrameSpacing = new("c16eb52b-73a1-476f-8d62-839d6a020652");
    private static readonly Guid SequenceHeader = new("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3");

    private readonly IMFTransform _mft;
    private readonly int _width, _height;
    /// <summary>
    /// Frame length in 100-ns ticks. For example, fps 30 gives 10,000,000 / 30 = 333,333 after
    /// integer division.
    /// </summary>
    private readonly long _frameDuration;
    /// <summary>
    /// Holds a full-size Y plane followed by a half-size interleaved UV plane. For 1280×720 that is
    /// 921,600 + 460,800 = 1,382,400 bytes. It is reused for every frame.
    /// </summary>
    private readonly byte[] _nv12;
    // Null when the encoder hands out its own output samples.
    private readonly IMFSample? _outSample;
    private readonly IMFMediaBuffer? _outBuffer;

    public MfH264Encoder(int width, int height, int fps, int bitrateBps)
    {
        _width = width;
        _height = height;
        _frameDuration = TimeSpan.TicksPerSecond / fps;
        _nv12 = new byte[width * height * 3 / 2];
        MediaFoundationApi.Startup();
        _mft = CreateTransform();

        // An encoder takes its output type first.
        var output = MediaFoundationApi.CreateMediaType();
        output.SetGUID(MediaFoundationAttributes.MF_MT_MAJOR_TYPE, MediaTypes.MFMediaType_Video);
        output.SetGUID(MediaFoundationAttributes.MF_MT_SUBTYPE, H264);
        output.SetUINT32(MediaFoundationAttributes.MF_MT_AVG_BITRATE, bitrateBps);
        output.SetUINT32(Profile, 66); // Baseline: no B-frames, frames come out in capture order
        // Limits the gap between key frames to two seconds of frames, e.g. 60 at 30 fps.
        output.SetUINT32(MaxKeyFrameSpacing, fps * 2);
        SetVideoFormat(output, fps);
        _mft.SetOutputType(0, output, _MFT_SET_TYPE_FLAGS.None);

        var input = MediaFoundationApi.CreateMediaType();
        input.SetGUID(MediaFoundationAttributes.MF_MT_MAJOR_TYPE, MediaTypes.MFMediaType_Video);
        input.SetGUID(MediaFoundationAttributes.MF_MT_SUBTYPE, NV12);
        SetVideoFormat(input, fps);
        _mft.SetInputType(0, input, _MFT_SET_TYPE_FLAGS.None);

        _mft.GetOutputStreamInfo(0, out var info);
        const _MFT_OUTPUT_STREAM_INFO_FLAGS own = _MFT_OUTPUT_STREAM_INFO_FLAGS.MFT_OUTPUT_STREAM_PROVIDES_SAMPLES
            | _MFT_OUTPUT_STREAM_INFO_FLAGS.MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES;
        // The encoder neither provides samples nor can provide them, so one sample and buffer are
        // kept for every output. The buffer is at least the size the encoder asks for and at least
        // one NV12 frame.
        if ((info.dwFlags & own) == 0)
        {
            _outBuffer = MediaFoundationApi.CreateMemoryBuffer(Math.Max(info.cbSize, _nv12.Length));
            _outSample = MediaFoundationApi.CreateSample();
            _outSample.AddBuffer(_outBuffer);
        }
        // Both types must be set before these messages start the stream.
        _mft.ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, IntPtr.Zero);
        _mft.ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_START_OF_STREAM, IntPtr.Zero);
    }

    private void SetVideoFormat(IMFMediaType type, int fps)
    {
        // Media Foundation packs size pairs into one 64-bit value: width in the high 32 bits and
        // height in the low 32 bits. The frame rate is stored as fps/1 and the pixel aspect as
        // 1:1.
        type.SetUINT64(FrameSize, ((long)_width << 32) | (uint)_height);
        type.SetUINT64(FrameRate, ((long)fps << 32) | 1);
        type.SetUINT64(PixelAspectRatio, (1L << 32) | 1);
        type.SetUINT32(InterlaceMode, 2); // progressive
    }

    /// <summary>The first synchronous H.264 encoder that takes NV12 (the system's own sorts first).</summary>
    private static IMFTransform CreateTransform()
    {
        var input = new MFT_REGISTER_TYPE_INFO { guidMajorType = MediaTypes.MFMediaType_Video, guidSubtype = NV12 };
        var output = new MFT_REGISTER_TYPE_INFO { guidMajorType = MediaTypes.MFMediaType_Video, guidSubtype = H264 };
        // Returns a CoTaskMem array of count activation pointers, sorted by the enumeration flags.
        MediaFoundationInterop.MFTEnumEx(MediaFoundationTransformCategories.VideoEncoder,
            _MFT_ENUM_FLAG.MFT_ENUM_FLAG_SYNCMFT | _MFT_ENUM_FLAG.MFT_ENUM_FLAG_LOCALMFT | _MFT_ENUM_FLAG.MFT_ENUM_FLAG_SORTANDFILTER,
            input, output, out var activates, out int count);
        try
        {
            if (count == 0) throw new NotSupportedException("В системе нет кодировщика H.264");
            var activate = (IMFActivate)Marshal.GetObjectForIUnknown(Marshal.ReadIntPtr(activates));
            activate.ActivateObject(typeof(IMFTransform).GUID, out var transform);
            return (IMFTransform)transform;
        }
        finally
        {
            // Every pointer is released and the array freed, whether activation succeeded or
            // threw.
            for (int i = 0; i < count; i++) Marshal.Release(Marshal.ReadIntPtr(activates, i * IntPtr.Size));
            Marshal.FreeCoTaskMem(activates);
        }
    }

    /// <summary>Encodes one frame; returns the access units the encoder has ready (0..n).</summary>
    public IEnumerable<H264EncodedFrame> EncodeBgraFrame(byte[] bgraPixels, TimeSpan timestamp)
    {
        BgraToNv12(bgraPixels);
        var buffer = MediaFoundationApi.CreateMemoryBuffer(_nv12.Length);
        var sample = MediaFoundationApi.CreateSample();
        try
        {
            buffer.Lock(out var ptr, out _, out _);
            Marshal.Copy(_nv12, 0, ptr, _nv12.Length);
            buffer.Unlock();
            // Without the current length, the encoder would see an empty buffer.
            buffer.SetCurrentLength(_nv12.Length);
            sample.AddBuffer(buffer);
            // TimeSpan ticks and Media Foundation time are both in 100-ns units, so the value
            // passes through unchanged.
            sample.SetSampleTime(timestamp.Ticks);
            sample.SetSampleDuration(_frameDuration);
            _mft.ProcessInput(0, sample, 0);
        }
        finally
        {
            // The encoder holds its own reference while it needs the frame.
            Marshal.ReleaseComObject(sample);
            Marshal.ReleaseComObject(buffer);
        }
        // Encoder latency can make the first calls return an empty list.
        return ReadOutput();
    }

    private List<H264EncodedFrame> ReadOutput()
    {
        var frames = new List<H264EncodedFrame>();
        while (true)
        {
            // Resets the reused buffer, so an earlier output does not stay counted in the new one.
            _outBuffer?.SetCurrentLength(0);
            // pSample is null when the encoder supplies its own samples.
            var outputs = new[] { new MFT_OUTPUT_DATA_BUFFER { pSample = _outSample! } };
            int hr = _mft.ProcessOutput(_MFT_PROCESS_OUTPUT_FLAGS.None, 1, outputs, out _);
            // The normal end of the drain: everything ready has been taken.
            if (hr == MediaFoundationErrors.MF_E_TRANSFORM_NEED_MORE_INPUT) return frames;
            if (hr == MediaFoundationErrors.MF_E_TRANSFORM_STREAM_CHANGE)
            {
                // The encoder settled its output format: take the one it offers and go on.
                _mft.GetOutputAvailableType(0, 0, out var type);
                _mft.SetOutputType(0, type, _MFT_SET_TYPE_FLAGS.None);
                continue;
            }
            // Any other failure throws; on success the sample is read below.
            Marshal.ThrowExceptionForHR(hr);

            var result = outputs[0].pSample;
            try
            {
                result.ConvertToContiguousBuffer(out var contiguous);
                contiguous.Lock(out var ptr, out _, out int length);
                var data = new byte[length];
                Marshal.Copy(ptr, data, 0, length);
                contiguous.Unlock();
                // When the sample has a single buffer, the contiguous buffer can be the reused
                // one, which must stay alive.
                if (!ReferenceEquals(contiguous, _outBuffer)) Marshal.ReleaseComObject(contiguous);
                result.GetSampleTime(out long time);

                bool key = HasNal(data, 5); // IDR slice
                // NAL type 7 is the SPS. A key frame missing it is prefixed with SPS and PPS, so a
                // decoder can start there.
                if (key && !HasNal(data, 7)) data = [.. SequenceParameters(), .. data];
                frames.Add(new H264EncodedFrame(data, key, TimeSpan.FromTicks(time)));
            }
            finally
            {
                // Samples the encoder allocated are released here; the reused sample is kept until
                // Dispose.
                if (!ReferenceEquals(result, _outSample)) Marshal.ReleaseComObject(result);
            }
        }
    }

    /// <summary>SPS and PPS (Annex-B) from the output type, for key frames that come without them.</summary>
    private byte[] SequenceParameters()
    {
        // With no sequence-header blob, the COMException path returns an empty array and the key
        // frame goes out unchanged.
        _mft.GetOutputCurrentType(0, out var type);
        try
        {
            type.GetAllocatedBlob(SequenceHeader, out var ptr, out int size);
            var header = new byte[size];
            Marshal.Copy(ptr, header, 0, size);
            Marshal.FreeCoTaskMem(ptr);
            return header;
        }
        catch (COMException) { return []; }
        finally { Marshal.ReleaseComObject(type); }
    }

    private static bool HasNal(byte[] data, int nalType)
    {
        // Looks for a 00 00 01 start code followed by a header byte whose low five bits equal the
        // type. For example, 0x65 & 0x1F = 5 and 0x67 & 0x1F = 7. Four-byte start codes match too,
        // on their last three bytes.
        for (int i = 0; i + 3 < data.Length; i++)
            if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1 && (data[i + 3] & 0x1F) == nalType)
                return true;
        return false;
    }

    /// <summary>BT.601 limited range; each chroma sample averages its 2×2 block.</summary>
    private void BgraToNv12(byte[] bgra)
    {
        int w = _width, h = _height, uv = w * h;
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // Four bytes per pixel in B, G, R, A order, rows packed with no padding.
                int p = (y * w + x) * 4;
                int b = bgra[p], g = bgra[p + 1], r = bgra[p + 2];
                // For white (255,255,255): (56,100 + 128) >> 8 = 219, and 219 + 16 = 235. Black
                // gives 0 + 16 = 16.
                _nv12[y * w + x] = (byte)(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
            }
        }
        for (int y = 0; y < h; y += 2)
        {
            for (int x = 0; x < w; x += 2)
            {
                // q is the pixel directly below p, so the four samples form the 2×2 block.
                int p = (y * w + x) * 4, q = p + w * 4;
                int b = (bgra[p] + bgra[p + 4] + bgra[q] + bgra[q + 4]) >> 2;
                int g = (bgra[p + 1] + bgra[p + 5] + bgra[q + 1] + bgra[q + 5]) >> 2;
                int r = (bgra[p + 2] + bgra[p + 6] + bgra[q + 2] + bgra[q + 6]) >> 2;
                // UV rows start after the w·h luma bytes, one row per two image rows. Since x is
                // even, U sits at x and V at x+1.
                int o = uv + y / 2 * w + x;
                // Gray input makes both weighted sums about zero, so U and V land at 128.
                _nv12[o] = (byte)(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                _nv12[o + 1] = (byte)(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
            }
        }
    }

    public void Dispose()
    {
        // The reused output sample and buffer exist only when allocated in the constructor.
        if (_outSample != null) Marshal.ReleaseComObject(_outSample);
        if (_outBuffer != null) Marshal.ReleaseComObject(_outBuffer);
        Marshal.ReleaseComObject(_mft);
    }
}
